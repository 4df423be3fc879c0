/*
 * Two POST endpoints take the same body: one creates content from a blueprint, the other asks
 * whether that create would pass. Each wraps the body in a context, awaits the facade, which fills
 * that context in, and then lets the context build the response. The create context answers 201 or
 * a problem. The validate context answers 200 with a verdict once its check has run.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ModelBinding.Validation;
using Dalnonix.Cms.Service.V1.Problems;

namespace Dalnonix.Cms.Service.V1.Internal.Cmp;

/// Creating content from a blueprint.
[ApiController]
[Route("internal/cmp")]
[Authorize]
internal sealed class CmpContentController : ControllerBase
{
    private readonly ICmpContentFacade _facade;

    public CmpContentController(ICmpContentFacade facade) => _facade = facade;

    [HttpPost("content")]
    [ProducesResponseType<CmpContent>(StatusCodes.Status201Created)]
    [ProducesResponseType(StatusCodes.Status400BadRequest)]
    [ProducesResponseType(StatusCodes.Status403Forbidden)]
    [ProducesResponseType(StatusCodes.Status409Conflict)]
    public async Task<IActionResult> Create([FromBody] [ValidateNever] NewCmpContent content, CancellationToken cancellationToken = default)
    {
        var context = new CmpContentCommandContext { Input = content };
        await _facade.CreateAsync(context, cancellationToken);
        return context.ToActionResult();
    }

    /// Asks whether creating from a blueprint would be allowed, answering with the errors the create would have met.
    [HttpPost("content:validate")]
    [ProducesResponseType<ContentValidationResult>(StatusCodes.Status200OK)]
    [ProducesResponseType(StatusCodes.Status400BadRequest)]
    [ProducesResponseType(StatusCodes.Status403Forbidden)]
    public async Task<IActionResult> ValidateCreate([FromBody] [ValidateNever] NewCmpContent content, CancellationToken cancellationToken = default)
    {
        // The validate context shares every error rule with create, so the verdict lists the same
        // errors a create would have returned.
        var context = new CmpContentValidateCommandContext { Input = content };
        await _facade.ValidateCreateAsync(context, cancellationToken);
        return context.ToActionResult();
    }
}
