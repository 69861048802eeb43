/*
 * Returns the stored definition of one or more blueprints, looked up by GUID, to an administrator
 * through an Opal entry point and an MCP entry point that both delegate to ExecuteCore.
 * ExecuteCore impersonates the user, enforces the admin role, collects identifiers from either Key
 * or Keys, parses and deduplicates them and caps their count. A lone Key uses the single lookup
 * and comes back as a bare object, while any Keys input uses the batch lookup and is wrapped in a
 * blueprints list with an optional notFound list. Both shapes build each blueprint with MapDetail,
 * and failures travel as exceptions that each entry point maps to its own error form.
 */
using System.ComponentModel;
using System.Security.Claims;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using ModelContextProtocol;
using ModelContextProtocol.Protocol;
using ModelContextProtocol.Server;
using Dalnonix.Cms.Opal.Core;
using Dalnonix.Cms.Opal.Core.Services;
using Dalnonix.Opal.Tools;

namespace Dalnonix.Cms.Opal.Tools.Content.Blueprints;

/// <summary>
/// Tool for retrieving a blueprint's full definition, including default property values and (for
/// experience and section blueprints) the composition structure.
/// </summary>
/// <remarks>
/// Supports fetching a single blueprint (Key) or a batch of blueprints (Keys) in one request.
/// The caller must hold the CmsAdmin role.
/// </remarks>
[McpServerToolType]
internal class GetBlueprintTool(ITalroRiaTokenHelper talroRiaTokenHelper, IUserImpersonationService userImpersonationService, IBlueprintService blueprintService)
{
    /// <summary>
    /// Maximum number of blueprint identifiers that may be requested in a single batch call.
    /// </summary>
    private const int MaxBatchSize = 20;

    /// <summary>
    /// The tool description sent to the MCP client (Opal AI), explaining when and how to use this tool.
    /// </summary>
    private const string ToolDescription =
        """
        Gets the full definition of one or more blueprints, including default property values and (for
        experiences/sections) the composition structure of sections/rows/columns/components.

        # Requirements:
        - Provide exactly one of Key (a single blueprint identifier) or Keys (comma-separated identifiers for batch, max 20). Supplying both is an error.
        - A blueprint identifier is a GUID (from paas_cms_list_blueprints). On PaaS, blueprints are identified
          by GUID (the SaaS equivalent uses a string key); pass the GUID string.

        The returned composition mirrors the shape paas_cms_update_content_item accepts, so the structure can be
        reused. Property values are the blueprint's defaults; when creating content from a blueprint, any values
        you supply take precedence over these defaults.

        Example response (single Key) — returns the blueprint object directly:
        {
          "key": "3fa85f64-5717-4562-b3fc-2c963f66afa6",
          "displayName": "Landing Page",
          "contentType": "LandingExperience",
          "kind": "experience",
          "properties": { "Title": "Welcome" },
          "composition": { "nodes": [ ... ] }
        }

        When Keys is used, the response is wrapped: { "blueprints": [ ... ] }.
        When some identifiers are not found: { "blueprints": [ ... ], "notFound": ["<guid>"] }.
        """;

