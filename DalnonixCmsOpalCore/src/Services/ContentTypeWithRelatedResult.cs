/*
 * Carries the outcome of reading one content type. On success it holds the full definition, its
 * related types, the enabled locales and, optionally, display templates keyed by type name. On
 * failure it holds only an error title and an optional detail. Instances are meant to be built
 * through the two factory methods, each of which sets Success and fills only the fields for its
 * case, so callers should check Success before reading the payload.
 */
using System.Collections.Generic;

namespace Dalnonix.Cms.Opal.Core.Services;

/// <summary>
/// Response of a content type read: the main type definition with its related
/// types, plus the enabled-locale list and optional display templates.
/// </summary>
public record ContentTypeWithRelatedResult
{
    /// <summary>Whether the call succeeded.</summary>
    public required bool Success { get; init; }

    /// <summary>Full definition of the requested content type, or null on failure.</summary>
    public ContentTypeDetails? ContentType { get; init; }

    /// <summary>
    /// Content types related to the main type, each expanded to its full
    /// definition.
    /// </summary>
    public List<ContentTypeDetails>? RelatedTypes { get; init; }

    /// <summary>
    /// Language codes enabled on the instance (e.g. <c>["en", "sv-SE"]</c>).
    /// </summary>
    public List<string>? EnabledLocales { get; init; }

    /// <summary>
    /// Display templates keyed by content type name; null when not supplied.
    /// </summary>
    public Dictionary<string, List<DisplayTemplateSummary>>? DisplayTemplates { get; init; }

    /// <summary>Error category set when <see cref="Success"/> is false.</summary>
    public string? ErrorTitle { get; init; }

    /// <summary>Optional error detail set when <see cref="Success"/> is false.</summary>
    public string? ErrorDetail { get; init; }

    /// <summary>
    /// Sets Success to true and stores the given lists and dictionary as passed. DisplayTemplates
    /// stays null when the caller omits it.
    /// </summary>
    public static ContentTypeWithRelatedResult Succeeded(
        ContentTypeDetails contentType,
        List<ContentTypeDetails> relatedTypes,
        List<string> enabledLocales,
        Dictionary<string, List<DisplayTemplateSummary>>? displayTemplates = null) =>
        new()
        {
            Success = true,
            ContentType = contentType,
            RelatedTypes = relatedTypes,
            EnabledLocales = enabledLocales,
            DisplayTemplates = displayTemplates,
        };

    /// <summary>
    /// Leaves every payload property null, so only ErrorTitle and possibly ErrorDetail carry
    /// information.
    /// </summary>
    public static ContentTypeWithRelatedResult Failed(string title, string? detail = null) =>
        new() { Success = false, ErrorTitle = title, ErrorDetail = detail };
}
