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

internal class SaveBlueprintTool
{
    private const string ToolDescription = """
        Saves an existing content item as a new blueprint, so its layout and property values can be reused when creating content.

        The source content item is never modified, published, or deleted — this only copies it.

        WHOLE ITEM:
        Provide ContentKey and DisplayName. The whole item becomes a blueprint of its own content type.

        ONE SECTION:
        Also provide SectionName to save just that section of an Experience as a section blueprint. The name must match a section on the experience's current layout; read it with paas_cms_get_content_data if you are unsure. The error names the available sections.

        LANGUAGE:
        Omit Locale to copy the item's own language. Provide it to copy a specific language branch.

        There is no Version parameter: the CMS copies the item's master-language content and cannot save a specific draft version.

        WORKFLOW:
        1. Build and publish the content item you want to reuse
        2. Save it here
        3. Create new items from it by passing the returned key as Blueprint to paas_cms_update_content_item, or find it again with paas_cms_list_blueprints
        """;

    private readonly ITalroRiaTokenHelper _talroRiaTokenHelper;
    private readonly IUserImpersonationService _userImpersonationService;
    private readonly IBlueprintService _blueprintService;

    public SaveBlueprintTool(
        ITalroRiaTokenHelper talroRiaTokenHelper,
        IUserImpersonationService userImpersonationService,
        IBlueprintService blueprintService)
    {
        _talroRiaTokenHelper = talroRiaTokenHelper;
        _userImpersonationService = userImpersonationService;
        _blueprintService = blueprintService;
    }

#if !EPI13
    [OpalTool(Name = ToolNames.SaveBlueprint)]
    [OpalAuthorization]
    [Description(ToolDescription)]
    public async Task<object> ExecuteAsync(SaveBlueprintParameters parameters, OpalToolContext context)
    {
        var (principal, authError) = await _talroRiaTokenHelper.Authorize(context.AuthorizationData);
        if (authError != null)
        {
            return OpalProblem.AuthorizationFailed(authError);
        }

        try
        {
            return await ExecuteCore(
                principal!,
                _userImpersonationService,
                _blueprintService,
                parameters.ContentKey,
                parameters.DisplayName,
                parameters.SectionName,
                parameters.Locale,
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

    [McpServerTool(Name = ToolNames.SaveBlueprint)]
    [Description(ToolDescription)]
    public static async Task<string> Execute(
        ClaimsPrincipal user,
        IUserImpersonationService userImpersonationService,
        IBlueprintService blueprintService,
        [Description("The key (GUID) of the content item to save as a blueprint.")]
        string contentKey,
        [Description("Display name for the new blueprint.")]
        string displayName,
        [Description("Save only this named section of the experience, as a section blueprint. Omit to save the whole item.")]
        string? sectionName = null,
        [Description("Language code to copy (e.g., 'en', 'sv'). Omit to copy the item's own language.")]
        string? locale = null,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var result = await ExecuteCore(user, userImpersonationService, blueprintService, contentKey, displayName, sectionName, locale, cancellationToken);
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
        ClaimsPrincipal user,
        IUserImpersonationService userImpersonationService,
        IBlueprintService blueprintService,
        string contentKey,
        string displayName,
        string? sectionName,
        string? locale,
        CancellationToken cancellationToken)
    {
        userImpersonationService.Impersonate(user);

        if (!Guid.TryParse(contentKey, out var guid))
        {
            throw new ToolExecutionException("Invalid content key", $"ContentKey must be a GUID. Received: '{contentKey}'.");
        }

        var result = await blueprintService.SaveBlueprintAsync(guid, displayName, sectionName, locale, cancellationToken);
        if (!result.Success)
        {
            throw new ToolExecutionException(result.ErrorTitle!, result.ErrorDetail);
        }

        return new
        {
            success = true,
            key = result.Key,
            displayName = result.DisplayName,
            contentType = result.ContentType
        };
    }
}

internal class SaveBlueprintParameters
{
    [Required]
    [Description("The key (GUID) of the content item to save as a blueprint, for example 'c3558e08-00a6-45d0-bfff-5bd2bda3acb5'.")]
    [MaxLength(68)]
    public required string ContentKey { get; set; }

    [Required]
    [Description("Display name for the new blueprint.")]
    [MaxLength(255)]
    public required string DisplayName { get; set; }

    [Description("Save only this named section of the experience, as a section blueprint. Omit to save the whole item.")]
    [MaxLength(255)]
    public string? SectionName { get; set; }

    [Description("Language code to copy (e.g., 'en', 'sv'). Omit to copy the item's own language.")]
    [MaxLength(35)]
    public string? Locale { get; set; }
}
