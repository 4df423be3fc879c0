/*
 * Serves the blueprint list. The query string is bound into source types, an optional container
 * and list options. These are packed into a CmpBlueprintQueryContext and handed to the facade,
 * which fills that context in place. The context then turns its page or its errors into the
 * response.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Dalnonix.Cms.Contracts.V1;
using Dalnonix.Cms.Service.V1.ModelBinding;
using Dalnonix.Cms.Service.V1.Models;
namespace Dalnonix.Cms.Service.V1.Internal.Cmp;

/// Blueprints in the project, narrowed by source type and optionally by container.
[ApiController]
[Route("internal/cmp/blueprints")]
[Authorize]
internal sealed class CmpBlueprintsController : ControllerBase
{
    private readonly ICmpBlueprintFacade _facade;

    public CmpBlueprintsController(ICmpBlueprintFacade facade) => _facade = facade;

    [HttpGet]
    [CommaSeparatedQueryString("forSourceType")]
    [ProducesResponseType<Page<CmpBlueprint>>(StatusCodes.Status200OK)]
    [ProducesResponseType(StatusCodes.Status400BadRequest)]
    public async Task<IActionResult> List(
        [FromQuery] IEnumerable<string> forSourceType,
        [FromQuery] string? container,
        [FromQuery] ListOptions options,
        CancellationToken cancellationToken = default)
    {
        // ToList copies the bound sequence, so the context holds a list of its own for the facade
        // to read.
        var context = new CmpBlueprintQueryContext { ForSourceTypes = forSourceType.ToList(), Container = container, Options = options };
        await _facade.ListAsync(context, cancellationToken);
        // Built only after the facade has finished, since the result or errors are written into
        // the context during the call.
        return context.ToActionResult();
    }
}
