/*
 * Declares the content operations that work on items addressed by GUID: create, read, create a
 * variation, update, preview, publish and delete. Every method is asynchronous, takes a
 * cancellation token that defaults to none, and returns its own result type. Update, preview and
 * publish require an explicit version number, while get takes an optional one. Four of the seven
 * operations accept a locale.
 */
using System.Text.Json;

namespace Dalnonix.Cms.Opal.Core.Services;

/// <summary>
/// UpdateContentItemAsync defaults composition to null and allowNodeRemoval to false, so a call
/// that changes only properties needs just the GUID, version and dictionary.
/// PublishContentItemAsync takes a nullable delayPublishUntil alongside the version.
/// </summary>
public interface IContentService
{
    /// <summary>
    /// Creates a new blank content item of the specified content type under the given parent.
    /// </summary>
    Task<ContentCreateResult> CreateContentItemAsync(
        string contentTypeName,
        string displayName,
        Guid? parentGuid,
        string? routeSegment,
        string? locale,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Retrieves a content item by its GUID, optionally at a specific version and language.
    /// </summary>
    Task<ContentGetResult> GetContentItemAsync(
        Guid contentGuid,
        int? contentVersion,
        string? locale = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Creates a new variation of the content item identified by <paramref name="contentGuid"/>.
    /// </summary>
    Task<ContentVariationResult> CreateContentVariationAsync(
        Guid contentGuid,
        string variation,
        string displayName,
        string? locale = null,
        string? copyFromVariation = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Updates an existing content item's properties and/or composition tree.
    /// </summary>
    Task<ContentUpdateResult> UpdateContentItemAsync(
        Guid contentGuid,
        int contentVersion,
        Dictionary<string, object?> properties,
        JsonElement? composition = null,
        bool allowNodeRemoval = false,
        string? locale = null,
        IReadOnlySet<string>? seededPropertyNames = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns a preview URL for the content item at <paramref name="contentVersion"/>.
    /// </summary>
    Task<ContentPreviewResult> GetContentPreviewUrlAsync(
        Guid contentGuid,
        int contentVersion,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Promotes a stored content item version to the published version.
    /// </summary>
    Task<ContentPublishResult> PublishContentItemAsync(
        Guid contentGuid,
        int contentVersion,
        DateTimeOffset? delayPublishUntil,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Deletes a content item identified by its GUID.
    /// </summary>
    Task<ContentDeleteResult> DeleteContentItemAsync(
        Guid contentGuid,
        CancellationToken cancellationToken = default);
}
