/*
 * The CMP endpoints' facades: listing blueprints, and creating content from a blueprint or asking
 * whether that create would pass. Each fills the context it is given.
 */
namespace Dalnonix.Cms.Service.V1.Internal.Cmp;

internal interface ICmpBlueprintFacade
{
    Task ListAsync(CmpBlueprintQueryContext context, CancellationToken cancellationToken = default);
}

internal interface ICmpContentFacade
{
    Task CreateAsync(CmpContentCommandContext context, CancellationToken cancellationToken = default);

    Task ValidateCreateAsync(CmpContentValidateCommandContext context, CancellationToken cancellationToken = default);
}
