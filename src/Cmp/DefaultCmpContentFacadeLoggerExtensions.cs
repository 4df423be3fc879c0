/*
 * Defines two error log messages for a failed CMP initiation. One covers the case where removing
 * the created version also failed. The other covers a failure after the version was saved.
 * Placeholders bind to parameters by name, so their order in the text can differ from the
 * parameter order.
 */
namespace Dalnonix.Cms.Service.V1.Internal.Cmp;

using Microsoft.Extensions.Logging;

internal static partial class DefaultCmpContentFacadeLoggerExtensions
{
    [LoggerMessage(Level = LogLevel.Error, Message = "A CMP initiation failed after creating version {Version} of content {ContentKey} for task {TaskId}, and removing it again also failed. The content may need to be removed manually.")]
    public static partial void CmpRollbackFailed(this ILogger logger, Exception exception, string contentKey, string version, string taskId);

    [LoggerMessage(Level = LogLevel.Error, Message = "A CMP initiation failed after saving version {Version} of content {ContentKey} for task {TaskId}.")]
    public static partial void CmpFilingFailed(this ILogger logger, Exception exception, string contentKey, string version, string taskId);
}
