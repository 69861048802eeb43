/*
 * Lists the CMS property groups, with the option to leave out the system groups. An Opal entry
 * point first authorizes an TalroRia token, and an MCP entry point takes a resolved ClaimsPrincipal
 * and returns JSON. Both call a shared static core that impersonates the caller, requires the
 * admin role and asks the property group service for the list. The core reduces each group to its
 * key, display name and sort order, and it raises failures as exceptions that each entry point
 * maps to its own error form.
 */
using System.ComponentModel;
using System.Security.Claims;
using System.Text.Json;
using ModelContextProtocol;
using ModelContextProtocol.Server;
using Dalnonix.Cms.Opal.Core;
using Dalnonix.Cms.Opal.Core.Services;
using Dalnonix.Opal.Tools;

namespace Dalnonix.Cms.Opal.Tools.Content.ContentTypes;

[McpServerToolType]
internal class ListPropertyGroupsTool
{
    private const string ToolDescription =
        "Lists all property groups in the CMS. Property groups are used in the 'group' field for content type properties " +
        "to organize them into tabs in the editing UI.";

    private readonly ITalroRiaTokenHelper _talroRiaTokenHelper;
    private readonly IUserImpersonationService _userImpersonationService;
    private readonly IPropertyGroupService _propertyGroupService;

    public ListPropertyGroupsTool(
        ITalroRiaTokenHelper talroRiaTokenHelper,
        IUserImpersonationService userImpersonationService,
        IPropertyGroupService propertyGroupService)
    {
        _talroRiaTokenHelper = talroRiaTokenHelper;
        _userImpersonationService = userImpersonationService;
        _propertyGroupService = propertyGroupService;
    }

    /// <summary>
    /// Opal entry point: lists property groups.
    /// </summary>
    [OpalTool(Name = "paas_cms_list_property_groups")]
    [Description(ToolDescription)]
    [OpalAuthorization("TalroRia")]
    public async Task<object> ExecuteAsync(ListPropertyGroupsParameters parameters, OpalToolContext context)
    {
        // A rejected token ends the call here with a problem object, before any impersonation
        // takes place.
        var (claimsPrincipal, authError) = await _talroRiaTokenHelper.Authorize(context.AuthorizationData);
        if (authError is not null)
        {
            return OpalProblem.AuthorizationFailed(authError);
        }

        try
        {
            // The Opal model and the MCP parameter both default includeSystemGroups to true, so
            // omitting it on either path returns the system groups too.
            return await ExecuteCore(
                _userImpersonationService,
                _propertyGroupService,
                claimsPrincipal!,
                parameters.IncludeSystemGroups,
                cancellationToken: context.CancellationToken);
        }
        catch (UnauthorizedAccessException access)
        {
            return OpalProblem.AccessDenied(access.Message);
        }
        catch (ToolExecutionException toolEx)
        {
            return OpalProblem.Create(toolEx.Title, toolEx.Detail);
        }
    }

    /// <summary>
    /// Remote MCP entry point: lists property groups.
    /// </summary>
    [McpServerTool(Name = "paas_cms_list_property_groups")]
    [Description(ToolDescription)]
    public static async Task<string> Execute(
        ClaimsPrincipal user,
        IUserImpersonationService userImpersonationService,
        IPropertyGroupService propertyGroupService,
        [Description("When true (the default), includes pre-built system property groups. Set to false to return only user-created property groups.")]
        bool includeSystemGroups = true,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var result = await ExecuteCore(
                userImpersonationService,
                propertyGroupService,
                user,
                includeSystemGroups,
                cancellationToken);

            // The projected list is serialized with the default System.Text.Json options, which
            // keep the lowercase names given in the core.
            return JsonSerializer.Serialize(result);
        }
        catch (UnauthorizedAccessException access)
        {
            throw new McpException(access.Message);
        }
        catch (ToolExecutionException toolEx)
        {
            throw new McpException($"{toolEx.Title}: {toolEx.Detail}");
        }
    }

    private static async Task<object> ExecuteCore(
        IUserImpersonationService userImpersonationService,
        IPropertyGroupService propertyGroupService,
        ClaimsPrincipal user,
        bool includeSystemGroups,
        CancellationToken cancellationToken)
    {
        // Impersonation comes before the admin check, so a rejected caller has still been
        // impersonated.
        userImpersonationService.Impersonate(user);
        if (!userImpersonationService.IsAdmin(user))
        {
            throw new UnauthorizedAccessException("This operation requires the CmsAdmin role.");
        }

        var result = await propertyGroupService.ListPropertyGroupsAsync(includeSystemGroups, cancellationToken);

        if (!result.Success)
        {
            // ErrorTitle and ErrorDetail are assumed non-null when Success is false.
            throw new ToolExecutionException(result.ErrorTitle!, result.ErrorDetail!);
        }

        // Projecting to an anonymous type limits the output to three fields, whatever else the
        // service returns. ToList materializes the list in the order the service returned, before
        // the result leaves the method.
        return new
        {
            propertyGroups = result.PropertyGroups.Select(pg => new
            {
                key = pg.Key,
                displayName = pg.DisplayName,
                sortOrder = pg.SortOrder
            }).ToList()
        };
    }
}

internal class ListPropertyGroupsParameters
{
    [Description("When true (the default), includes pre-built system property groups. Set to false to return only user-created property groups.")]
    public bool IncludeSystemGroups { get; set; } = true;
}
