/*
 * Answers a successful create as 201 Created, with the new content as the body and a Location
 * header under ItemPath.
 */
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

namespace Dalnonix.Cms.Service.V1.Internal.Cmp;

/// Answers a create with `201 Created` and a `Location` that leads back to the same content item.
internal sealed class CreatedCmpContentResult : IActionResult
{
    private const string ItemPath = "/_cms/v1/content";

    private readonly CmpContent _content;

    public CreatedCmpContentResult(CmpContent content)
    {
        _content = content;
    }

    public Task ExecuteResultAsync(ActionContext context)
    {
        // Example: key "abc" gives Location "/_cms/v1/content/abc"; the key goes in without
        // escaping.
        context.HttpContext.Response.Headers.Location = $"{ItemPath}/{_content.Key}";
        // The header is set first, so it is already in place when ObjectResult writes the
        // response.
        return new ObjectResult(_content) { StatusCode = StatusCodes.Status201Created }.ExecuteResultAsync(context);
    }
}
