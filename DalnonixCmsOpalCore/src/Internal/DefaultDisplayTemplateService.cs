/*
 * Exposes the visual builder's display templates through result objects rather than exceptions:
 * each public method catches failures, logs them and returns a Failed result with a title and a
 * message. Reads go through the display template repository and map each template to an info or
 * detail record, looking up the content type name by its ID. Create and update first turn a
 * "section" or "experience" node type into the base type, then validate the node type, then apply
 * base type, content type and settings to the template before saving it. Keys for new templates
 * are built from the display name and made unique against all existing keys.
 */
using System.ComponentModel.DataAnnotations;
using System.Text;
using System.Text.Json;
using EPiServer.DataAbstraction;
using EPiServer.ServiceLocation;
using EPiServer.VisualBuilder;
using Microsoft.Extensions.Logging;
using Dalnonix.Cms.Opal.Core.Services;
using LocalContentTypeBase = EPiServer.DataAbstraction.ContentTypeBase;

namespace Dalnonix.Cms.Opal.Core.Internal;

/// <summary>
/// EPiServer's service locator registers this class as the IDisplayTemplateService implementation,
/// so callers reach it through that interface.
/// </summary>
[ServiceConfiguration(typeof(IDisplayTemplateService))]
internal class DefaultDisplayTemplateService : IDisplayTemplateService
{
    /// <summary>
    /// The values are lower-case because TryNormalizeNodeType lowercases input before this lookup,
    /// and its error message lists these same four values.
    /// </summary>
    private static readonly string[] ValidNodeTypes = ["experience", "section", "row", "column"];

    private readonly IContentTypeRepository _contentTypeRepository;
    private readonly IDisplayTemplateRepository _displayTemplateRepository;
    private readonly ILogger<DefaultDisplayTemplateService> _logger;

    public DefaultDisplayTemplateService(
        IDisplayTemplateRepository displayTemplateRepository,
        IContentTypeRepository contentTypeRepository,
        ILogger<DefaultDisplayTemplateService> logger)
    {
        _displayTemplateRepository = displayTemplateRepository;
        _contentTypeRepository = contentTypeRepository;
        _logger = logger;
    }

    /// <summary>
    /// The work is synchronous and wrapped in Task.FromResult. The token is checked only once at
    /// entry, so a cancellation during the repository call is not observed.
    /// </summary>
    public Task<DisplayTemplateListResult> ListDisplayTemplatesAsync(
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        try
        {
            // MapToInfo loads the content type for every template that has a ContentTypeID, so
            // listing N such templates makes N extra content type loads.
            var templates = _displayTemplateRepository.List()
                .Select(MapToInfo)
                .ToList();

            return Task.FromResult(DisplayTemplateListResult.Succeeded(templates));
        }
        catch (Exception ex)
        {
            // Exception details stay in the log, and the caller gets only a generic message.
            _logger.LogError(ex, "Failed to list display templates");
            return Task.FromResult(DisplayTemplateListResult.Failed(
                "Failed to list display templates",
                "An unexpected error occurred. Check server logs for details."));
        }
    }

    public Task<DisplayTemplateGetResult> GetDisplayTemplateAsync(
        string key,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        try
        {
            // A missing key gives a not-found failure, while an exception from Load is logged and
            // reported as a generic failure.
            var template = _displayTemplateRepository.Load(key);
            if (template is null)
            {
                return Task.FromResult(DisplayTemplateGetResult.Failed(
                    "Display template not found",
                    $"No display template exists with key '{key}'."));
            }

            return Task.FromResult(DisplayTemplateGetResult.Succeeded(MapToDetail(template)));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to get display template '{Key}'", key);
            return Task.FromResult(DisplayTemplateGetResult.Failed(
                "Failed to get display template",
                "An unexpected error occurred. Check server logs for details."));
        }
    }

