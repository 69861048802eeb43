/*
 * Lists every display template in summary form through two entry points that share ExecuteCore.
 * ExecuteAsync resolves the caller from the request's authorization data and returns problem
 * objects on failure. Execute receives the principal from the MCP host, returns a JSON string and
 * throws McpException on failure. ExecuteCore impersonates the caller, requires the admin role and
 * maps each template to its scope fields, without settings.
 */
using System;
using System.ComponentModel;
using System.Linq;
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
internal class ListDisplayTemplatesTool
{
    /// <summary>
    /// The Description of both entry points.
    /// </summary>
    private const string ToolDescription = "Lists all display templates registered in the CMS. Display templates define visual styles and layouts for rendering content types.";

    /// <summary>
    /// Only ExecuteAsync uses this. The static Execute gets the principal from its caller.
    /// </summary>
    private readonly ITalroRiaTokenHelper _talroRiaTokenHelper;

    private readonly IUserImpersonationService _userImpersonationService;

    private readonly IDisplayTemplateService _displayTemplateService;

    public ListDisplayTemplatesTool(ITalroRiaTokenHelper talroRiaTokenHelper, IUserImpersonationService userImpersonationService, IDisplayTemplateService displayTemplateService)
    {
        _talroRiaTokenHelper = talroRiaTokenHelper;
        _userImpersonationService = userImpersonationService;
        _displayTemplateService = displayTemplateService;
    }

    /// <summary>
    /// The parameters object carries no values; the method reads only the authorization data and
    /// the cancellation token from the context.
    /// </summary>
    [OpalTool(Name = "paas_cms_list_display_templates")]
    [Description(ToolDescription)]
    [OpalAuthorization("TalroRia", "default", true)]
    public async Task<object> ExecuteAsync(ListDisplayTemplatesParameters parameters, OpalToolContext context)
    {
        var (user, authorizationError) = await _talroRiaTokenHelper.Authorize(context.AuthorizationData);
        if (authorizationError is not null)
        {
            return OpalProblem.AuthorizationFailed(authorizationError);
        }

        try
        {
            return await ExecuteCore(user!, _userImpersonationService, _displayTemplateService, context.CancellationToken);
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
    /// Only the principal, the two services and the cancellation token are needed, because the list
    /// takes no filters.
    /// </summary>
    [McpServerTool(Name = "paas_cms_list_display_templates")]
    [Description(ToolDescription)]
    public static async Task<string> Execute(ClaimsPrincipal user, IUserImpersonationService userImpersonationService, IDisplayTemplateService displayTemplateService, CancellationToken cancellationToken = default(CancellationToken))
    {
        try
        {
            return JsonSerializer.Serialize(await ExecuteCore(user, userImpersonationService, displayTemplateService, cancellationToken));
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
    /// As in the other tools, impersonation runs first and the admin check runs before any service
    /// call.
    /// </summary>
    private static async Task<object> ExecuteCore(ClaimsPrincipal user, IUserImpersonationService userImpersonationService, IDisplayTemplateService displayTemplateService, CancellationToken cancellationToken)
    {
        userImpersonationService.Impersonate(user);
        if (!userImpersonationService.IsAdmin(user))
        {
            throw new UnauthorizedAccessException("This operation requires the CmsAdmin role.");
        }

        // The whole list is fetched in one call, with no paging or filtering here.
        var displayTemplateListResult = await displayTemplateService.ListDisplayTemplatesAsync(cancellationToken);
        if (!displayTemplateListResult.Success)
        {
            throw new ToolExecutionException(displayTemplateListResult.ErrorTitle, displayTemplateListResult.ErrorDetail);
        }

        // Each entry carries only key, name and scope fields. Settings and choices are available
        // only through the get tool, which uses the detailed template type.
        return new
        {
            templates = displayTemplateListResult.Templates.Select((DisplayTemplateInfo t) => new
            {
                key = t.Key,
                name = t.Name,
                nodeType = t.NodeType,
                baseType = t.BaseType,
                contentType = t.ContentType,
                isDefault = t.IsDefault
            })
            .ToList()
        };
    }
}
