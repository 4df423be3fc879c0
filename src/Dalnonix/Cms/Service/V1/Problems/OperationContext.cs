/*
 * What an operation works towards: either a result, or a problem with the errors that explain it.
 * A facade fills the context in; the controller then lets it build the response. A problem answers
 * as problem JSON with its status, detail, code, the errors (each with its field and code) and
 * any extensions; with no problem, the context's default result answers.
 */
using System.ComponentModel.DataAnnotations;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.WebUtilities;

namespace Dalnonix.Cms.Service.V1.Problems;

/// One error, addressed to a request field when it has one.
internal sealed record ErrorDetail(string Detail, string? Field = null, string? Code = null)
{
    /// The value at fault, when the error names one.
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public object? Value { get; init; }
}

/// Whether an operation would be allowed, and the errors it would have met.
internal sealed class ContentValidationResult
{
    public bool Valid { get; init; }

    public IReadOnlyList<ErrorDetail> Errors { get; init; } = [];
}

internal abstract class OperationContext
{
    private readonly List<ErrorDetail> _errors = [];
    private readonly Dictionary<string, object?> _extensions = [];
    private int? _status;
    private string? _detail;

    /// The errors in the order they were added.
    public IList<ErrorDetail> Errors => _errors;

    public IReadOnlyList<ErrorDetail> AllErrors => _errors;

    public int ErrorCount => _errors.Count;

    public bool HasProblems => _status is not null || _errors.Count > 0;

    public string? ProblemCode { get; set; }

    public void AddError(string detail, string? field = null, object? value = null, string? code = null)
        => _errors.Add(new ErrorDetail(detail, field, code) { Value = value });

    /// An error in the request itself, answered as 400 unless a problem is already set.
    public void AddModelError(string detail, string field)
    {
        AddError(detail, field, null, "InvalidModel");
        ProblemIfNone("InvalidModel", null, StatusCodes.Status400BadRequest);
    }

    public void ProblemIfNone(string? code, string? detail, int status)
    {
        if (_status is null)
        {
            Problem(code, detail, status);
        }
    }

    public void Problem(string? code, string? detail, int status)
    {
        ProblemCode = code;
        _detail = detail;
        _status = status;
    }

    public void NotFound(string detail) => Problem("NotFound", detail, StatusCodes.Status404NotFound);

    public void ProblemExtension(string name, object? value) => _extensions[name] = value;

    public void ClearErrors() => _errors.Clear();

    /// Takes over an inner operation's errors, extensions and, unless one is set here, its problem.
    public void ApplyOutcomes(OperationContext inner)
    {
        _errors.AddRange(inner._errors);
        foreach (var (name, value) in inner._extensions)
        {
            _extensions.TryAdd(name, value);
        }

        if (inner._status is { } status)
        {
            ProblemIfNone(inner.ProblemCode, inner._detail, status);
        }
    }

    /// Checks the model's data annotations, adding a model error per failure under the field's
    /// name as the request spells it.
    public bool ValidateModel(object model)
    {
        var results = new List<ValidationResult>();
        if (Validator.TryValidateObject(model, new ValidationContext(model), results, true))
        {
            return true;
        }

        foreach (var result in results)
        {
            AddModelError(result.ErrorMessage ?? "The value is invalid.", JsonNamingPolicy.CamelCase.ConvertName(result.MemberNames.FirstOrDefault() ?? ""));
        }

        return false;
    }

    public virtual IActionResult ToActionResult() => HasProblems ? CreateProblemResult() : CreateDefaultResult();

    public IActionResult CreateProblemResult()
    {
        var status = _status ?? StatusCodes.Status400BadRequest;
        var problem = new ProblemDetails
        {
            Status = status,
            Title = ReasonPhrases.GetReasonPhrase(status),
            Detail = _detail ?? _errors.FirstOrDefault()?.Detail,
        };
        if (ProblemCode is not null)
        {
            problem.Extensions["code"] = ProblemCode;
        }

        if (_errors.Count > 0)
        {
            problem.Extensions["errors"] = _errors;
        }

        foreach (var (name, value) in _extensions)
        {
            problem.Extensions[name] = value;
        }

        return new ObjectResult(problem) { StatusCode = status, ContentTypes = { "application/problem+json" } };
    }

    protected virtual IActionResult CreateDefaultResult() => new NoContentResult();
}

/// An operation with a result, answered as 200 with it.
internal class CommandContext<T> : OperationContext
{
    public T Result { get; set; } = default!;

    protected override IActionResult CreateDefaultResult() => new OkObjectResult(Result);
}
