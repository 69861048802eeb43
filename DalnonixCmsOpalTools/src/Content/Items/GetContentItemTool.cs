/*
 * Reads a content item's data by GUID key, optionally for a given version and locale, through two
 * entry points sharing one tool name. ExecuteAsync checks the request's authorization data and
 * returns problem objects on failure. Execute receives the principal directly, returns the data as
 * a JSON string and throws McpException on failure. Both call ExecuteCore, which impersonates the
 * user, parses the key, fetches the item from the content service and returns its data as a
 * dictionary.
 */
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using Dalnonix.Cms.Opal.Core;
using Dalnonix.Cms.Opal.Core.Services;
using Dalnonix.Opal.Tools;
using ModelContextProtocol;
using ModelContextProtocol.Server;
using System.Security.Claims;
using JsonSerializer = System.Text.Json.JsonSerializer;

namespace Dalnonix.Cms.Opal.Tools.Content.Items;

[McpServerToolType]
internal class GetContentItemTool(
    ITalroRiaTokenHelper talroRiaTokenHelper,
    IUserImpersonationService userImpersonationService,
    IContentService contentService)
{
    private const string ToolDescription =
        """
        Retrieve CMS content data: include ContentVersion when the user explicitly provides a version number tied to this same ContentKey; otherwise omit it to get the published version.
        Returns the content metadata (name, type, locale, parent, version, status) and all user-defined properties.
        When omitting ContentVersion, the published version is returned. To update published content, pass version 0 to the update tool — it will find or create a draft automatically.
        Specify Locale to read a specific language branch (e.g. 'sv' for Swedish). If omitted, the default/master language branch is returned.
        Content area properties are returned as a list of their items, each with its content type, display name and nested property values. Items marked "inline": true belong to the owning content; items with a "reference" point at shared content. Either shape can be written straight back through the update tool.
        A ContentAreaItem property is returned as a single item object in that same shape.
        """;

    /// <summary>
    /// Retrieves the data of a content item and its dependencies, e.g. parent items
    /// </summary>
    [OpalTool(Name = "paas_cms_get_content_data")]
    [OpalAuthorization("TalroRia", "default")]
    [Description(ToolDescription)]
    public async Task<object> ExecuteAsync(
        GetContentItemParameters parameters,
        OpalToolContext context)
    {
        var (user, authorizationError) = await talroRiaTokenHelper.Authorize(context.AuthorizationData);
        if (authorizationError is not null)
        {
            return OpalProblem.AuthorizationFailed(authorizationError);
        }

        try
        {
            // The request context's cancellation token is handed to the service call along with
            // the key, version and locale.
            return await ExecuteCore(user!, userImpersonationService, contentService, parameters.ContentKey, parameters.ContentVersion, parameters.Locale, context.CancellationToken);
        }
        catch (ToolExecutionException ex)
        {
            return OpalProblem.Create(ex.Title, ex.Detail);
        }
    }

    /// <summary>
    /// Retrieves the data of a content item and its dependencies, e.g. parent items
    /// </summary>
    [McpServerTool(Name = "paas_cms_get_content_data")]
    [Description(ToolDescription)]
    public static async Task<string> Execute(
        ClaimsPrincipal user,
        IUserImpersonationService userImpersonationService,
        IContentService contentService,
        [Description("The key (GUID) of the content item to retrieve.")]
        string contentKey,
        [Description("The version (WorkID) of the content. Omit to get the published version.")]
        int? contentVersion = null,
        [Description("Locale/language code (e.g., 'en', 'sv'). Omit for the default/master language.")]
        string? locale = null,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // Follows the same path as ExecuteAsync; a null contentVersion or locale is passed on
            // as null.
            var result = await ExecuteCore(
                user,
                userImpersonationService,
                contentService,
                contentKey,
                contentVersion,
                locale,
                cancellationToken);
            // The dictionary is serialized with default options, so its keys appear in the JSON
            // exactly as the service stored them.
            return JsonSerializer.Serialize(result);
        }
        catch (ToolExecutionException ex)
        {
            throw new McpException($"{ex.Title}: {ex.Detail}");
        }
    }

    private static async Task<object> ExecuteCore(
        ClaimsPrincipal user,
        IUserImpersonationService userImpersonationService,
        IContentService contentService,
        string contentKey,
        int? contentVersion,
        string? locale,
        CancellationToken cancellationToken)
    {
        // Impersonation comes before the key check, so the read runs under this user's identity.
        userImpersonationService.Impersonate(user);

        // Both the hyphenated and the plain 32-digit GUID forms parse; an unparseable key stops
        // here before any service call.
        if (!Guid.TryParse(contentKey, out var contentGuid))
        {
            throw new ToolExecutionException(
                "Invalid content key",
                "ContentKey must be a valid GUID format (with or without hyphens).");
        }

        // contentVersion and locale are forwarded as given; this method sets no default for
        // either.
        var result = await contentService.GetContentItemAsync(
            contentGuid,
            contentVersion,
            locale,
            cancellationToken);

        if (!result.Success)
        {
            // ErrorTitle and ErrorDetail are assumed present on failure and carried into the
            // problem object or McpException.
            throw new ToolExecutionException(result.ErrorTitle!, result.ErrorDetail!);
        }

        // The cast requires Data to be a Dictionary<string, object>. Any other type throws
        // InvalidCastException, which neither entry point catches, so it reaches the caller
        // unmapped.
        return (Dictionary<string, object>)result.Data!;
    }
}