    /// <summary>
    /// Loads the keys one at a time and splits them into found details and missing keys, so a
    /// partial success is possible.
    /// </summary>
    public Task<DisplayTemplateBatchResult> GetDisplayTemplatesBatchAsync(
        IReadOnlyList<string> keys,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        try
        {
            var templates = new List<DisplayTemplateDetail>();
            var notFoundKeys = new List<string>();

            // Duplicate keys are loaded and returned once per occurrence. An exception on any key
            // turns the whole batch into the generic failure.
            foreach (var key in keys)
            {
                var template = _displayTemplateRepository.Load(key);
                if (template is null)
                {
                    notFoundKeys.Add(key);
                }
                else
                {
                    templates.Add(MapToDetail(template));
                }
            }

            // Fails only when nothing was found, and an empty key list also ends up here with no
            // keys in the message. Example: for keys a and b where only a exists, the result is a
            // success with [a] and a not-found list of [b].
            if (templates.Count == 0)
            {
                return Task.FromResult(DisplayTemplateBatchResult.Failed(
                    "Display templates not found",
                    $"No display templates found for keys: {string.Join(", ", notFoundKeys)}"));
            }

            // Missing keys are passed as null rather than as an empty list when every key was
            // found.
            return Task.FromResult(DisplayTemplateBatchResult.Succeeded(
                templates,
                notFoundKeys.Count > 0 ? notFoundKeys : null));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to batch-load display templates");
            return Task.FromResult(DisplayTemplateBatchResult.Failed(
                "Failed to get display templates",
                "An unexpected error occurred. Check server logs for details."));
        }
    }

    public Task<DisplayTemplateSaveResult> CreateDisplayTemplateAsync(
        string displayName,
        string? key = null,
        string? nodeType = null,
        string? baseType = null,
        string? contentType = null,
        bool? isDefault = null,
        JsonElement? settings = null,
        CancellationToken cancellationToken = default)
    {
        // After the cancellation check, "section" or "experience" given as a node type is moved
        // into the base type. Validation then runs outside the try, so an invalid node type
        // returns before any repository call.
        cancellationToken.ThrowIfCancellationRequested();

        (nodeType, baseType) = MapSectionOrExperienceNodeTypeToBaseType(nodeType, baseType);

        // Validate nodeType
        if (!TryNormalizeNodeType(ref nodeType, out var nodeTypeError))
        {
            return Task.FromResult(DisplayTemplateSaveResult.Failed(
                "Invalid node type", nodeTypeError!));
        }

        try
        {
            // Duplicates are checked only for an explicit key, because GenerateKey already avoids
            // collisions for generated keys.
            if (!string.IsNullOrEmpty(key))
            {
                try
                {
                    var existing = _displayTemplateRepository.Load(key);
                    if (existing is not null)
                    {
                        return Task.FromResult(DisplayTemplateSaveResult.Failed(
                            "Display template already exists",
                            $"A display template with key '{key}' already exists."));
                    }
                }
                catch
                {
                    // Key doesn't exist — safe to proceed
                }
            }

            // A null isDefault means false, and nodeType is already normalized or null at this
            // point.
            var template = new DisplayTemplate
            {
                Key = string.IsNullOrEmpty(key) ? GenerateKey(displayName) : key,
                Name = displayName,
                NodeType = nodeType,
                IsDefault = isDefault ?? false,
            };

            // Create applies base type, node type and content type independently, so one new
            // template can get more than one of them. A whitespace-only base type is ignored.
            if (!string.IsNullOrWhiteSpace(baseType))
            {
                if (!TryParseBaseType(baseType, out var parsedBaseType))
                {
                    // Returning here skips Save, so nothing is stored for an invalid base type.
                    // The content type check below returns early in the same way.
                    return Task.FromResult(DisplayTemplateSaveResult.Failed(
                        "Invalid base type",
                        $"'{baseType}' is not a valid base type. Valid values: Section, Experience."));
                }

                template.BaseType = parsedBaseType;
            }

            if (!string.IsNullOrEmpty(contentType))
            {
                // The content type is looked up by the given string, and its numeric ID is stored
                // on the template.
                var ct = _contentTypeRepository.Load(contentType);
                if (ct is null)
                {
                    return Task.FromResult(DisplayTemplateSaveResult.Failed(
                        "Content type not found",
                        $"No content type exists with key '{contentType}'."));
                }

                template.ContentTypeID = ct.ID;
            }

            // Settings are added only when the JSON value is an object; see ApplySettings.
            if (settings.HasValue)
            {
                ApplySettings(template, settings.Value);
            }
            
            _displayTemplateRepository.Save(template);

            _logger.LogInformation("Created display template '{Key}'", template.Key);
            return Task.FromResult(DisplayTemplateSaveResult.Succeeded(template.Key));
        }
        catch (ValidationException ex)
        {
            // A ValidationException thrown inside the try is treated as bad input and its message
            // is returned to the caller. For any other exception, the details stay in the log.
            _logger.LogWarning(ex, "Display template validation failed");
            return Task.FromResult(DisplayTemplateSaveResult.Failed(
                "Invalid display template",
                ex.Message));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to create display template");
            return Task.FromResult(DisplayTemplateSaveResult.Failed(
                "Failed to create display template",
                "An unexpected error occurred. Check server logs for details."));
        }
    }

