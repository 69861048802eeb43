/*
 * Looks up one or many display templates by key through two entry points that share ExecuteCore.
 * ExecuteCore merges the single Key and the comma-separated Keys into one ordered list, removing
 * duplicates without regard to case. It rejects an empty list and any list over twenty keys. A
 * lone Key with no Keys goes to the single lookup and returns the bare template. Any use of Keys
 * goes to the batch lookup, which returns a wrapped list plus any keys not found. MapTemplate
 * gives both paths the same template shape.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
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
internal class GetDisplayTemplateTool
{
    /// <summary>
    /// Maximum number of display template keys that may be requested in a single batch call.
    /// </summary>
    private const int MaxBatchSize = 20;

    /// <summary>
    /// The Description of both entry points.
    /// </summary>
    private const string ToolDescription = "Gets full details of one or more display templates by key, including all settings and choices.\r\nDisplay templates define how content is visually presented in the CMS.\r\n\r\n# Requirements:\r\n- Provide either Key (single) or Keys (comma-separated list for batch lookup, max 20).\r\n\r\nExample response (single key) — returns the template object directly:\r\n{\r\n  \"key\": \"HeroBlockWide\",\r\n  \"name\": \"Wide Hero\",\r\n  \"nodeType\": null,\r\n  \"baseType\": \"Block\",\r\n  \"contentType\": \"HeroComponent\",\r\n  \"isDefault\": false,\r\n  \"settings\": [\r\n    { \"key\": \"TextAlignment\", \"name\": \"Text Alignment\", \"choices\": [{ \"key\": \"left\", \"name\": \"Left\" }] }\r\n  ]\r\n}\r\n\r\nWhen Keys is used, the response is wrapped: { \"displayTemplates\": [ ... ] }.\r\nWhen some keys are not found: { \"displayTemplates\": [ ... ], \"notFound\": [\"KeyX\"] }.";

    /// <summary>
    /// Only ExecuteAsync uses this, to resolve the caller. Execute receives its principal from the
    /// MCP host.
    /// </summary>
    private readonly ITalroRiaTokenHelper _talroRiaTokenHelper;

    private readonly IUserImpersonationService _userImpersonationService;

    private readonly IDisplayTemplateService _displayTemplateService;

    public GetDisplayTemplateTool(ITalroRiaTokenHelper talroRiaTokenHelper, IUserImpersonationService userImpersonationService, IDisplayTemplateService displayTemplateService)
    {
        _talroRiaTokenHelper = talroRiaTokenHelper;
        _userImpersonationService = userImpersonationService;
        _displayTemplateService = displayTemplateService;
    }

    /// <summary>
    /// An authorization failure returns a problem before any lookup is made. The two known
    /// exception types map to problem objects, and all others propagate.
    /// </summary>
    [OpalTool(Name = "paas_cms_get_display_template")]
    [Description(ToolDescription)]
    [OpalAuthorization("TalroRia", "default", true)]
    public async Task<object> ExecuteAsync(GetDisplayTemplateParameters parameters, OpalToolContext context)
    {
        var (user, authorizationError) = await _talroRiaTokenHelper.Authorize(context.AuthorizationData);
        if (authorizationError is not null)
        {
            return OpalProblem.AuthorizationFailed(authorizationError);
        }

        try
        {
            // Key and Keys are passed raw; trimming, splitting and de-duplication all happen in
            // ExecuteCore.
            return await ExecuteCore(user!, _userImpersonationService, _displayTemplateService, parameters.Key, parameters.Keys, context.CancellationToken);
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
    /// Service failures surface as McpException with "Title: Detail". A successful result, single
    /// or wrapped, is serialized with default options.
    /// </summary>
    [McpServerTool(Name = "paas_cms_get_display_template")]
    [Description(ToolDescription)]
    public static async Task<string> Execute(ClaimsPrincipal user, IUserImpersonationService userImpersonationService, IDisplayTemplateService displayTemplateService, [Description("The unique key of a single display template to retrieve.")] string? key = null, [Description("Comma-separated list of display template keys to fetch in a single batch request (max 20).")] string? keys = null, CancellationToken cancellationToken = default(CancellationToken))
    {
        try
        {
            return JsonSerializer.Serialize(await ExecuteCore(user, userImpersonationService, displayTemplateService, key, keys, cancellationToken));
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
    /// The admin check comes before any key handling. A non-admin caller therefore gets access
    /// denied even when the keys are missing or too many.
    /// </summary>
    private static async Task<object> ExecuteCore(ClaimsPrincipal user, IUserImpersonationService userImpersonationService, IDisplayTemplateService displayTemplateService, string? key, string? keys, CancellationToken cancellationToken)
    {
        userImpersonationService.Impersonate(user);
        if (!userImpersonationService.IsAdmin(user))
        {
            throw new UnauthorizedAccessException("This operation requires the CmsAdmin role.");
        }

        // The set removes duplicates without regard to case, while the list keeps the order and
        // casing of each key as first seen. The list is what gets sent to the service.
        HashSet<string> seenKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        List<string> list = new List<string>();
        // This flag records whether Keys contributed any entry, and it alone decides between the
        // single and batch paths.
        bool keysGiven = false;
        // Key is trimmed and ignored when blank, so "  " behaves as if no key was given.
        if (!string.IsNullOrWhiteSpace(key))
        {
            string trimmedKey = key.Trim();
            seenKeys.Add(trimmedKey);
            list.Add(trimmedKey);
        }

        if (!string.IsNullOrWhiteSpace(keys))
        {
            // Entries are trimmed before empty ones are removed. For example, " A, ,b ,a" yields
            // "A", "b", "a". The final "a" is then dropped by the set because "A" was already
            // seen.
            foreach (string entry in keys.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                // The flag is set for every entry, duplicates included. For example, Key "A" with
                // Keys "a" leaves a list of only "A", but the flag is true, so the batch path and
                // the wrapped response are used.
                keysGiven = true;
                if (seenKeys.Add(entry))
                {
                    list.Add(entry);
                }
            }
        }

        // This also covers input that reduces to nothing, such as Keys ", ,".
        if (list.Count == 0)
        {
            throw new ToolExecutionException("Missing display template key", "At least one of 'Key' or 'Keys' must be provided.");
        }

        // The limit counts unique keys after merging, and Key counts toward it. For example, Key
        // plus 24 Keys entries, of which 5 repeat earlier keys, leaves 20 keys and passes.
        if (list.Count > MaxBatchSize)
        {
            throw new ToolExecutionException("Too many display template keys", $"Maximum batch size is {MaxBatchSize}, but {list.Count} keys were provided.");
        }

        // Only this path returns the template object unwrapped. The null-forgiving operator relies
        // on a successful result always carrying a Template.
        if (list.Count == 1 && !keysGiven)
        {
            var displayTemplateGetResult = await displayTemplateService.GetDisplayTemplateAsync(list[0], cancellationToken);
            if (!displayTemplateGetResult.Success)
            {
                throw new ToolExecutionException(displayTemplateGetResult.ErrorTitle, displayTemplateGetResult.ErrorDetail);
            }

            return MapTemplate(displayTemplateGetResult.Template!);
        }

        // The batch service gets the merged, de-duplicated list, so a key repeated in different
        // casing is requested once.
        var displayTemplateBatchResult = await displayTemplateService.GetDisplayTemplatesBatchAsync(list, cancellationToken);
        if (!displayTemplateBatchResult.Success)
        {
            throw new ToolExecutionException(displayTemplateBatchResult.ErrorTitle, displayTemplateBatchResult.ErrorDetail);
        }

        // Batch items go through the same MapTemplate as the single result, so each template has
        // the same shape in both responses.
        var displayTemplates = displayTemplateBatchResult.Templates.Select(MapTemplate).ToList();
        // The property pattern also handles a null NotFound. The notFound property appears only
        // when at least one key was missing, and is otherwise left out rather than sent as an
        // empty array.
        if (displayTemplateBatchResult.NotFound is { Count: > 0 })
        {
            return new
            {
                displayTemplates = displayTemplates,
                notFound = displayTemplateBatchResult.NotFound
            };
        }

        return new
        {
            displayTemplates = displayTemplates
        };
    }

    /// <summary>
    /// Builds the full detail shape, including nested settings and choices. Each level is
    /// materialized with ToList, so the serializer writes plain arrays and the enumeration runs
    /// once, at mapping time.
    /// </summary>
    private static object MapTemplate(DisplayTemplateDetail t)
    {
        return new
        {
            key = t.Key,
            name = t.Name,
            nodeType = t.NodeType,
            baseType = t.BaseType,
            contentType = t.ContentType,
            isDefault = t.IsDefault,
            settings = t.Settings.Select((DisplaySettingInfo s) => new
            {
                key = s.Key,
                name = s.Name,
                choices = s.Choices.Select((DisplayChoiceInfo c) => new
                {
                    key = c.Key,
                    name = c.Name
                }).ToList()
            })
            .ToList()
        };
    }
}
