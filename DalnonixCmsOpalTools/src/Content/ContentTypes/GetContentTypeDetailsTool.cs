/*
 * Fetches content type details for one key, for a batch of keys, or for one key together with its
 * related types, locales and display templates. Two entry points share one static core: the Opal
 * entry point authorizes an TalroRia token first, and the MCP entry point takes a resolved
 * ClaimsPrincipal and serializes the result to JSON. The core impersonates the caller, demands the
 * admin role, merges and deduplicates both key inputs, and validates the key count and the
 * parameter combination. It then picks one of three service calls, and that choice decides the
 * response shape: a wrapper with related data, the bare content type, or a contentTypes list with
 * an optional notFound list. Errors leave the core as exceptions, which each entry point maps to
 * its own error form.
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
internal class GetContentTypeDetailsTool
{
    /// <summary>
    /// The embedded JSON is part of the description text meant for the model reading it. It is not
    /// a template that this code fills.
    /// </summary>
    private const string ToolDescription =
        "Gets full details of one or more content types, including properties, from CMS.\r\n" +
        "Use `paas_cms_list_content_types` tool to list all existing content types.\r\n" +
        "# Requirements: " +
        "- Provide either ContentTypeKey (single) or ContentTypeKeys (comma-separated list for batch lookup). " +
        "Example response:\r\n" +
        "{\r\n" +
        "  \"key\": \"HeroComponent\",\r\n" +
        "  \"displayName\": \"Hero\",\r\n" +
        "  \"description\": \"Hero with headline, description and call-to-action\",\r\n" +
        "  \"baseType\": \"_component\",\r\n" +
        "  \"properties\": {\r\n" +
        "    \"Headline\": {\r\n" +
        "      \"type\": \"String\",\r\n" +
        "      \"displayName\": \"Headline\",\r\n" +
        "      \"required\": true,\r\n" +
        "      \"searchable\": true\r\n" +
        "    },\r\n" +
        "    \"Description\": {\r\n" +
        "      \"type\": \"XhtmlString\",\r\n" +
        "      \"displayName\": \"Description\",\r\n" +
        "      \"required\": false\r\n" +
        "    },\r\n" +
        "    \"heroImage\": {\r\n" +
        "      \"type\": \"ContentReference\",\r\n" +
        "      \"displayName\": \"Hero Image\",\r\n" +
        "      \"required\": false\r\n" +
        "    }\r\n" +
        "  }\r\n" +
        "}\r\n\r\n" +
        "Use `includeRelatedTypes: true` (single key only) to automatically discover and return all related content types\r\n" +
        "in a single call. For experience types, this returns all section and composition-enabled component types.\r\n" +
        "For other types, it returns content types referenced by block properties.\r\n" +
        "When used, the response wraps the primary type, related types, enabled locales, and display templates:\r\n" +
        "{ \"contentType\": {...}, \"relatedTypes\": [...], \"enabledLocales\": [\"en\", \"sv\", ...], " +
        "\"displayTemplates\": {\"HeroBlock\": [{\"key\": \"HeroWide\", \"displayName\": \"Hero Wide\", \"contentType\": \"HeroBlock\", \"isDefault\": true, \"settings\": {\"margin\": 4}}]} }.\r\n" +
        "Display templates are keyed by content type key. Each template includes: key, displayName, isDefault, a contentType or baseType field indicating how it was matched, and optional settings (setting name to number of choices).\r\n" +
        "IMPORTANT: When creating or updating content, you MUST use a locale code from the enabledLocales list.\r\n" +
        "Do NOT invent or guess locale codes — use only exact values from this list.";

    private readonly ITalroRiaTokenHelper _talroRiaTokenHelper;
    private readonly IUserImpersonationService _userImpersonationService;
    private readonly IContentTypesService _contentTypesService;

    public GetContentTypeDetailsTool(
        ITalroRiaTokenHelper talroRiaTokenHelper,
        IUserImpersonationService userImpersonationService,
        IContentTypesService contentTypesService)
    {
        _talroRiaTokenHelper = talroRiaTokenHelper;
        _userImpersonationService = userImpersonationService;
        _contentTypesService = contentTypesService;
    }

    /// <summary>
    /// Opal entry point: gets details for a content type.
    /// </summary>
    [OpalTool(Name = "paas_cms_get_content_type_details")]
    [OpalAuthorization("TalroRia")]
    [Description(ToolDescription)]
    public async Task<object> ExecuteAsync(GetContentTypeDetailsParameters parameters, OpalToolContext context)
    {
        var (claimsPrincipal, authError) = await _talroRiaTokenHelper.Authorize(context.AuthorizationData);
        if (authError is not null)
        {
            return OpalProblem.AuthorizationFailed(authError);
        }

        try
        {
            // Passes both key inputs through unchanged, because trimming, splitting and validation
            // all happen in the core so that both entry points behave alike.
            return await ExecuteCore(
                _userImpersonationService,
                _contentTypesService,
                claimsPrincipal!,
                parameters.ContentTypeKey,
                parameters.ContentTypeKeys,
                parameters.IncludeRelatedTypes,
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
    /// Remote MCP entry point: gets details for a content type.
    /// </summary>
    [McpServerTool(Name = "paas_cms_get_content_type_details")]
    [Description(ToolDescription)]
    public static async Task<string> Execute(
        ClaimsPrincipal user,
        IUserImpersonationService userImpersonationService,
        IContentTypesService contentTypesService,
        [Description("The key for an existing content type in CMS. Use this for a single content type lookup.")]
        string? contentTypeKey = null,
        [Description("Comma-separated list of content type keys to fetch details for in a single batch request (max 20).")]
        string? contentTypeKeys = null,
        [Description("When true, returns full details for all related content types, enabled locales, and display templates. Requires a single contentTypeKey; cannot be used with contentTypeKeys.")]
        bool? includeRelatedTypes = null,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var result = await ExecuteCore(
                userImpersonationService,
                contentTypesService,
                user,
                contentTypeKey,
                contentTypeKeys,
                includeRelatedTypes,
                cancellationToken);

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
        IContentTypesService contentTypesService,
        ClaimsPrincipal user,
        string? contentTypeKey,
        string? contentTypeKeys,
        bool? includeRelatedTypes,
        CancellationToken cancellationToken)
    {
        // The caller is impersonated before the admin check, so a non-admin is still impersonated
        // before being rejected.
        userImpersonationService.Impersonate(user);
        if (!userImpersonationService.IsAdmin(user))
        {
            throw new UnauthorizedAccessException("This operation requires the CmsAdmin role.");
        }

        // Build a unified, deduplicated list of keys to fetch.
        var resolvedKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // The set only detects duplicates, without regard to case. This list keeps keys in
        // first-seen order and in their original spelling for the service calls.
        var allKeys = new List<string>();

        if (!string.IsNullOrWhiteSpace(contentTypeKey))
        {
            // Only the single key is trimmed here, since a whitespace-only value was already
            // skipped by the check above.
            var trimmed = contentTypeKey.Trim();
            resolvedKeys.Add(trimmed);
            allKeys.Add(trimmed);
        }

        if (!string.IsNullOrWhiteSpace(contentTypeKeys))
        {
            // TrimEntries applies before RemoveEmptyEntries discards blanks, so " Hero , ,Teaser"
            // yields ["Hero", "Teaser"].
            var parsed = contentTypeKeys.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            foreach (var k in parsed)
            {
                // Worked example: contentTypeKey "Hero" with contentTypeKeys "hero,Teaser,Teaser"
                // gives allKeys ["Hero", "Teaser"]. "hero" matches regardless of case, and the
                // second "Teaser" is already in the set.
                if (resolvedKeys.Add(k))
                {
                    allKeys.Add(k);
                }
            }
        }

        // The list stays empty when both inputs are null, empty or whitespace, or when a list such
        // as ",," has no usable entries and no single key was given.
        if (allKeys.Count == 0)
        {
            throw new ToolExecutionException(
                "Missing content type key",
                "At least one of 'ContentTypeKey' or 'ContentTypeKeys' must be provided.");
        }

        // The limit is checked after deduplication, so 25 raw entries that contain 6 duplicates
        // pass as 19 keys.
        if (allKeys.Count > 20)
        {
            throw new ToolExecutionException(
                "Too many content type keys",
                $"Maximum batch size is 20, but {allKeys.Count} keys were provided.");
        }

        // This flag looks at the raw string rather than the parsed result, so ",," counts as
        // provided even though it added no keys. The flag steers the later checks and the choice
        // of response shape.
        var contentTypeKeysProvided = !string.IsNullOrWhiteSpace(contentTypeKeys);

        // Any non-blank ContentTypeKeys blocks the related-type lookup, even a single key such as
        // "Hero" that is given only through the list.
        if (includeRelatedTypes == true && (allKeys.Count > 1 || contentTypeKeysProvided))
        {
            throw new ToolExecutionException(
                "Invalid parameter combination",
                "'IncludeRelatedTypes' can only be used with a single 'ContentTypeKey', not with 'ContentTypeKeys'.");
        }

        // Null and false both fall through to the plain lookups; only an explicit true takes this
        // branch.
        if (includeRelatedTypes == true)
        {
            // allKeys[0] is the sole key here, because the check above rejects more than one.
            var related = await contentTypesService.GetContentTypeWithRelatedTypesAsync(allKeys[0], cancellationToken);
            if (!related.Success)
            {
                throw new ToolExecutionException(related.ErrorTitle!, related.ErrorDetail!);
            }

            // The wrapper exposes the four parts of the service result under the camelCase names
            // used in the tool description.
            return new
            {
                contentType = related.ContentType,
                relatedTypes = related.RelatedTypes,
                enabledLocales = related.EnabledLocales,
                displayTemplates = related.DisplayTemplates
            };
        }

        // A single key without related types returns the content type itself.
        if (allKeys.Count == 1 && !contentTypeKeysProvided)
        {
            // This path returns the content type unwrapped. The same key passed through
            // ContentTypeKeys goes to the batch call instead and comes back inside contentTypes.
            var single = await contentTypesService.GetContentTypeDetailsAsync(allKeys[0], cancellationToken);
            if (!single.Success)
            {
                throw new ToolExecutionException(single.ErrorTitle!, single.ErrorDetail!);
            }

            // The null-forgiving operator relies on ContentType being set whenever Success is
            // true.
            return single.ContentType!;
        }

        // This is reached whenever ContentTypeKeys is non-blank or more than one key remains.
        var result = await contentTypesService.GetContentTypeDetailsBatchAsync(allKeys, cancellationToken);

        if (!result.Success)
        {
            // A result with Success false throws, while keys the service lists in NotFound still
            // produce a normal response below.
            throw new ToolExecutionException(result.ErrorTitle!, result.ErrorDetail!);
        }

        // The property pattern also handles a null NotFound, so notFound appears only when at
        // least one key was not found; otherwise the response holds just contentTypes.
        if (result.NotFound is { Count: > 0 })
        {
            return new
            {
                contentTypes = result.ContentTypes,
                notFound = result.NotFound
            };
        }

        return new { contentTypes = result.ContentTypes };
    }
}

/// <summary>
/// Opal binds its request to this model. All three members are optional here, because the rule that
/// at least one key must be given is enforced by the core rather than by attributes.
/// </summary>
internal class GetContentTypeDetailsParameters
{
    [Description("The key for an existing content type in CMS. Use this for a single content type lookup.")]
    public string? ContentTypeKey { get; set; }

    [Description("Comma-separated list of content type keys to fetch details for in a single batch request (max 20). Example: 'HeroComponent,TeaserComponent'. Use this instead of making multiple individual calls.")]
    public string? ContentTypeKeys { get; set; }

    [Description("When true, automatically discovers and returns full details for all related content types, enabled locales, and display templates. For experience types: returns all section and composition-enabled component types. For other types: returns content types referenced by block properties. Requires a single ContentTypeKey; cannot be used with ContentTypeKeys.")]
    public bool? IncludeRelatedTypes { get; set; }
}
