using System.Text.Json;

namespace Dalnonix.Cms.Opal.Core.Services;

/// <summary>
/// Access to display templates.
/// </summary>
public interface IDisplayTemplateService
{
    /// <summary>
    /// Lists all display templates.
    /// </summary>
    Task<DisplayTemplateListResult> ListDisplayTemplatesAsync(
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Gets a single display template by key.
    /// </summary>
    Task<DisplayTemplateGetResult> GetDisplayTemplateAsync(
        string key,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Gets several display templates by key, in the same order as <paramref name="keys"/>.
    /// </summary>
    Task<DisplayTemplateBatchResult> GetDisplayTemplatesBatchAsync(
        IReadOnlyList<string> keys,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Creates a new display template.
    /// </summary>
    Task<DisplayTemplateSaveResult> CreateDisplayTemplateAsync(
        string displayName,
        string key,
        string nodeType,
        string baseType,
        string contentType,
        bool? isDefault,
        JsonElement? settings,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Updates an existing display template.
    /// </summary>
    Task<DisplayTemplateSaveResult> UpdateDisplayTemplateAsync(
        string key,
        string? displayName,
        string? nodeType,
        string? baseType,
        string? contentType,
        bool? isDefault,
        JsonElement? settings,
        CancellationToken cancellationToken = default);
}