    [Dalnonix.Opal.Tools.OpalToolAttribute(Name = "paas_cms_get_blueprint")]
    [Description(ToolDescription)]
    [OpalAuthorization]
    public async Task<object> ExecuteAsync(
        GetBlueprintParameters parameters,
        OpalToolContext context
    )
    {
        // A non-null failure reason ends the call before ExecuteCore; the user is used only
        // otherwise, which the null-forgiving operator relies on.
        var (user, authorizationFailureReason) = await talroRiaTokenHelper.Authorize(context.AuthorizationData);
        if (authorizationFailureReason != null)
        {
            return OpalProblem.AuthorizationFailed(authorizationFailureReason);
        }

        try
        {
            // UnauthorizedAccessException from the role check and ToolExecutionException from
            // input validation or service failure become Opal problem results; other exceptions
            // propagate.
            return await ExecuteCore(userImpersonationService, blueprintService, user!, parameters.Key, parameters.Keys, context.CancellationToken);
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
    /// The user is supplied as a parameter with no token authorization in this method, and the
    /// result object is serialized to a JSON string.
    /// </summary>
    [McpServerTool(Name = "paas_cms_get_blueprint"), Description(ToolDescription)]
    public static async Task<string> Execute(
        ClaimsPrincipal user,
        IUserImpersonationService userImpersonationService,
        IBlueprintService blueprintService,
        [Description("The identifier (GUID) of a single blueprint to retrieve. Use this for a single lookup.")]
        string? key = null,
        [Description("Comma-separated list of blueprint identifiers (GUIDs) to fetch in a single batch request (max 20). Use this instead of making multiple individual calls.")]
        string? keys = null,
        CancellationToken cancellationToken = default
    )
    {
        try
        {
            var result = await ExecuteCore(userImpersonationService, blueprintService, user, key, keys, cancellationToken);
            return JsonSerializer.Serialize(result);
        }
        catch (UnauthorizedAccessException ex)
        {
            throw new McpException(ex.Message);
        }
        catch (ToolExecutionException ex)
        {
            // Errors reach the MCP client as "Title: Detail"; a null detail from the service
            // leaves nothing after the colon and space.
            throw new McpException($"{ex.Title}: {ex.Detail}");
        }
    }

    /// <summary>
    /// Core execution logic shared between MCP and Opal tool invocations.
    /// </summary>
    private static async Task<object> ExecuteCore(
        IUserImpersonationService userImpersonationService,
        IBlueprintService blueprintService,
        ClaimsPrincipal user,
        string? singleKey,
        string? batchKeys,
        CancellationToken cancellationToken
    )
    {
        // Impersonation and the admin check come before any input validation, so a non-admin gets
        // an access error even for malformed identifiers.
        userImpersonationService.Impersonate(user);

        bool isAdmin = userImpersonationService.IsAdmin(user);
        if (!isAdmin)
            throw new UnauthorizedAccessException("This operation requires the CmsAdmin role.");

        // Rejecting both inputs makes the branches below exclusive: rawKeys then holds either the
        // one entry from Key or the entries from Keys, and isBatchShape alone tells the two apart.
        if (!string.IsNullOrWhiteSpace(singleKey) && !string.IsNullOrWhiteSpace(batchKeys))
        {
            throw new ToolExecutionException("Provide either Key or Keys, not both", "Use 'Key' for a single blueprint (returns the object directly) or 'Keys' for a batch (returns a wrapped list). Supplying both changes the response shape ambiguously.");
        }

        // Gather raw identifier strings from whichever input is supplied.
        List<string> rawKeys = [];
        bool isBatchShape = false; // true if 'Keys' was provided (explicit batch), even with a single value

        if (!string.IsNullOrWhiteSpace(singleKey))
        {
            rawKeys.Add(singleKey.Trim());
        }

        if (!string.IsNullOrWhiteSpace(batchKeys))
        {
            isBatchShape = true;
            // Splitting with RemoveEmptyEntries and TrimEntries drops blank segments, so " G1 ,
            // ,G2," yields G1 and G2; an input of only commas and spaces yields nothing and falls
            // through to the missing-identifier error.
            foreach (string k in batchKeys.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                rawKeys.Add(k);
            }
        }

        // This also catches a Key that is only whitespace when Keys is absent, since neither
        // branch above adds anything.
        if (rawKeys.Count == 0)
        {
            throw new ToolExecutionException("Missing blueprint identifier", "At least one of 'Key' or 'Keys' must be provided.");
        }

        // Parse the identifiers as GUIDs, dropping duplicates while keeping the original order.
        HashSet<Guid> seen = [];
        List<Guid> orderedUnique = new(rawKeys.Count);

        foreach (string raw in rawKeys)
        {
            // One unparseable identifier fails the whole request, and nothing is fetched for the
            // valid ones.
            if (!Guid.TryParse(raw, out Guid id))
            {
                throw new ToolExecutionException("Invalid blueprint identifier", $"'{raw}' is not a valid blueprint identifier (expected a GUID).");
            }

            // HashSet.Add returns false for a repeat, so Keys of G1,G2,G1 yields [G1, G2];
            // Guid.TryParse accepts forms with or without hyphens and braces, and differently
            // written copies of one GUID collapse to a single entry.
            if (seen.Add(id))
            {
                orderedUnique.Add(id);
            }
        }

        // The cap applies after deduplication, so 25 identifiers containing 5 repeats pass as 20
        // unique ones; the literal "max 20" in the description strings does not follow
        // MaxBatchSize if the constant changes.
        if (orderedUnique.Count > MaxBatchSize)
        {
            throw new ToolExecutionException("Too many blueprint identifiers", $"Maximum batch size is {MaxBatchSize}, but {orderedUnique.Count} identifiers were provided.");
        }

        // Single-identifier shape: returned directly as { key, displayName, contentType, kind, properties, composition }.
        if (orderedUnique.Count == 1 && !isBatchShape)
        {
            // Reached only from Key, because Keys always sets isBatchShape; Keys with a single
            // GUID therefore still takes the batch path and gets the wrapped shape.
            BlueprintGetResult single = await blueprintService.GetBlueprintAsync(orderedUnique[0], cancellationToken);

            if (!single.Success)
            {
                // A missing title falls back to "Unknown error", while the detail is passed
                // through as is and may be null.
                throw new ToolExecutionException(single.ErrorTitle ?? "Unknown error", single.ErrorDetail);
            }

            return MapDetail(single.Blueprint!);
        }

        BlueprintBatchResult batch = await blueprintService.GetBlueprintsBatchAsync(orderedUnique, cancellationToken);

        if (!batch.Success)
        {
            throw new ToolExecutionException(batch.ErrorTitle ?? "Unknown error", batch.ErrorDetail);
        }

        List<object> blueprints = batch.Blueprints.Select(MapDetail).ToList();

        // The property pattern is false for both a null and an empty NotFound, so notFound appears
        // in the output only when at least one identifier was reported missing.
        if (batch.NotFound is { Count: > 0 })
        {
            return new
            {
                blueprints,
                notFound = batch.NotFound
            };
        }

        return new
        {
            blueprints
        };
    }

    /// <summary>
    /// Maps a core blueprint detail record to an anonymous object suitable for serialization.
    /// </summary>
    private static object MapDetail(BlueprintDetail b)
    {
        // Properties and Composition are passed through without transformation, and the lowercase
        // member names become the JSON field names of the response.
        return new
        {
            key = b.Key,
            displayName = b.DisplayName,
            contentType = b.ContentType,
            kind = b.Kind,
            properties = b.Properties,
            composition = b.Composition
        };
    }
}

/// <summary>
/// Parameters for the GetBlueprint tool.
/// </summary>
internal class GetBlueprintParameters
{
    [System.ComponentModel.DataAnnotations.MaxLength(68)]
    [Description("The identifier (GUID) of a single blueprint to retrieve. Use this for a single lookup.")]
    public string? Key { get; set; }

    [Description("Comma-separated list of blueprint identifiers (GUIDs) to fetch in a single batch request (max 20). Use this instead of making multiple individual calls.")]
    public string? Keys { get; set; }
}
