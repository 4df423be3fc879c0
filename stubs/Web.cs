// Stand-in for the CMS host's preview tokens (EPiServer.Web.Routing): a token per
// signed-in user that lets a link show unpublished content. In memory; only what the service calls.
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.Security.Cryptography;
using System.Security.Principal;

namespace EPiServer.Web.Routing
{
    public interface IPreviewTokenService
    {
        bool TryGetPreviewToken(IPrincipal principal, [NotNullWhen(true)] out string? token);
    }

    public sealed class InMemoryPreviewTokenService : IPreviewTokenService
    {
        private readonly ConcurrentDictionary<string, string> _tokens = new(StringComparer.OrdinalIgnoreCase);

        /// The signed-in user's token, issued on first use; none for an anonymous principal.
        public bool TryGetPreviewToken(IPrincipal principal, [NotNullWhen(true)] out string? token)
        {
            token = principal.Identity is { IsAuthenticated: true, Name: { } name }
                ? _tokens.GetOrAdd(name, _ => Convert.ToHexString(RandomNumberGenerator.GetBytes(16)))
                : null;
            return token is not null;
        }
    }

    public static class RoutingConstants
    {
        public const string PreviewTokenParameter = "previewToken";
    }
}
