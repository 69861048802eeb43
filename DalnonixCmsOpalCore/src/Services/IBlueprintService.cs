using System.Text.Json;

namespace Dalnonix.Cms.Opal.Core.Services;

/// <summary>
/// Access to the blueprint store: saved, reusable content used to seed new content.
/// </summary>
public interface IBlueprintService
{
    /// <summary>
    /// Lists blueprint summaries, optionally filtered by name, kind or content type.
    /// </summary>
    Task<BlueprintListResult> ListBlueprintsAsync(
        string? nameFilter,
        string? kind,
        string? contentType,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Gets the full blueprint for <paramref name="id"/>.
    /// </summary>
    Task<BlueprintGetResult> GetBlueprintAsync(Guid id, CancellationToken cancellationToken = default);

    /// <summary>
    /// Gets several blueprints in one call, in the same order as <paramref name="ids"/>.
    /// </summary>
    Task<BlueprintBatchResult> GetBlueprintsBatchAsync(
        IReadOnlyList<Guid> ids, CancellationToken cancellationToken = default);

    /// <summary>
    /// Converts a blueprint into seed content for <paramref name="expectedContentType"/>.
    /// </summary>
    Task<BlueprintSeedResult> GetBlueprintSeedAsync(
        Guid id,
        string expectedContentType,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Saves a blueprint from the existing content item identified by <paramref name="contentGuid"/>.
    /// </summary>
    Task<BlueprintSaveResult> SaveBlueprintAsync(
        Guid contentGuid,
        string displayName,
        string? sectionName,
        string? locale,
        CancellationToken cancellationToken = default);
}
