/*
 * Exposes creating a display template through two entry points that share one core routine.
 * ExecuteAsync is the OpalTool entry: it resolves the caller from the request's authorization data
 * and returns problem objects on failure. Execute is the MCP entry: it receives the principal and
 * plain string arguments, and returns a JSON string or throws McpException. Both entry points
 * reduce settings to a JsonElement and pass it to ExecuteCore. ExecuteCore impersonates the
 * caller, requires the admin role, calls the display template service and builds the success
 * object.
 */
using System;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Security.Claims;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using EPiServer;
using Microsoft.Extensions.Logging;
using ModelContextProtocol;
using ModelContextProtocol.Server;
using Dalnonix.Cms.Opal.Core;
using Dalnonix.Cms.Opal.Core.Services;
using Dalnonix.Opal.Tools;

namespace Dalnonix.Cms.Opal.Tools.Content.Styles;

[McpServerToolType]
internal class CreateDisplayTemplateTool
{
    /// <summary>
    /// The Description of both entry points.
    /// </summary>
    private const string ToolDescription = "Creates a new display template in the CMS. Display templates define visual styles and layouts for rendering content types.\r\n\r\nSettings are optional configuration options that editors can choose from when applying the template. Each setting has a key and a set of choices.\r\n\r\nExample settings:\r\n{\"TextAlignment\": {\"displayName\": \"Text Alignment\", \"choices\": {\"left\": \"Left\", \"center\": \"Center\", \"right\": \"Right\"}}}";

    /// <summary>
    /// Only ExecuteAsync uses this, to turn the request's authorization data into a principal. The
    /// static Execute receives its principal already resolved.
    /// </summary>
    private readonly ITalroRiaTokenHelper _talroRiaTokenHelper;

    private readonly IUserImpersonationService _userImpersonationService;

    private readonly IDisplayTemplateService _displayTemplateService;

    public CreateDisplayTemplateTool(ITalroRiaTokenHelper talroRiaTokenHelper, IUserImpersonationService userImpersonationService, IDisplayTemplateService displayTemplateService)
    {
        _talroRiaTokenHelper = talroRiaTokenHelper;
        _userImpersonationService = userImpersonationService;
        _displayTemplateService = displayTemplateService;
    }

    /// <summary>
    /// An authorization failure returns before any CMS work is done. UnauthorizedAccessException
    /// becomes an access-denied problem and ToolExecutionException becomes a problem with its title
    /// and detail. Any other exception propagates to the host.
    /// </summary>
    [OpalTool(Name = "paas_cms_create_display_template")]
    [OpalAuthorization("TalroRia", "default", true)]
    [Description(ToolDescription)]
    public async Task<object> ExecuteAsync(CreateDisplayTemplateParameters parameters, OpalToolContext context)
    {
        var (user, authorizationError) = await _talroRiaTokenHelper.Authorize(context.AuthorizationData);
        // A non-null second element is the authorization error message, and the principal from the
        // first element is then ignored.
        if (authorizationError is not null)
        {
            return OpalProblem.AuthorizationFailed(authorizationError);
        }

        try
        {
            // The settings dictionary is serialized back into one JsonElement object, so
            // ExecuteCore sees the same shape that the MCP entry gets from parsing its string.
            // Absent settings stay null.
            return await ExecuteCore(user!, _userImpersonationService, _displayTemplateService, parameters.DisplayName, parameters.Key, parameters.NodeType, parameters.BaseType, parameters.ContentType, parameters.IsDefault, parameters.Settings != null ? JsonSerializer.SerializeToElement(parameters.Settings) : null, context.CancellationToken);
        }
        catch (UnauthorizedAccessException ex)
        {
            return OpalProblem.AccessDenied(ex.Message);
        }
        catch (ToolExecutionException ex)
        {
            return OpalProblem.Create(ex.Title, ex.Detail);
        }
    }

    /// <summary>
    /// Arguments arrive as separate parameters rather than a parameters object. Errors are rethrown
    /// as McpException; a service failure becomes "Title: Detail".
    /// </summary>
    [McpServerTool(Name = "paas_cms_create_display_template")]
    [Description(ToolDescription)]
    public static async Task<string> Execute(ClaimsPrincipal user, IUserImpersonationService userImpersonationService, IDisplayTemplateService displayTemplateService, [Description("The human-readable display name for the template.")] string displayName, [Description("Optional unique key for the template. If omitted, a key is generated from the display name.")] string? key = null, [Description("Optional layout node type. Valid values: 'experience', 'section', 'row', 'column'.")] string? nodeType = null, [Description("Optional content base type. Valid values: 'Section', 'Experience'.")] string? baseType = null, [Description("Optional content type key this template applies to.")] string? contentType = null, [Description("Whether this is the default template for the specified scope.")] bool? isDefault = null, [Description("Optional settings as a JSON object. Each key is a setting key with 'displayName' and 'choices' fields.")] string? settings = null, CancellationToken cancellationToken = default(CancellationToken))
    {
        JsonElement? parsedSettings = null;
        // Only malformed JSON is rejected here. Any well-formed JSON value is passed on unchanged
        // for the service to judge.
        if (settings != null)
        {
            try
            {
                parsedSettings = JsonSerializer.Deserialize<JsonElement>(settings);
            }
            catch (JsonException)
            {
                // The JsonException's own position and detail are dropped, and the caller gets
                // only this fixed message.
                throw new McpException("The 'settings' parameter must be a valid JSON object.");
            }
        }

        try
        {
            // The anonymous result is serialized with default options, so property names stay
            // exactly as declared (success, key, message).
            return JsonSerializer.Serialize(await ExecuteCore(user, userImpersonationService, displayTemplateService, displayName, key, nodeType, baseType, contentType, isDefault, parsedSettings, cancellationToken));
        }
        catch (UnauthorizedAccessException ex)
        {
            throw new McpException(ex.Message);
        }
        catch (ToolExecutionException ex)
        {
            throw new McpException(ex.Title + ": " + ex.Detail);
        }
    }

    /// <summary>
    /// The order is impersonation first, then the admin check, then the service call. A non-admin
    /// caller therefore never reaches CreateDisplayTemplateAsync.
    /// </summary>
    private static async Task<object> ExecuteCore(ClaimsPrincipal user, IUserImpersonationService userImpersonationService, IDisplayTemplateService displayTemplateService, string displayName, string? key, string? nodeType, string? baseType, string? contentType, bool? isDefault, JsonElement? settings, CancellationToken cancellationToken)
    {
        userImpersonationService.Impersonate(user);
        if (!userImpersonationService.IsAdmin(user))
        {
            // Both entry points catch this exception: ExecuteAsync turns the message into an
            // access-denied problem, and Execute turns it into an McpException.
            throw new UnauthorizedAccessException("This operation requires the CmsAdmin role.");
        }

        var displayTemplateSaveResult = await displayTemplateService.CreateDisplayTemplateAsync(displayName, key, nodeType, baseType, contentType, isDefault, settings, cancellationToken);
        // The service reports failure through the result rather than by throwing. Rethrowing lets
        // each entry point format the title and detail in its own way.
        if (!displayTemplateSaveResult.Success)
        {
            throw new ToolExecutionException(displayTemplateSaveResult.ErrorTitle, displayTemplateSaveResult.ErrorDetail);
        }

        // The key comes from the save result, not from the input, because an omitted key is
        // generated from the display name. For example, a caller who passes only a display name
        // still learns the stored key here.
        return new
        {
            success = true,
            key = displayTemplateSaveResult.Key,
            message = "Display template '" + displayTemplateSaveResult.Key + "' created successfully."
        };
    }
}
