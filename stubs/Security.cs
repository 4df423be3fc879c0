// Stand-in for the CMS host's security API (EPiServer.Security): access levels, access control
// lists and the principal of the current request. In memory; only what the service calls.
using System.Security.Principal;
using Microsoft.AspNetCore.Http;

namespace EPiServer.Security;

[Flags]
public enum AccessLevel
{
    NoAccess = 0,
    Read = 1,
    Create = 2,
    Edit = 4,
    Delete = 8,
    Publish = 16,
    Administer = 32,
    FullAccess = Read | Create | Edit | Delete | Publish | Administer,
}

public interface IPrincipalAccessor
{
    IPrincipal Principal { get; }
}

/// The signed-in user of the current request, or an anonymous principal outside a request.
public sealed class HttpContextPrincipalAccessor(IHttpContextAccessor httpContextAccessor) : IPrincipalAccessor
{
    public IPrincipal Principal => httpContextAccessor.HttpContext?.User ?? new GenericPrincipal(new GenericIdentity(""), null);
}

public interface ISecurable
{
    AccessControlList GetSecurityDescriptor();
}

/// Access granted per user name; the entry <see cref="Everyone"/> applies to every signed-in user.
public sealed class AccessControlList() : Dictionary<string, AccessLevel>(StringComparer.OrdinalIgnoreCase)
{
    public const string Everyone = "Everyone";

    public bool HasAccess(IPrincipal principal, AccessLevel level)
    {
        if (principal.Identity is not { IsAuthenticated: true } identity)
        {
            return level == AccessLevel.NoAccess;
        }

        var granted = this.Where(x => x.Key == Everyone || string.Equals(x.Key, identity.Name, StringComparison.OrdinalIgnoreCase))
            .Aggregate(AccessLevel.NoAccess, (all, x) => all | x.Value);
        return (granted & level) == level;
    }

    public bool QueryDistinctAccess(IPrincipal principal, AccessLevel level) => HasAccess(principal, level);
}
