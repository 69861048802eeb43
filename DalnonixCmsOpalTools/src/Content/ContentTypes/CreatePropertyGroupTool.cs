/*
 * Creates a named property group for content type properties on behalf of an administrator,
 * through both an Opal tool entry and an MCP tool entry. The Opal entry authorizes the token and
 * maps exceptions to problem objects; the MCP entry gets a resolved user and maps them to
 * McpException. Both call ExecuteCore, which impersonates the user, requires the admin role and
 * asks the property group service to create the group from its key, sort order and optional
 * display name.
 */
using Microsoft.Extensions.Logging;
using ModelContextProtocol;
using ModelContextProtocol.Server;
using Dalnonix.Cms.Opal.Core;
using Dalnonix.Cms.Opal.Core.Services;
using Dalnonix.Opal.Tools;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Security.Claims;
using System.Text.Json;

namespace Dalnonix.Cms.Opal.Tools.Content.ContentTypes;

[McpServerToolType]
internal class CreatePropertyGroupTool
{
    /// <summary>
    /// Both registrations' Description attributes use this text, so the Opal and MCP tools describe
    /// themselves identically.
    /// </summary>
    private const string ToolDescription = "Create a new property group used for content type properties in the CMS. Group names should be short, concise, and indicative of their use. Requires explicit approval to use.";
    private readonly ITalroRiaTokenHelper _talroRiaTokenHelper;
    private readonly IUserImpersonationService _userImpersonationService;
    private readonly IPropertyGroupService _propertyGroupService;

    public CreatePropertyGroupTool(ITalroRiaTokenHelper talroRiaTokenHelper, IUserImpersonationService userImpersonationService, IPropertyGroupService propertyGroupService)
    {
        _talroRiaTokenHelper = talroRiaTokenHelper;
        _userImpersonationService = userImpersonationService;
        _propertyGroupService = propertyGroupService;
    }

    /// <summary>
    /// Creates a new property group in CMS.
    /// </summary>
    /// <param name="parameters">The parameters for creating the property group.</param>
    /// <param name="context">The Opal tool context containing request metadata.</param>
    /// <returns>A result indicating whether the property group was created successfully.</returns>
    [OpalTool(Name = "paas_cms_create_property_group")]
    [OpalAuthorization("TalroRia", "default", true)]
    [Description(ToolDescription)]
    public async Task<object> ExecuteAsync(CreatePropertyGroupParameters parameters, OpalToolContext context)
    {
        // A failed authorization returns before impersonation, the role check or any service call.
        var (principal, failure) = await _talroRiaTokenHelper.Authorize(context.AuthorizationData);
        if (failure is not null)
        {
            return OpalProblem.AuthorizationFailed(failure);
        }

        try
        {
            // SortOrder is a non-nullable int, so a caller that leaves it out gets the
            // initializer's 100. The MCP signature declares the same default of 100, so the two
            // must be changed together.
            return await ExecuteCore(_userImpersonationService, _propertyGroupService, principal!, parameters.Key, parameters.SortOrder, parameters.DisplayName, context.CancellationToken);
        }
        catch (UnauthorizedAccessException x)
        {
            return OpalProblem.AccessDenied(x.Message);
        }
        catch (ToolExecutionException x)
        {
            return OpalProblem.Create(x.Title, x.Detail);
        }
    }

    /// <summary>
    /// The MCP server fills the undescribed parameters (user, service, cancellation token); key,
    /// sortOrder and displayName are the tool's arguments.
    /// </summary>
    [McpServerTool(Name = "paas_cms_create_property_group"), Description(ToolDescription)]
    public static async Task<string> Execute(
        ClaimsPrincipal user,
        IUserImpersonationService userImpersonationService,
        IPropertyGroupService propertyGroupService,
        [Description("A machine-readable key that must be unique in the CMS.")] string key,
        [Description("The sort order for displaying this property group in the CMS UI. Defaults to 100.")] int sortOrder = 100,
        [Description("The human-readable display name. If not provided, the key is used.")] string? displayName = null,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var result = await ExecuteCore(userImpersonationService, propertyGroupService, user, key, sortOrder, displayName, cancellationToken);
            return JsonSerializer.Serialize(result);
        }
        catch (UnauthorizedAccessException x)
        {
            throw new McpException(x.Message);
        }
        catch (ToolExecutionException x)
        {
            // Title and detail are joined with ": " into a single McpException message.
            throw new McpException(x.Title + ": " + x.Detail);
        }
    }

    private static async Task<object> ExecuteCore(IUserImpersonationService userImpersonationService, IPropertyGroupService propertyGroupService, ClaimsPrincipal user, string key, int sortOrder, string? displayName, CancellationToken cancellationToken)
    {
        // Impersonation comes before the admin check, so it takes place even for a user who is
        // then refused.
        userImpersonationService.Impersonate(user);
        if (!userImpersonationService.IsAdmin(user))
        {
            throw new UnauthorizedAccessException("This operation requires the CmsAdmin role.");
        }

        // displayName may be null and is passed on as is; the fallback to the key mentioned in the
        // descriptions is not applied here.
        var result = await propertyGroupService.CreatePropertyGroupAsync(key, sortOrder, displayName, cancellationToken);
        if (!result.Success)
        {
            throw new ToolExecutionException(result.ErrorTitle, result.ErrorDetail);
        }

        // Unlike the content type tool, the response has no key field, and its message uses the
        // key argument rather than a value returned by the service. For example, key "SEO" gives
        // "Property group 'SEO' created successfully."
        return new
        {
            success = true,
            message = $"Property group '{key}' created successfully."
        };
    }
}
