/*
 * Collects the outcome of creating content from a blueprint and phrases every failure in terms of
 * the request the caller sent. Each specific failure goes through Report, which adds an error
 * under a request field and passes the same code and status to ProblemIfNone. Errors from an inner
 * operation are merged by ApplyContentOutcomes, which runs each one through Restate so that it
 * names a field and code the caller knows. With no errors, CreateDefaultResult answers through
 * CreatedCmpContentResult; the validate subclass reuses all of this but answers differently.
 */
using System;
using System.Linq;
using Microsoft.AspNetCore.Mvc;
using Dalnonix.Cms.Contracts.V1.Content;
using Dalnonix.Cms.Service.V1.Problems;

namespace Dalnonix.Cms.Service.V1.Internal.Cmp;

/// What creating content from a blueprint needs inside a command handler.
internal class CmpContentCommandContext : CommandContext<CmpContent>
{
    /// <summary>
    /// Inner checks put this prefix on fields of the initial version; Restate strips it, so
    /// "initialVersion.locale" becomes "locale" and then matches a request field.
    /// </summary>
    private const string InitialVersionPrefix = "initialVersion.";

    private const string PropertiesPrefix = "properties.";

    public required NewCmpContent Input { get; init; }

    /// The display name of the content being created.
    public string DisplayName { get; set; } = "";

    public ContentVersion? MasterVersion { get; set; }

    /// <summary>
    /// The controller marks the body ValidateNever, so this is where the body's own validation
    /// happens.
    /// </summary>
    public bool ValidateModel()
    {
        return ValidateModel(Input);
    }

    /// The key already has a version in the destination locale, so there is nowhere to put the new one.
    public void ContentLocaleExists(string key, string locale, string version, string changeset)
    {
        var detail = $"The content item with the key '{key}' already has a version in the locale '{locale}'.";
        // Answered as 409 because the request is well formed but a stored version stands in the
        // way; an empty changeset is passed on as null below, so CmpExistingContent leaves it out.
        Report("key", detail, "ContentLocaleExists", 409);
        // The version that is standing in the way, so the caller can be taken to it.
        ProblemExtension("existing", new CmpExistingContent
        {
            Key = key,
            Version = version,
            Changeset = changeset.Length > 0 ? changeset : null,
            EditUrl = CmpEditUrl.Create(key, locale, version)
        });
    }

    public void ContentKeyConflict(string field, string detail)
    {
        // The caller chooses both the field and the wording; only the code and the 409 are fixed
        // here.
        Report(field, detail, "ContentKeyConflict", 409);
    }

    /// More than one registered type binds the requested source type to the content type, so the service cannot tell which one the caller meant.
    public void BindingAmbiguous(string sourceType, string contentType)
    {
        var detail = $"More than one content type binding maps '{sourceType}' to '{contentType}'. Exactly one is required to bind the created content to its source.";
        Report("sourceType", detail, "BindingAmbiguous", 409);
    }

    /// The request is coherent but asks for something this service does not provide, so retrying it as written cannot succeed.
    public void NotApplicable(string field, string detail)
    {
        Report(field, detail, "NotApplicable", 400);
    }

    /// A field the request could not go without is absent.
    public void Required(string field, string detail)
    {
        // Uses InvalidModel, the same code Restate gives a recognized request field when the error
        // carries no code.
        Report(field, detail, "InvalidModel", 400);
    }

    /// No registered type binds the requested source type to the content type, so the created content cannot be linked to its source.
    public void BindingNotFound(string sourceType, string contentType)
    {
        var detail = $"No content type binding maps '{sourceType}' to '{contentType}', so the created content could not be linked to its source.";
        // Answered as 400 and not 409 like BindingAmbiguous: no single mapping needs to be chosen,
        // there is simply none.
        Report("sourceType", detail, "BindingNotFound", 400);
    }

    /// The blueprint supplies the type, so there is nothing to create and nothing to create it by.
    public void BlueprintNotFound(string blueprint)
    {
        Report("blueprint", $"Unable to find a blueprint with the key '{blueprint}'.", "BlueprintNotFound", 400);
    }

