/*
 * Creates a variation of an existing content item through two entry points sharing one tool name.
 * ExecuteAsync checks the request's authorization data and returns problem objects on failure.
 * Execute receives the principal directly, returns the result as a JSON string and throws
 * McpException on failure. Both delegate to ExecuteCore, which impersonates the user and parses
 * the content key as a GUID. It then asks the content service to create the variation and builds a
 * result from the key, version and variation name that the service reports.
 */
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Security.Claims;
using System.Text.Json;
using ModelContextProtocol;
using ModelContextProtocol.Server;
using Dalnonix.Cms.Opal.Core;
using Dalnonix.Cms.Opal.Core.Services;
using Dalnonix.Opal.Tools;

namespace Dalnonix.Cms.Opal.Tools.Content.Items;

[McpServerToolType]
internal class CreateContentVariationTool(
    ITalroRiaTokenHelper talroRiaTokenHelper,
    IUserImpersonationService userImpersonationService,
    IContentService contentService)
{
    private const string ToolDescription = """
        Creates a content variation (alternative version) for an existing page or experience content item.
        
        IMPORTANT: Variations are used for A/B testing, experiments, and audience-specific content. They allow you to have multiple versions of the same content that can be served to different audiences.
        
        CONSTRAINTS:
        - Only works for pages and experiences (NOT blocks/media)
        - The default version must exist before creating variations
        - To publish a variation, the default version must be published first
        - Variation keys must start with a letter and contain only letters, numbers, and underscores (2-255 characters)
        
        WORKFLOW:
        1. Create variation: paas_cms_create_content_variation with variation="ExperimentA"
        2. Add/modify properties: paas_cms_update_content_item with the returned contentKey and contentVersion
        
        NOTE: Variations only store properties that differ from the default version. After creating a variation, use paas_cms_update_content_item to set the properties you want to be different for this variation.
        
        VARIATION KEY NAMING:
        - Must start with a letter (A-Z or a-z)
        - Can contain letters, numbers, and underscores only
        - Minimum 2 characters, maximum 255 characters
        - Examples: "VariantA", "Holiday2024", "ExperimentB_Control"
        """;

    [OpalTool(Name = "paas_cms_create_content_variation")]
    [OpalAuthorization("TalroRia", "default")]
    [Description(ToolDescription)]
    public async Task<object> ExecuteAsync(
        CreateContentVariationParameters parameters,
        OpalToolContext context)
    {
        var (user, authorizationError) = await talroRiaTokenHelper.Authorize(context.AuthorizationData);
        if (authorizationError is not null)
        {
            return OpalProblem.AuthorizationFailed(authorizationError);
        }

        try
        {
            // Only ToolExecutionException is mapped to a problem object here. This tool makes no
            // admin-role check, and other exceptions propagate.
            return await ExecuteCore(
                user!,
                userImpersonationService,
                contentService,
                parameters.ContentKey,
                parameters.Variation,
                parameters.DisplayName,
                parameters.Locale,
                parameters.CopyFromVariation,
                context.CancellationToken);
        }
        catch (ToolExecutionException ex)
        {
            return OpalProblem.Create(ex.Title, ex.Detail);
        }
    }

    /// <summary>
    /// Takes the same inputs as the parameter class, as plain strings; the regex and length
    /// attributes sit on the parameter class, not on these parameters.
    /// </summary>
    [McpServerTool(Name = "paas_cms_create_content_variation")]
    [Description(ToolDescription)]
    public static async Task<string> Execute(
        ClaimsPrincipal user,
        IUserImpersonationService userImpersonationService,
        IContentService contentService,
        [Description("The key (GUID) of the content item to create a variation for.")]
        string contentKey,
        [Description("The unique variation key (e.g., 'VariantA'). Must start with a letter, contain only letters/numbers/underscores.")]
        string variation,
        [Description("Optional display name for the variation. Defaults to the variation key.")]
        string? displayName = null,
        [Description("Locale/language code (e.g., 'en', 'sv'). Omit for the default/master language.")]
        string? locale = null,
        [Description("Variation key to copy properties from. Omit to start empty (inheriting from default).")]
        string? copyFromVariation = null,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var result = await ExecuteCore(
                user,
                userImpersonationService,
                contentService,
                contentKey,
                variation,
                displayName,
                locale,
                copyFromVariation,
                cancellationToken);
            return JsonSerializer.Serialize(result);
        }
        catch (ToolExecutionException ex)
        {
            // Title and detail are joined as "Title: Detail" in the MCP error.
            throw new McpException($"{ex.Title}: {ex.Detail}");
        }
    }

    private static async Task<object> ExecuteCore(
        ClaimsPrincipal user,
        IUserImpersonationService userImpersonationService,
        IContentService contentService,
        string contentKey,
        string variation,
        string? displayName,
        string? locale,
        string? copyFromVariation,
        CancellationToken cancellationToken)
    {
        // Impersonation happens before any input check, so it takes place even when the key then
        // turns out to be invalid.
        userImpersonationService.Impersonate(user);

        // Guid.TryParse accepts both the hyphenated and the plain 32-digit forms, so
        // "0f8fad5b-d9cb-469f-a165-70867728950e" and "0f8fad5bd9cb469fa16570867728950e" both
        // parse. Anything else, including an empty string, raises the invalid-key error before the
        // service is called.
        if (!Guid.TryParse(contentKey, out var contentGuid))
        {
            throw new ToolExecutionException(
                "Invalid content key",
                "ContentKey must be a valid GUID format (with or without hyphens).");
        }

        // Variation, display name, locale and source variation are forwarded unchanged; this
        // method itself checks none of them.
        var result = await contentService.CreateContentVariationAsync(
            contentGuid,
            variation,
            displayName,
            locale,
            copyFromVariation,
            cancellationToken);

        // On failure, the service's ErrorTitle and ErrorDetail are assumed present and become a
        // ToolExecutionException, which each entry point then maps.
        if (!result.Success)
        {
            throw new ToolExecutionException(result.ErrorTitle!, result.ErrorDetail!);
        }

        // ContentGuid is taken as set once the call succeeded. Guid.ToString gives the lowercase
        // hyphenated form, so a key sent without hyphens comes back with them.
        var resultContentKey = result.ContentGuid!.Value.ToString();
        // contentVersion is returned so the caller can target this variation's version in a later
        // update call.
        return new
        {
            success = true,
            contentKey = resultContentKey,
            contentVersion = result.ContentVersion,
            variation = result.Variation,
            message = $"Variation '{result.Variation}' created successfully."
        };
    }
}