    /// <summary>
    /// Only arguments that are not null change the template, and everything else keeps its stored
    /// value.
    /// </summary>
    public Task<DisplayTemplateSaveResult> UpdateDisplayTemplateAsync(
        string key,
        string? displayName = null,
        string? nodeType = null,
        string? baseType = null,
        string? contentType = null,
        bool? isDefault = null,
        JsonElement? settings = null,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        (nodeType, baseType) = MapSectionOrExperienceNodeTypeToBaseType(nodeType, baseType);

        // Validate nodeType
        if (!TryNormalizeNodeType(ref nodeType, out var nodeTypeError))
        {
            return Task.FromResult(DisplayTemplateSaveResult.Failed(
                "Invalid node type", nodeTypeError!));
        }

        try
        {
            var template = _displayTemplateRepository.Load(key);
            if (template is null)
            {
                return Task.FromResult(DisplayTemplateSaveResult.Failed(
                    "Display template not found",
                    $"No display template exists with key '{key}'."));
            }

            // All edits go to this writable clone, and the clone is what gets saved. An early
            // return below discards it and leaves the stored template unchanged.
            var writable = template.CreateWritableClone();

            // A null name leaves the name as it is, while an empty string is applied.
            if (displayName is not null)
            {
                writable.Name = displayName;
            }

            // Base type, node type and content type are exclusive, in that order of precedence:
            // the first one supplied is set and the other two are cleared. Example: nodeType "row"
            // together with a contentType gives NodeType "row" and ContentTypeID null, and the
            // content type is ignored.
            if (!string.IsNullOrWhiteSpace(baseType))
            {
                if (!TryParseBaseType(baseType, out var parsedBaseType))
                {
                    return Task.FromResult(DisplayTemplateSaveResult.Failed(
                        "Invalid base type",
                        $"'{baseType}' is not a valid base type. Valid values: Section, Experience."));
                }

                writable.BaseType = parsedBaseType;
                writable.NodeType = null;
                writable.ContentTypeID = null;
            }
            else if (nodeType is not null)
            {
                writable.NodeType = nodeType;
                writable.BaseType = null;
                writable.ContentTypeID = null;
            }
            else if (contentType is not null)
            {
                var ct = _contentTypeRepository.Load(contentType);
                if (ct is null)
                {
                    return Task.FromResult(DisplayTemplateSaveResult.Failed(
                        "Content type not found",
                        $"No content type exists with key '{contentType}'."));
                }

                writable.ContentTypeID = ct.ID;
                writable.NodeType = null;
                writable.BaseType = null;
            }

            if (isDefault is not null)
            {
                writable.IsDefault = isDefault.Value;
            }

            // Settings are replaced, not merged. The existing list is cleared first, so a JSON
            // value that is not an object, such as an array, leaves the template with no settings.
            if (settings.HasValue)
            {
                writable.Settings.Clear();
                ApplySettings(writable, settings.Value);
            }

            _displayTemplateRepository.Save(writable);

            _logger.LogInformation("Updated display template '{Key}'", key);
            return Task.FromResult(DisplayTemplateSaveResult.Succeeded(key));
        }
        catch (ValidationException ex)
        {
            _logger.LogWarning(ex, "Display template validation failed for '{Key}'", key);
            return Task.FromResult(DisplayTemplateSaveResult.Failed(
                "Invalid display template",
                ex.Message));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to update display template '{Key}'", key);
            return Task.FromResult(DisplayTemplateSaveResult.Failed(
                "Failed to update display template",
                "An unexpected error occurred. Check server logs for details."));
        }
    }

