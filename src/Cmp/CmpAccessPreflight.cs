/*
 * Runs permission checks before a content command creates or replaces an item, recording a 403
 * problem on the command context when a check fails. CheckTarget tests edit rights on the
 * requested locale's branch, then read and create rights on the existing item or, for new content,
 * on its container. CheckContentType tests create rights on the content type's ACL. Each method
 * returns false after refusing, and a refusal clears earlier errors so the 403 is the only problem
 * left.
 */
using EPiServer;
using EPiServer.Core;
using EPiServer.DataAbstraction;
using EPiServer.Security;
using EPiServer.Web;
using Microsoft.AspNetCore.Http;
using Dalnonix.Cms.Contracts.V1.Content;
using Dalnonix.Cms.Extensions;
using AccessLevel = EPiServer.Security.AccessLevel;

namespace Dalnonix.Cms.Service.V1.Internal.Cmp;

internal sealed class CmpAccessPreflight
{
    /// <summary>
    /// Checked in order, so a principal lacking read is refused with read named before create is
    /// considered.
    /// </summary>
    private static readonly (AccessLevel Level, string Name)[] RequiredTargetAccess =
    [
        (AccessLevel.Read, "read"),
        (AccessLevel.Create, "create"),
    ];

    private readonly IContentLoader _contentLoader;
    private readonly IPermanentLinkMapper _permanentLinkMapper;
    private readonly ILanguageBranchRepository _languageBranchRepository;
    private readonly IContentTypeRepository _contentTypeRepository;
    private readonly IPrincipalAccessor _principalAccessor;

    public CmpAccessPreflight(
        IContentLoader contentLoader,
        IPermanentLinkMapper permanentLinkMapper,
        ILanguageBranchRepository languageBranchRepository,
        IContentTypeRepository contentTypeRepository,
        IPrincipalAccessor principalAccessor)
    {
        _contentLoader = contentLoader;
        _permanentLinkMapper = permanentLinkMapper;
        _languageBranchRepository = languageBranchRepository;
        _contentTypeRepository = contentTypeRepository;
        _principalAccessor = principalAccessor;
    }

    public bool CheckTarget(CmpContentCommandContext context, ContentNode? existing)
    {
        var input = context.Input!;
        var principal = _principalAccessor.Principal;

        // An unparseable locale, or one with no branch, skips the locale check rather than failing
        // it.
        if (CultureInfoExtensions.TryGet(input.Locale, out var culture))
        {
            var requested = _languageBranchRepository.Load(culture);
            if (requested is not null && !requested.QueryEditAccessRights(principal))
            {
                Refuse(context, $"Access to locale '{input.Locale}' is denied.");
                return false;
            }
        }

        // Rights are checked on the existing item when replacing and on the container when
        // creating.
        var securableKey = existing is not null ? existing.Key : input.Container;
        var securable = Load(securableKey);
        // When the key does not resolve to loaded content, the target checks are skipped and the
        // method returns true.
        if (securable is null)
        {
            return true;
        }

        foreach (var (level, required) in RequiredTargetAccess)
        {
            // Content that is not ISecurable passes every level.
            if (securable is ISecurable sec && !sec.GetSecurityDescriptor().HasAccess(principal, level))
            {
                Refuse(context, $"Access was denied to content with key '{input.Key}'. Required access is '{required}'.");
                return false;
            }
        }

        return true;
    }

    public bool CheckContentType(CmpContentCommandContext context, string contentTypeName)
    {
        var contentType = _contentTypeRepository.Load(contentTypeName);
        // A missing content type, or one without an ACL, passes; QueryDistinctAccess is asked for
        // Create only.
        if (contentType?.ACL is not null && !contentType.ACL.QueryDistinctAccess(_principalAccessor.Principal, AccessLevel.Create))
        {
            Refuse(context, $"You do not have access rights to create content items of type '{contentTypeName}'.");
            return false;
        }

        return true;
    }

    private IContent? Load(string key)
    {
        var permanentLink = default(Guid);
        // Empty or unparseable keys, unknown permanent links and content the loader cannot return
        // all yield null.
        if (string.IsNullOrEmpty(key) || !ContentKey.TryParseToGuid(key, ref permanentLink))
        {
            return null;
        }

        var contentReference = _permanentLinkMapper.Find(permanentLink)?.ContentReference;
        return contentReference is not null && _contentLoader.TryGet<IContent>(contentReference, out var content)
            ? content
            : null;
    }

    private static void Refuse(CmpContentCommandContext context, string detail)
    {
        context.ClearErrors();
        context.Problem(null, detail, StatusCodes.Status403Forbidden);
    }
}
