/*
 * Declares content-type operations addressed by string key: single and batch detail lookups,
 * lookup together with related types, listing by base type, and create, update and delete. Each
 * operation returns its own result type. Create requires a display name and base type. Update
 * leaves display name, description and properties nullable and takes no base type. Properties
 * travel as a single optional string.
 */
namespace Dalnonix.Cms.Opal.Core.Services;

/// <summary>
/// Content-type management: reading, creating, updating and deleting content types.
/// </summary>
public interface IContentTypesService
{
    /// <summary>
    /// Looks up one content type by key; the batch and related-type variants below return details
    /// for several keys or together with related types.
    /// </summary>
    Task<ContentTypeDetailsResult> GetContentTypeDetailsAsync(
        string contentTypeKey,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// The base type is required and compositionBehavior optional, and both are passed as plain
    /// strings.
    /// </summary>
    Task<ContentTypeListResult> ListContentTypesAsync
        (
            string baseType,
            string? compositionBehavior = null,
            CancellationToken cancellationToken = default
        );

    /// <summary>
    /// Deletes a content type identified by its key.
    /// </summary>
    Task<ContentTypeDeleteResult> DeleteContentTypeAsync(
        string contentTypeKey,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Creates a new content type.
    /// </summary>
    Task<ContentTypeCreateResult> CreateContentTypeAsync(
            string key,
            string displayName,
            string? description,
            string baseType,
            string? properties,
            CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns details for several content types in one call, in the same order as
    /// <paramref name="contentTypeKeys"/>.
    /// </summary>
    Task<ContentTypeBatchResult> GetContentTypeDetailsBatchAsync(
        IReadOnlyList<string> contentTypeKeys,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns a content type's details together with the content types related to it.
    /// </summary>
    Task<ContentTypeWithRelatedResult> GetContentTypeWithRelatedTypesAsync(
        string contentTypeKey,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Updates an existing content type.
    /// </summary>
    Task<ContentTypeUpdateResult> UpdateContentTypeAsync(
            string key,
            string? displayName,
            string? description,
            string? properties,
            CancellationToken cancellationToken = default);
}