    /// <summary>
    /// Example: "Hero Banner" becomes "HeroBanner". If that key already exists, compared
    /// case-insensitively, the result is "HeroBanner_2", then "HeroBanner_3" and so on. Each call
    /// lists every template.
    /// </summary>
    private string GenerateKey(string displayName)
    {
        var baseKey = ToResourceName(displayName);
        var existingKeys = _displayTemplateRepository.List()
            .Select(t => t.Key)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        if (!existingKeys.Contains(baseKey)) return baseKey;

        var suffix = 2;
        while (existingKeys.Contains($"{baseKey}_{suffix}")) suffix++;
        return $"{baseKey}_{suffix}";
    }

    /// <summary>
    /// Keeps only ASCII letters and digits and skips every character before the first letter, so a
    /// key never starts with a digit. Example: "3-Col Layout!" gives "ColLayout". Stops after 240
    /// kept characters.
    /// </summary>
    private static string ToResourceName(string displayName)
    {
        var sb = new StringBuilder();
        foreach (var c in displayName)
        {
            if (sb.Length == 0 ? char.IsAsciiLetter(c) : char.IsAsciiLetterOrDigit(c))
            {
                sb.Append(c);
                if (sb.Length == 240) break;
            }
        }

        // Results shorter than two characters, such as from "A" or "123", fall back to
        // "DisplayTemplate", which GenerateKey may then add a suffix to.
        return sb.Length < 2 ? "DisplayTemplate" : sb.ToString();
    }

    /// <summary>
    /// A content type ID that no longer loads gives a null content type name rather than an error.
    /// </summary>
    private DisplayTemplateInfo MapToInfo(DisplayTemplate template) => new(
        Key: template.Key,
        Name: template.Name,
        NodeType: template.NodeType,
        BaseType: template.BaseType?.ToString(),
        ContentType: template.ContentTypeID.HasValue
            ? _contentTypeRepository.Load(template.ContentTypeID.Value)?.Name
            : null,
        IsDefault: template.IsDefault);

    /// <summary>
    /// Holds the same fields as MapToInfo, plus each setting and its choices copied into new lists.
    /// </summary>
    private DisplayTemplateDetail MapToDetail(DisplayTemplate template) => new(
        Key: template.Key,
        Name: template.Name,
        NodeType: template.NodeType,
        BaseType: template.BaseType?.ToString(),
        ContentType: template.ContentTypeID.HasValue
            ? _contentTypeRepository.Load(template.ContentTypeID.Value)?.Name
            : null,
        IsDefault: template.IsDefault,
        Settings: template.Settings.Select(s => new DisplaySettingInfo(
            Key: s.Key,
            Name: s.Name,
            Choices: s.Choices.Select(c => new DisplayChoiceInfo(c.Key, c.Name)).ToList()
        )).ToList());

