// Registers the in-memory stand-in of the CMS host's services, as the CMS site would provide them.
using EPiServer;
using EPiServer.Async;
using EPiServer.Core;
using EPiServer.DataAbstraction;
using EPiServer.DataAbstraction.Internal;
using EPiServer.Security;
using EPiServer.Web.Routing;

namespace Microsoft.Extensions.DependencyInjection;

/// <summary>
/// Registers one InMemoryContentStore and resolves the four content interfaces to that same
/// instance, so what one saves the others read; each definition repository is shared the same way.
/// </summary>
public static class InMemoryCmsServiceCollectionExtensions
{
    public static IServiceCollection AddInMemoryCms(this IServiceCollection services)
    {
        services.AddHttpContextAccessor();
        services.AddSingleton<InMemoryContentStore>();
        services.AddSingleton<IContentLoader>(x => x.GetRequiredService<InMemoryContentStore>());
        services.AddSingleton<IContentRepository>(x => x.GetRequiredService<InMemoryContentStore>());
        services.AddSingleton<IContentVersionRepository>(x => x.GetRequiredService<InMemoryContentStore>());
        services.AddSingleton<IPermanentLinkMapper>(x => x.GetRequiredService<InMemoryContentStore>());
        services.AddSingleton<InMemoryLanguageBranchRepository>();
        services.AddSingleton<ILanguageBranchRepository>(x => x.GetRequiredService<InMemoryLanguageBranchRepository>());
        services.AddSingleton<InMemoryContentTypeRepository>();
        services.AddSingleton<IContentTypeRepository>(x => x.GetRequiredService<InMemoryContentTypeRepository>());
        services.AddSingleton<InMemoryBlueprintRepository>();
        services.AddSingleton<IBlueprintRepository>(x => x.GetRequiredService<InMemoryBlueprintRepository>());
        services.AddSingleton<IPreviewTokenService, InMemoryPreviewTokenService>();
        services.AddSingleton<IPrincipalAccessor, HttpContextPrincipalAccessor>();
        services.AddSingleton<ProjectRepository>();
        services.AddSingleton<TaskMonitor>();
        services.AddSingleton<BackgroundProjectPublisher>();
        return services;
    }
}
