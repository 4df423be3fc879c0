/*
 * The context of an operation that creates what its input describes.
 */
using Dalnonix.Cms.Service.V1.Problems;

namespace Dalnonix.Cms.Service.V1;

internal class CreateCommandContext<T> : CommandContext<T>
{
    public required T Input { get; init; }
}
