/*
 * Updates a display template for an admin-role user through two entry points that share one tool
 * name. ExecuteAsync resolves the user from the request's authorization data and reports failures
 * as problem objects. Execute receives the principal directly, takes settings as JSON text,
 * returns a JSON string and reports failures by throwing McpException. Both hand their inputs to
 * ExecuteCore, which impersonates the user, checks the admin role, calls the display template
 * service and turns a failed service result into a ToolExecutionException.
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

namespace Dalnonix.Cms.Opal.Tools.Content.Styles;

[McpServerToolType]
internal class UpdateDisplayTemplateTool(
    ITalroRiaTokenHelper talroRiaTokenHelper,
    IUserImpersonationService userImpersonationService,
    IDisplayTemplateService displayTemplateService)
{
    private const string ToolDescription = """
        Updates an existing display template. Only provided fields are updated; omitted fields remain unchanged.

        IMPORTANT: Settings use REPLACE semantics — when provided, the entire settings collection is replaced. Omit settings to leave them unchanged.
        """;

    [OpalTool(Name = "paas_cms_update_display_template")]
    [OpalAuthorization("TalroRia", "default")]
    [Description(ToolDescription)]
    public async Task<object> ExecuteAsync(
        UpdateDisplayTemplateParameters parameters,
        OpalToolContext context)
    {
        // Authorize yields either a user or an error; when the error is null the user is taken as
        // set, which is why it is passed on below with the null-forgiving operator.
        var (user, authorizationError) = await talroRiaTokenHelper.Authorize(context.AuthorizationData);
        if (authorizationError is not null)
        {
            return OpalProblem.AuthorizationFailed(authorizationError);
        }

        try
        {
            // The settings dictionary becomes a single JsonElement so both entry points hand
            // ExecuteCore the same shape; a null dictionary stays null rather than becoming an
            // empty element.
            return await ExecuteCore(
                user!,
                userImpersonationService,
                displayTemplateService,
                parameters.Key,
                parameters.DisplayName,
                parameters.NodeType,
                parameters.BaseType,
                parameters.ContentType,
                parameters.IsDefault,
                parameters.Settings is not null ? JsonSerializer.SerializeToElement(parameters.Settings) : null,
                context.CancellationToken);
        }
        catch (UnauthorizedAccessException ex)
        {
            // An UnauthorizedAccessException, such as the one the admin-role check in ExecuteCore
            // throws, becomes an access-denied problem carrying its message; exception types not
            // caught here propagate to the caller.
            return OpalProblem.AccessDenied(ex.Message);
        }
        catch (ToolExecutionException ex)
        {
            return OpalProblem.Create(ex.Title, ex.Detail);
        }
    }

    /// <summary>
    /// Unlike ExecuteAsync, this entry gets the principal as a parameter and does no token check of
    /// its own, and settings arrive as raw JSON text rather than a dictionary.
    /// </summary>
    [McpServerTool(Name = "paas_cms_update_display_template")]
    [Description(ToolDescription)]
    public static async Task<string> Execute(
        ClaimsPrincipal user,
        IUserImpersonationService userImpersonationService,
        IDisplayTemplateService displayTemplateService,
        [Description("The unique key of the display template to update.")]
        string key,
        [Description("New display name for the template.")]
        string? displayName = null,
        [Description("New layout node type. Valid values: 'experience', 'section', 'row', 'column'.")]
        string? nodeType = null,
        [Description("New content base type. Valid values: 'Section', 'Experience'.")]
        string? baseType = null,
        [Description("New content type key association.")]
        string? contentType = null,
        [Description("Whether this is the default template for the specified scope.")]
        bool? isDefault = null,
        [Description("Replacement settings as a JSON object (replaces entire settings collection). Omit to leave unchanged.")]
        string? settings = null,
        CancellationToken cancellationToken = default)
    {
        // Null settings pass through as null; only non-null text is parsed.
        JsonElement? settingsElement = null;
        if (settings is not null)
        {
            try
            {
                // Malformed text such as "{a:1" makes System.Text.Json throw JsonException, which
                // is rethrown as an McpException with a fixed message, so the parser's own detail
                // is dropped.
                settingsElement = JsonSerializer.Deserialize<JsonElement>(settings);
            }
            catch (JsonException)
            {
                throw new McpException("The 'settings' parameter must be a valid JSON object.");
            }
        }

        try
        {
            var result = await ExecuteCore(
                user,
                userImpersonationService,
                displayTemplateService,
                key,
                displayName,
                nodeType,
                baseType,
                contentType,
                isDefault,
                settingsElement,
                cancellationToken);
            // The anonymous result is serialized with default options, so its property names
            // appear as written: success, key and message.
            return JsonSerializer.Serialize(result);
        }
        catch (UnauthorizedAccessException ex)
        {
            throw new McpException(ex.Message);
        }
        catch (ToolExecutionException ex)
        {
            // Title and detail are joined with a colon, so a title "A" and a detail "B" become "A:
            // B".
            throw new McpException($"{ex.Title}: {ex.Detail}");
        }
    }

    private static async Task<object> ExecuteCore(
        ClaimsPrincipal user,
        IUserImpersonationService userImpersonationService,
        IDisplayTemplateService displayTemplateService,
        string key,
        string? displayName,
        string? nodeType,
        string? baseType,
        string? contentType,
        bool? isDefault,
        JsonElement? settings,
        CancellationToken cancellationToken)
    {
        // Impersonation runs before the admin check, so the service call below runs as this user;
        // the check is made against the same principal.
        userImpersonationService.Impersonate(user);

        if (!userImpersonationService.IsAdmin(user))
        {
            // Thrown rather than returned so each entry point maps it its own way: a problem
            // object for Opal, an McpException for MCP.
            throw new UnauthorizedAccessException("This operation requires the CmsAdmin role.");
        }

        var result = await displayTemplateService.UpdateDisplayTemplateAsync(
            key,
            displayName,
            nodeType,
            baseType,
            contentType,
            isDefault,
            settings,
            cancellationToken);

        // A failed result is expected to carry ErrorTitle and ErrorDetail, which are passed on
        // with the null-forgiving operator.
        if (!result.Success)
        {
            throw new ToolExecutionException(result.ErrorTitle!, result.ErrorDetail!);
        }

        return new
        {
            success = true,
            key = result.Key,
            message = $"Display template '{result.Key}' updated successfully."
        };
    }
}

/// <summary>
/// Input for the Opal entry. The limits here are data-annotation attributes, and only Key is
/// required, so any other property left null reaches the service as null.
/// </summary>
internal class UpdateDisplayTemplateParameters
{
    [Required]
    [MaxLength(256)]
    [Description("The unique key of the display template to update.")]
    public required string Key { get; set; }

    [MaxLength(255)]
    [Description("New display name for the template.")]
    public string? DisplayName { get; set; }

    [MaxLength(50)]
    [Description("New layout node type. Valid values: 'experience', 'section', 'row', 'column' (case-insensitive); omit or leave blank to leave the node type unchanged. 'experience'/'section' are scoped by base type (the editor surfaces them by base type, not node type) and are stored as the corresponding base type automatically when BaseType is not also supplied. If BaseType is also provided it takes precedence and the node type is cleared. Any other non-empty value is rejected.")]
    public string? NodeType { get; set; }

    [Description("New content base type. Valid values: 'Section', 'Experience' (the leading underscore form such as '_section' is also accepted) — these are the Visual Builder base types. To target other content, scope to a specific content type (ContentType) or a 'row'/'column' node type instead.")]
    public string? BaseType { get; set; }

    [MaxLength(256)]
    [Description("New content type key association.")]
    public string? ContentType { get; set; }

    [Description("Whether this is the default template for the specified scope.")]
    public bool? IsDefault { get; set; }

    /// <summary>
    /// Any non-null dictionary, even an empty one, is serialized and sent as the replacement; only
    /// null is sent as null.
    /// </summary>
    [Description("Replacement settings (REPLACE semantics — entire settings collection is replaced). Omit to leave settings unchanged.")]
    public Dictionary<string, JsonElement>? Settings { get; set; }
}
