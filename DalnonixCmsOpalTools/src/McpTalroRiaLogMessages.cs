/*
 * Defines fixed-text log entries for checking sign-in tokens on the tool endpoint, each an
 * extension method on ILogger, so callers write logger.NoClaimsIdentity(). The logging source
 * generator writes each method body from its attribute. Every entry is a warning except the
 * Debug-level fetch trace.
 */
using Microsoft.Extensions.Logging;

namespace Dalnonix.Cms.Opal.Tools;

/// <summary>
/// Source-generated structured log messages for the MCP TalroRia authentication pipeline.
/// </summary>
internal static partial class McpTalroRiaLogMessages
{
    [LoggerMessage(Level = LogLevel.Warning, Message = "MCP TalroRia: InstanceId not configured.")]
    public static partial void InstanceIdNotConfigured(this ILogger logger);

    [LoggerMessage(Level = LogLevel.Warning, Message = "MCP TalroRia: no ClaimsIdentity on principal after token validation.")]
    public static partial void NoClaimsIdentity(this ILogger logger);

    [LoggerMessage(Level = LogLevel.Warning, Message = "MCP TalroRia: 'instance_permissions' claim not found in token. Check TalroRia client scopes.")]
    public static partial void MissingInstancePermissionsClaim(this ILogger logger);

    /// <summary>
    /// Placeholders bind to parameters by name, ignoring case, so {Url} takes url and {InstanceId}
    /// takes instanceId; renaming only one side makes the generator report an error.
    /// </summary>
    [LoggerMessage(Level = LogLevel.Debug, Message = "MCP TalroRia: fetching instance permissions from {Url} for instance {InstanceId}.")]
    public static partial void FetchingInstancePermissions(this ILogger logger, string url, string instanceId);

    [LoggerMessage(Level = LogLevel.Warning, Message = "MCP TalroRia: could not extract raw JWT for backchannel request.")]
    public static partial void CannotExtractAccessToken(this ILogger logger);

    /// <summary>
    /// The status is stored as a structured StatusCode value, for example 403, as well as in the
    /// message text.
    /// </summary>
    [LoggerMessage(Level = LogLevel.Warning, Message = "MCP TalroRia: instance permissions request failed with status {StatusCode}.")]
    public static partial void InstancePermissionsRequestFailed(this ILogger logger, int statusCode);

    [LoggerMessage(Level = LogLevel.Warning, Message = "MCP TalroRia: user has no entry for instance '{InstanceId}' in permissions response.")]
    public static partial void NoAccessToInstance(this ILogger logger, string instanceId);

    /// <summary>
    /// An Exception-typed parameter is attached to the entry as its exception rather than formatted
    /// into the text, which is why the template has no placeholder.
    /// </summary>
    [LoggerMessage(Level = LogLevel.Warning, Message = "MCP TalroRia: exception while resolving instance permissions.")]
    public static partial void InstancePermissionsException(this ILogger logger, Exception exception);
}
