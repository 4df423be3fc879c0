/*
 * Request checks for content keys and locales. Empty values pass: Required says when one is needed.
 * The message names the field as the request spells it.
 */
using System.ComponentModel.DataAnnotations;
using System.Text.Json;
using Dalnonix.Cms.Extensions;

namespace Dalnonix.Cms.Contracts.V1.Content.DataAnnotations;

[AttributeUsage(AttributeTargets.Property)]
public sealed class ContentKeyAttribute : ValidationAttribute
{
    /// <summary>
    /// Null, non-string and empty values pass. "10000000000000000000000000000001" passes, but a
    /// hyphenated Guid fails because the parse requires the exact "N" form.
    /// </summary>
    protected override ValidationResult? IsValid(object? value, ValidationContext validationContext)
        => value is not string { Length: > 0 } key || ContentKey.TryParseToGuid(key, out _)
            ? ValidationResult.Success
            : Invalid(validationContext, "must be a content key of 32 hex digits");

    internal static ValidationResult Invalid(ValidationContext context, string rule)
    {
        // Turns a MemberName such as "ContentType" into "contentType". The message then reads "The
        // 'contentType' field …", while the member list keeps the C# name.
        var field = JsonNamingPolicy.CamelCase.ConvertName(context.MemberName ?? "");
        return new ValidationResult($"The '{field}' field {rule}.", [context.MemberName ?? ""]);
    }
}

[AttributeUsage(AttributeTargets.Property)]
public sealed class LocaleAttribute : ValidationAttribute
{
    /// <summary>
    /// Uses the same skip rule for empty values and the same message shape as ContentKeyAttribute.
    /// </summary>
    protected override ValidationResult? IsValid(object? value, ValidationContext validationContext)
        => value is not string { Length: > 0 } locale || CultureInfoExtensions.IsValidName(locale)
            ? ValidationResult.Success
            : ContentKeyAttribute.Invalid(validationContext, "must be a known culture name");
}