    /// Adds the inner context's own errors and records them in the problem details.
    public void ApplyContentOutcomes(OperationContext inner, Func<bool> isSourceKnown)
    {
        // Everything the inner context adds follows what this one already had, so that is where the new errors begin; the errors are replaced in place so their order is the order they were given in.
        var before = ErrorCount;
        ApplyOutcomes(inner);
        // Only the appended errors are restated; errors this context reported itself are already
        // phrased in request terms.
        for (var i = before; i < Errors.Count; i++)
        {
            Errors[i] = Restate(Errors[i], isSourceKnown);
        }

        // The first error is the reason for the result, so its code becomes the problem's code.
        if (Errors.Count > 0)
        {
            // If the first error has no code, the current problem code is kept; if the first error
            // came from this context itself, its code wins over the inner ones.
            ProblemCode = Errors[0].Code ?? ProblemCode;
        }
    }

    /// Restates an error in terms of the request the caller sent, so it names what it is wrong with rather than the check that failed.
    internal static ErrorDetail Restate(ErrorDetail error, Func<bool> isSourceKnown)
    {
        // Errors about the initial version arrive under its prefix, which the caller never sent.
        var field = error.Field?.StartsWith(InitialVersionPrefix, StringComparison.OrdinalIgnoreCase) == true
            ? error.Field[InitialVersionPrefix.Length..]
            : error.Field;
        // Example: "initialVersion.binding" loses its prefix to become "binding" and is sent as
        // field "sourceType" with code SourceTypeMismatch.
        switch (field)
        {
            // isSourceKnown is only invoked in this case, so whatever check it runs happens only
            // for source errors.
            case "binding.source":
                // The source the new content should point at is either unusable or not there at all.
                return error with
                {
                    Field = "sourceKey",
                    Code = isSourceKnown() ? "InvalidSource" : "SourceNotFound"
                };
            case "binding.contentTypeBinding":
                // No type in this project maps the source type to the content type, and that is a fact about the request rather than a bad value in it.
                return error with { Field = "sourceType", Code = "BindingNotFound" };
            case "binding":
                // The source's type does not match the binding.
                return error with { Field = "sourceType", Code = "SourceTypeMismatch" };
            // Other contentType errors fall through; "contentType" is not in RequestFields, so
            // they end up addressed to the request as a whole.
            case "contentType" when error.Code == "InvalidOperation":
                // The type itself is right, it is just not something the blueprint's container will accept, and CMP needs to be able to say that specifically if it wants to choose another container and retry.
                return error with { Field = "container", Code = "ContentTypeNotAllowed" };
        }

        // Property errors are addressed under the request's own properties prefix.
        if (field?.StartsWith(PropertiesPrefix, StringComparison.OrdinalIgnoreCase) == true)
        {
            // The prefix is matched without regard to case and rebuilt in lower case, so
            // "Properties.title" is sent as "properties.title" with code InvalidProperty.
            return error with
            {
                Field = PropertiesPrefix + field[PropertiesPrefix.Length..],
                Code = "InvalidProperty"
            };
        }

        // Matches without regard to case but returns the list's own spelling, so "DisplayName" is
        // sent as "displayName"; a null field matches nothing.
        var requestField = RequestFields.FirstOrDefault(x => string.Equals(x, field, StringComparison.OrdinalIgnoreCase));
        if (requestField is not null)
        {
            // An existing code is kept; InvalidModel only fills in a missing one.
            return error with { Field = requestField, Code = error.Code ?? "InvalidModel" };
        }

        // There is no request field, so the error is addressed to the request as a whole.
        return error with { Field = null, Code = error.Code ?? "ValidationFailed" };
    }

    private void Report(string field, string detail, string code, int statusCode)
    {
        AddError(detail, field, null, code);
        ProblemIfNone(code, null, statusCode);
    }

    protected override IActionResult CreateDefaultResult()
    {
        // Reached for a successful create, answering 201 with the CmpContent the facade set as
        // Result.
        return new CreatedCmpContentResult(Result);
    }

    /// <summary>
    /// Top-level body fields an error can be addressed to by name; property and binding fields are
    /// dealt with in Restate before this list is consulted.
    /// </summary>
    private static readonly string[] RequestFields = [
        "key",
        "blueprint",
        "container",
        "locale",
        "displayName",
    ];
}
