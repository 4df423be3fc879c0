/*
 * A changeset groups content versions that are published together; each item is one version of a
 * content item in one locale.
 */
namespace Dalnonix.Cms.Contracts.V1.Content;

public sealed class Changeset
{
    public string Key { get; init; } = "";

    public string DisplayName { get; init; } = "";

    /// What created the changeset.
    public string Source { get; init; } = "";
}

public sealed class ChangesetItem
{
    public string Content { get; init; } = "";

    public string Locale { get; init; } = "";

    public string Version { get; init; } = "";
}
