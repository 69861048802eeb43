/*
 * Carries a problem title and detail from a tool's core logic to the error handling of each
 * protocol.
 */
namespace Dalnonix.Cms.Opal.Tools;

internal sealed class ToolExecutionException(string title, string detail) : Exception(detail)
{
    public string Title { get; } = title;
    public string Detail { get; } = detail;
}