/// <summary>
/// Input for the Opal entry, checked through data annotations; ContentKey and Variation are
/// required, and the rest may be null.
/// </summary>
internal class CreateContentVariationParameters
{
    [Required]
    [MaxLength(68)]
    [Description("The unique identifier of the content item to create a variation for. Must be a page or experience content type (not blocks/media). Should be formatted as a GUID (with or without hyphens).")]
    public required string ContentKey { get; set; }

    /// <summary>
    /// The pattern needs one letter followed by at least one letter, digit or underscore, so it
    /// already implies the two-character minimum. "A1" and "Exp_B" match, while "A", "1A" and
    /// "Var-A" do not.
    /// </summary>
    [Required]
    [RegularExpression(@"^[A-Za-z][_0-9A-Za-z]+$", ErrorMessage = "Variation key must start with a letter and contain only letters, numbers, and underscores.")]
    [MinLength(2)]
    [MaxLength(255)]
    [Description("The unique key identifier for this variation. Must start with a letter and contain only letters, numbers, and underscores. Examples: 'VariantA', 'Holiday2024', 'ExperimentB_Control'. This key is used to identify the variation in experiments and targeting rules.")]
    public required string Variation { get; set; }

    [MaxLength(512)]
    [Description("The display name for this variation as shown to editors. If not provided or empty, the variation key is used as the display name.")]
    public string? DisplayName { get; set; }

    /// <summary>
    /// The pattern takes two or three letters, then any number of hyphen-led parts of one to eight
    /// letters or digits. "en", "en-US" and "zh-Hant-TW" match, while "e" and "en_US" do not; the
    /// whole value is still capped at 20 characters.
    /// </summary>
    [MaxLength(20)]
    [RegularExpression(@"^[a-zA-Z]{2,3}(-[a-zA-Z0-9]{1,8})*$", ErrorMessage = "Locale must be a valid language code (e.g., 'en', 'sv', 'en-US').")]
    [Description("Locale/language code (e.g., 'en', 'sv', 'en-US') of the language branch to create the variation on. Omit to use the default/master language. The language branch must already exist; create it first via paas_cms_update_content_item with the locale parameter if needed.")]
    public string? Locale { get; set; }

    /// <summary>
    /// Same character pattern and length as Variation, so any existing variation key can be the
    /// source.
    /// </summary>
    [RegularExpression(@"^[A-Za-z][_0-9A-Za-z]+$", ErrorMessage = "CopyFromVariation key must start with a letter and contain only letters, numbers, and underscores.")]
    [MinLength(2)]
    [MaxLength(255)]
    [Description("The variation key to copy properties from when creating this new variation. If not specified, the new variation starts empty (inheriting from the default version). Use this when you want the new variation to start with the same property values as an existing variation (e.g., 'VariantA').")]
    public string? CopyFromVariation { get; set; }
}