    /// <summary>
    /// Expects an object whose property names become setting keys. Example:
    /// {"color":{"displayName":"Color","choices":{"red":"Red","blue":5}}} gives setting color named
    /// Color, with choices red/Red and blue/blue, because a choice value that is not a string falls
    /// back to its key.
    /// </summary>
    private static void ApplySettings(DisplayTemplate template, JsonElement settingsElement)
    {
        // Any other JSON kind is ignored without an error.
        if (settingsElement.ValueKind != JsonValueKind.Object)
        {
            return;
        }

        foreach (var property in settingsElement.EnumerateObject())
        {
            var displaySetting = new DisplaySetting
            {
                Key = property.Name,
                Name = property.Name
            };

            // A property whose value is not an object still becomes a setting, with its name as
            // the display name and no choices.
            if (property.Value.ValueKind == JsonValueKind.Object)
            {
                if (property.Value.TryGetProperty("displayName", out var displayName) &&
                    displayName.ValueKind == JsonValueKind.String)
                {
                    displaySetting.Name = displayName.GetString();
                }

                if (property.Value.TryGetProperty("choices", out var choices) &&
                    choices.ValueKind == JsonValueKind.Object)
                {
                    foreach (var choice in choices.EnumerateObject())
                    {
                        displaySetting.Choices.Add(new DisplaySettingChoice
                        {
                            Key = choice.Name,
                            Name = choice.Value.ValueKind == JsonValueKind.String
                                ? choice.Value.GetString()
                                : choice.Name
                        });
                    }
                }
            }

            template.Settings.Add(displaySetting);
        }
    }

    /// <summary>
    /// Accepts "Section" or "Experience" as <paramref name="nodeType"/> when <paramref name="baseType"/> is not set by copying the value to <paramref name="baseType"/> and setting <paramref name="nodeType"/> to <c>null</c>.
    /// </summary>
    private static (string? NodeType, string? BaseType) MapSectionOrExperienceNodeTypeToBaseType(
        string? nodeType,
        string? baseType)
    {
        if (string.IsNullOrWhiteSpace(baseType) && !string.IsNullOrWhiteSpace(nodeType))
        {
            // The value is trimmed, stripped of leading underscores and lowercased before it
            // moves, so " _Experience" becomes "experience", which TryParseBaseType accepts. When
            // baseType is not blank, both values pass through unchanged.
            var normalized = nodeType.Trim().TrimStart('_').ToLowerInvariant();
            if (normalized is "section" or "experience")
            {
                return (null, normalized);
            }
        }

        return (nodeType, baseType);
    }

    /// <summary>
    /// Blank input counts as valid and becomes null, meaning no node type. Otherwise the trimmed
    /// lower-case value must be in ValidNodeTypes, so " Row" becomes "row", and the error message
    /// quotes the input as it was given.
    /// </summary>
    private static bool TryNormalizeNodeType(ref string? nodeType, out string? error)
    {
        error = null;
        if (string.IsNullOrWhiteSpace(nodeType))
        {
            nodeType = null;
            return true;
        }

        var normalized = nodeType.Trim().ToLowerInvariant();

        if (ValidNodeTypes.Contains(normalized))
        {
            nodeType = normalized;
            return true;
        }

        error = $"'{nodeType}' is not a valid node type. Valid values: experience, section, row, column.";
        return false;
    }

    /// <summary>
    /// Matching ignores case and leading underscores, so "Section" and "__experience" both parse.
    /// The result has meaning only when the method returns true.
    /// </summary>
    private static bool TryParseBaseType(string value, out LocalContentTypeBase result)
    {
        switch (value.TrimStart('_').ToLowerInvariant())
        {
            case "section":
                result = VisualBuilderContentTypeBase.Section;
                return true;
            case "experience":
                result = VisualBuilderContentTypeBase.Experience;
                return true;
            default:
                result = default;
                return false;
        }
    }
}
