/*
 * Request model for creating content from a CMP task, checked through data annotations on each
 * property. The annotations cover only presence and length. The task id's character rules are
 * checked separately by HasUsableTaskId, so callers need both checks before the task id can serve
 * as a changeset key.
 */
namespace Dalnonix.Cms.Service.V1.Internal.Cmp;

using Dalnonix.Cms.Contracts.V1.Content.DataAnnotations;
using System.ComponentModel.DataAnnotations;
using System.Text.RegularExpressions;

internal sealed partial class NewCmpContent
{
    /// <summary>
    /// The minimum length of a changeset key.
    /// </summary>
    private const int ChangesetKeyMinLength = 2;

    /// <summary>
    /// The maximum length of a changeset key.
    /// </summary>
    private const int ChangesetKeyMaxLength = 255;

    /// <summary>
    /// Leaves room for an optional six-character "graph:" prefix in front of a 255-character key,
    /// giving 261.
    /// </summary>
    private const int SourceTypeMaxLength = ChangesetKeyMaxLength + 6;

    [Required(ErrorMessage = "The 'sourceType' field is required.")]
    [MaxLength(SourceTypeMaxLength, ErrorMessage = "The 'sourceType' field must be a content type key of at most 255 characters, optionally prefixed with 'graph:'.")]
    public string SourceType { get; set; } = "";

    [Required(ErrorMessage = "The 'sourceKey' field is required.")]
    [ContentKey]
    public string SourceKey { get; set; } = "";

    /// <summary>
    /// The task id. It is used as the changeset key, so it must match the character rules
    /// of a changeset key.
    /// </summary>
    [Required(ErrorMessage = "The 'taskId' field is required.")]
    [Length(ChangesetKeyMinLength, ChangesetKeyMaxLength, ErrorMessage = "The 'taskId' field must be a string between 2 and 255 characters, because it is used as the changeset key.")]
    public string TaskId { get; set; } = "";

    [Required(ErrorMessage = "The 'key' field is required.")]
    [ContentKey]
    public string Key { get; set; } = "";

    /// <summary>
    /// Carries no Required attribute, unlike Key and SourceKey, so only the ContentKey attribute
    /// applies to it.
    /// </summary>
    [ContentKey]
    public string Blueprint { get; set; } = "";

    /// <summary>
    /// Also optional: only ContentKey applies, with an empty string as the default.
    /// </summary>
    [ContentKey]
    public string Container { get; set; } = "";

    [Required(ErrorMessage = "The 'locale' field is required.")]
    [Locale]
    public string Locale { get; set; } = "";

    [MaxLength(255, ErrorMessage = "The 'displayName' field must be a string with a maximum length of 255 characters.")]
    public string DisplayName { get; set; } = "";

    /// <summary>
    /// The source's locale the content is taken from: the requested locale when the source has
    /// it, else the source's primary locale. Filled in when the source is known.
    /// </summary>
    public string SourceLocale { get; set; } = "";

    /// <summary>
    /// Whether <see cref="TaskId"/> matches the character rules of a changeset key. The
    /// required/length annotations already enforce the length rules.
    /// </summary>
    public bool HasUsableTaskId() => ChangesetKeyPattern().IsMatch(TaskId);

    /// <summary>
    /// Requires an ASCII letter or digit first, then letters, digits, hyphens or underscores.
    /// "task_42" matches, while "_task" and "task 42" do not. Length is not limited here, so a
    /// single character passes this check.
    /// </summary>
    [GeneratedRegex("^[0-9A-Za-z][-_0-9A-Za-z]*$")]
    private static partial Regex ChangesetKeyPattern();
}
