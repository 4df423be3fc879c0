/*
 * Content type bindings map a source type (a CMS content type, or a `graph:` type outside the CMS)
 * to the content type created from it, in the locales the binding covers. They are the project's
 * own data, supplied by the host's settings under "ContentTypeBindings".
 */
using Dalnonix.Cms.Contracts.V1.Content;
using Microsoft.Extensions.Options;

namespace Dalnonix.Cms.Service.V1.Content.ContentTypeBindings;

internal sealed class ContentTypeBinding
{
    public string Key { get; set; } = "";

    public string From { get; set; } = "";

    public string To { get; set; } = "";

    public List<string> Locales { get; set; } = [];

    /// What content created through this binding is linked to it by.
    public ContentBinding Binding => new() { ContentTypeBinding = Key, Locales = Locales };
}

internal interface IContentTypeBindingFacade
{
    Task<IReadOnlyList<ContentTypeBinding>> GetAllAsync(CancellationToken cancellationToken = default);

    Task<IReadOnlyList<ContentTypeBinding>> ListAllAsync(Func<ContentTypeBinding, bool> predicate, CancellationToken cancellationToken = default);
}

internal sealed class DefaultContentTypeBindingFacade(IOptions<List<ContentTypeBinding>> bindings) : IContentTypeBindingFacade
{
    public Task<IReadOnlyList<ContentTypeBinding>> GetAllAsync(CancellationToken cancellationToken = default)
        => Task.FromResult<IReadOnlyList<ContentTypeBinding>>(bindings.Value);

    public Task<IReadOnlyList<ContentTypeBinding>> ListAllAsync(Func<ContentTypeBinding, bool> predicate, CancellationToken cancellationToken = default)
        => Task.FromResult<IReadOnlyList<ContentTypeBinding>>([.. bindings.Value.Where(predicate)]);
}
