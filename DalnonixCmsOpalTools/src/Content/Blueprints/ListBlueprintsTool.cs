using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Security.Claims;
using System.Text.Json;
using ModelContextProtocol;
using ModelContextProtocol.Server;
using Dalnonix.Cms.Opal.Core;
using Dalnonix.Cms.Opal.Core.Services;
using Dalnonix.Opal.Tools;

namespace Dalnonix.Cms.Opal.Tools.Content.Blueprints;

[McpServerToolType]
internal class ListBlueprintsTool
{
    private const string ToolDescription = """
        Lists the CMS blueprints on the connected instance. A blueprint is a reusable Visual Builder template
        (a saved experience, section, or section-enabled component) that new content can be created from.

        Blueprints exist only for Visual Builder base types: experiences, sections, and section-enabled
        components. Each result includes the blueprint's identifier (a GUID), display name, content type, and
        kind ('experience', 'section', or 'component').

        Optional filters (all applied together):
        - NameFilter: case-insensitive substring match on the blueprint's display name (e.g. 'testimonial').
        - Kind: one of 'experience', 'section', 'component'.
        - ContentType: exact content type name (e.g. 'TestimonialSection').

        An instance with no blueprints (or no matches) returns { "blueprints": [] } — this is not an error.

        To fetch a blueprint's full structure and default values, pass its identifier to paas_cms_get_blueprint.
        """;

    private readonly ITalroRiaTokenHelper _talroRiaTokenHelper;
    private readonly IUserImpersonationService _userImpersonationService;
    private readonly IBlueprintService _blueprintService;

    public ListBlueprintsTool(
        ITalroRiaTokenHelper talroRiaTokenHelper,
        IUserImpersonationService userImpersonationService,
        IBlueprintService blueprintService)
    {
        _talroRiaTokenHelper = talroRiaTokenHelper;
        _userImpersonationService = userImpersonationService;
        _blueprintService = blueprintService;
    }

#if !EPI13
    [OpalTool(Name = ToolNames.ListBlueprints)]
    [OpalAuthorization]
    [Description(ToolDescription)]
    public async Task<object> ExecuteAsync(ListBlueprintsParameters parameters, OpalToolContext context)
    {
        var (principal, authError) = await _talroRiaTokenHelper.Authorize(context.AuthorizationData);
        if (authError != null)
        {
            return OpalProblem.AuthorizationFailed(authError);
        }

        try
        {
            return await ExecuteCore(
                _userImpersonationService,
                _blueprintService,
                principal!,
                parameters.NameFilter,
                parameters.Kind,
                parameters.ContentType,
                context.CancellationToken);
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
#endif

    [McpServerTool(Name = ToolNames.ListBlueprints)]
    [Description(ToolDescription)]
    public static async Task<string> Execute(
        ClaimsPrincipal user,
        IUserImpersonationService userImpersonationService,
        IBlueprintService blueprintService,
        [Description("Optional case-insensitive substring to match against blueprint display names (e.g. 'testimonial').")]
        string? nameFilter = null,
        [Description("Optional blueprint kind filter: 'experience', 'section', or 'component'.")]
        string? kind = null,
        [Description("Optional exact content type name to filter by (e.g. 'TestimonialSection').")]
        string? contentType = null,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var result = await ExecuteCore(userImpersonationService, blueprintService, user, nameFilter, kind, contentType, cancellationToken);
            return JsonSerializer.Serialize(result);
        }
        catch (UnauthorizedAccessException ex)
        {
            throw new McpException(ex.Message);
        }
        catch (ToolExecutionException ex)
        {
            throw new McpException($"{ex.Title}: {ex.Detail}");
        }
    }

    private static async Task<object> ExecuteCore(
        IUserImpersonationService userImpersonationService,
        IBlueprintService blueprintService,
        ClaimsPrincipal user,
        string? nameFilter,
        string? kind,
        string? contentType,
        CancellationToken cancellationToken)
    {
        userImpersonationService.Impersonate(user);

        if (!userImpersonationService.IsAdmin(user))
        {
            throw new UnauthorizedAccessException("This operation requires the CmsAdmin role.");
        }

        var result = await blueprintService.ListBlueprintsAsync(nameFilter, kind, contentType, cancellationToken);
        if (!result.Success)
        {
            throw new ToolExecutionException(result.ErrorTitle ?? "Unknown error", result.ErrorDetail);
        }

        var blueprints = result.Blueprints.Select(b => new
        {
            key = b.Key,
            displayName = b.DisplayName,
            contentType = b.ContentType,
            kind = b.Kind
        }).ToList();

        return new { blueprints };
    }
}

internal class ListBlueprintsParameters
{
    [Description("Optional case-insensitive substring to match against blueprint display names (e.g. 'testimonial').")]
    [MaxLength(256)]
    public string? NameFilter { get; set; }

    [Description("Optional blueprint kind filter: 'experience', 'section', or 'component'.")]
    [MaxLength(50)]
    public string? Kind { get; set; }

    [Description("Optional exact content type name to filter by (e.g. 'TestimonialSection').")]
    [MaxLength(256)]
    public string? ContentType { get; set; }
}
