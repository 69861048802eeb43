/*
 * Implements the content operations behind the assistant's tools on top of the CMS repositories.
 * It creates empty drafts after placement checks, publishes or schedules one stored version, and
 * moves items to the wastebasket. It also reads one version, updates a draft or a new language
 * branch, creates a named variation and builds preview URLs. SetPropertyValue turns JSON into
 * property values by dispatching on the JSON kind and the property class to string, array, object,
 * content-area and list handlers; a failing handler returns false and often leaves a message in
 * _propertyError.
 * ReadProperties works the other way, turning stored values into dictionaries and lists, capped by
 * MaxBlockNestingDepth. ApplyComposition rebuilds a visual-builder layout from a JSON node tree,
 * matching keys against the stored layout held in instance fields, so concurrent calls on one
 * instance would share that state.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using EPiServer;
using EPiServer.Core;
using EPiServer.DataAbstraction;
using EPiServer.Data.Entity;
using EPiServer.Security;
using EPiServer.Web;
using EPiServer.Web.Routing;
using EPiServer.SpecializedProperties;
using EPiServer.ServiceLocation;
using EPiServer.VisualBuilder;
using EPiServer.VisualBuilder.Compositions;
using Microsoft.Extensions.Logging;
using Dalnonix.Cms.Opal.Core.Services;
using DataAccessSaveAction = EPiServer.DataAccess.SaveAction;
using CoreVersionStatus = EPiServer.Core.VersionStatus;
using ExperienceData = EPiServer.VisualBuilder.ExperienceData;
using CompositionNode = EPiServer.VisualBuilder.Compositions.CompositionNode;
using StructureNode = EPiServer.VisualBuilder.Compositions.StructureNode;
using Composition = EPiServer.VisualBuilder.Compositions.Composition;
using SpecializedLinkItem = EPiServer.SpecializedProperties.LinkItem;
using Url = EPiServer.Url;

namespace Dalnonix.Cms.Opal.Core.Internal;

/// <summary>
/// Content CRUD service — delegates to EPiServer.IContentRepository,
/// IPermanentLinkMapper and IContentAccessEvaluator, and applies experience compositions.
/// </summary>
[ServiceConfiguration(ServiceType = typeof(IContentService), Lifecycle = ServiceInstanceScope.Scoped)]
internal class DefaultContentService : IContentService
{
    /// <summary>
    /// Repository used for every load, save and wastebasket move. Loads that name a missing item
    /// throw ContentNotFoundException, which the callers below catch and report as "not found"
    /// results.
    /// </summary>
    private readonly IContentRepository _contentRepository;
    /// <summary>
    /// Looks up content types by name, by ID, by CLR type or by GUID. It returns null for unknown
    /// types, and every caller checks for that null before using the result.
    /// </summary>
    private readonly IContentTypeRepository _contentTypeRepository;
    private readonly IContentVersionRepository _contentVersionRepository;
    private readonly IPermanentLinkMapper _permanentLinkMapper;
    private readonly IUrlResolver _urlResolver;
    /// <summary>
    /// ToComposition reads the layout already stored on an experience, and Populate writes a newly
    /// built layout back onto the content object.
    /// </summary>
    private readonly ICompositionMapper _compositionMapper;
    /// <summary>
    /// Creates a fresh block instance for a content type ID. It is used for inline content-area
    /// blocks, block list elements, sections and composition components.
    /// </summary>
    private readonly IBlockPropertyFactory _blockPropertyFactory;
    /// <summary>
    /// Used together with _principalAccessor to check the current principal's read and delete
    /// rights. When no principal is present, both checks deny access.
    /// </summary>
    private readonly IContentAccessEvaluator _accessEvaluator;
    private readonly IPrincipalAccessor _principalAccessor;
    private readonly ILogger<DefaultContentService> _logger;

    // Experience composition state is per-instance rather than per-call, so it is
    // reset at the top of ApplyComposition.
    private Dictionary<string, CompositionNode> _existingCompositionNodes = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Keys claimed during one ApplyComposition run, both from JSON nodes and from subtrees copied
    /// over from the stored layout. A second claim of the same key is an error. Stored keys that
    /// never get claimed are the nodes the write would remove.
    /// </summary>
    private HashSet<string> _consumedNodeKeys = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Per-property explanations, such as ignored 'properties' on shared area items.
    /// VerifyPersistedProperties attaches them as the reason on results that carry no reason of
    /// their own.
    /// </summary>
    private readonly Dictionary<string, string> _propertyNotes = new(StringComparer.OrdinalIgnoreCase);
    // Set when a property value is rejected, so the caller can name the exact property and the reason.
    private string? _propertyError;
    /// <summary>
    /// Set when the stored composition throws while being read. CheckForNodeRemoval then refuses
    /// the write unless removal is allowed, because the set of removed nodes cannot be computed.
    /// </summary>
    private bool _existingCompositionUnreadable;

    /// <summary>
    /// Shared by writes and reads. On write, a nested block object at depth 10 is rejected. On
    /// read, a nested value whose depth+1 would reach 10 becomes a truncation marker; for example,
    /// a block read at depth 9 gives 9+1=10, which is not below 10, so it is truncated.
    /// </summary>
    private const int MaxBlockNestingDepth = 10; // Prevents stack overflow from deeply nested block hierarchies.

    // RenderSettings keys used to carry an inline content-area block's identity (the block key
    // and display name). They are flattened to `key`/`displayName` when the item is read.
    private const string InlineBlockIdRenderSetting = "data-epi-block-id";
    private const string InlineBlockNameRenderSetting = "data-inlineblockname";

    public DefaultContentService(
        IContentRepository contentRepository,
        IContentTypeRepository contentTypeRepository,
        IContentVersionRepository contentVersionRepository,
        IPermanentLinkMapper permanentLinkMapper,
        IUrlResolver urlResolver,
        ICompositionMapper compositionMapper,
        IBlockPropertyFactory blockPropertyFactory,
        IContentAccessEvaluator accessEvaluator,
        IPrincipalAccessor principalAccessor,
        ILogger<DefaultContentService> logger)
    {
        _contentRepository = contentRepository;
        _contentTypeRepository = contentTypeRepository;
        _contentVersionRepository = contentVersionRepository;
        _permanentLinkMapper = permanentLinkMapper;
        _urlResolver = urlResolver;
        _compositionMapper = compositionMapper;
        _blockPropertyFactory = blockPropertyFactory;
        _accessEvaluator = accessEvaluator;
        _principalAccessor = principalAccessor;
        _logger = logger;
    }

    /// <summary>
    /// The work is synchronous and returned as completed tasks. In order, the method checks the
    /// type, resolves the parent, applies the placement rules, parses the locale and saves an empty
    /// item. On success it returns the new GUID and the saved version's WorkID as text.
    /// </summary>
    public Task<ContentCreateResult> CreateContentItemAsync(
        string contentTypeName,
        string displayName,
        Guid? parentGuid,
        string? routeSegment,
        string? locale,
        CancellationToken cancellationToken = default)
    {
        // Unknown type names return null from Load and are rejected before any other check runs.
        var contentType = _contentTypeRepository.Load(contentTypeName);
        if (contentType == null)
        {
            return Task.FromResult(ContentCreateResult.Failed(
                "Invalid content type",
                $"Content type '{contentTypeName}' does not exist. Use paas_cms_list_content_types to find available content types."));
        }

        // The base type decides both the default parent and which placement rules apply below.
        var baseType = contentType.Base;

        // Resolve parent: explicit container, else root (page root or global assets)
        ContentReference parentRef;
        if (parentGuid.HasValue)
        {
            // Find returns null when no content carries this GUID, and that becomes an "Invalid
            // container" failure.
            var permanentLink = _permanentLinkMapper.Find(parentGuid.Value);
            if (permanentLink == null)
            {
                return Task.FromResult(ContentCreateResult.Failed(
                    "Invalid container",
                    $"Container with GUID '{parentGuid.Value}' could not be found."));
            }
            parentRef = permanentLink.ContentReference;
        }
        else
        {
            // When no container is given, block and section types go under the global assets root.
            // Pages, experiences and every other base type go under the root page.
            parentRef = IsBlockLikeBaseType(baseType)
                ? SystemDefinition.Current.GlobalAssetsRoot
                : ContentReference.RootPage;
        }

        // Validate content-to-container compatibility
        var globalAssetsFolderRef = SystemDefinition.Current.GlobalAssetsRoot;

        // The hard rules run only for an explicit container, because the defaults chosen above
        // already satisfy them.
        if (parentGuid.HasValue)
        {
            // Hard rule: pages/experiences must NOT go in the shared asset folder
            if (IsPageLikeBaseType(baseType) && parentRef.CompareToIgnoreWorkID(globalAssetsFolderRef))
            {
                return Task.FromResult(ContentCreateResult.Failed(
                    "Invalid content placement",
                    "Pages and experiences cannot be created in the shared asset folder ('For All Sites' folder). Please specify a different container in the page hierarchy, or omit the container to create at root level."));
            }

            // Hard rule: blocks must NOT be created directly under the Root page
            if (IsBlockLikeBaseType(baseType) && parentRef.CompareToIgnoreWorkID(ContentReference.RootPage))
            {
                return Task.FromResult(ContentCreateResult.Failed(
                    "Invalid content placement",
                    "Blocks cannot be created under the Root page. To create a shared block, use the shared asset folder or another appropriate folder instead."));
            }
        }

        // Soft dynamic validation: check parent's base type compatibility
        if (parentGuid.HasValue && !parentRef.CompareToIgnoreWorkID(globalAssetsFolderRef) && !parentRef.CompareToIgnoreWorkID(ContentReference.RootPage))
        {
            try
            {
                // Only ContentNotFoundException is caught here. Any other exception thrown while
                // loading the parent leaves this method before the save is attempted.
                var parentContent = _contentRepository.Get<IContent>(parentRef);
                var parentContentType = _contentTypeRepository.Load(parentContent.ContentTypeID);

                if (parentContentType != null)
                {
                    // Check: pages/experiences can only be placed under page-containers
                    if (IsPageLikeBaseType(baseType) && !IsPageLikeBaseType(parentContentType.Base))
                    {
                        return Task.FromResult(ContentCreateResult.Failed(
                            "Invalid content placement",
                            $"Pages and experiences can only be created under page-like containers, not under containers with base type '{parentContentType.Base}'. Please specify a different container in the page hierarchy, or omit the container to create at root level."));
                    }

                    // Check: blocks cannot be created under page-containers
                    if (IsBlockLikeBaseType(baseType) && IsPageLikeBaseType(parentContentType.Base))
                    {
                        return Task.FromResult(ContentCreateResult.Failed(
                            "Invalid content placement",
                            "Blocks cannot be created under page containers. To create a shared block, use the shared asset folder or another appropriate folder instead."));
                    }
                }
            }
            catch (ContentNotFoundException ex)
            {
                // Unable to dynamically validate parent type; still rely on hard rules above and proceed
                _logger.LogWarning(ex,
                    "Failed to fetch parent content for container '{ParentGuid}'. Dynamic validation will be skipped",
                    parentGuid);
            }
        }

        System.Globalization.CultureInfo cultureInfo;
        try
        {
            // An unknown culture name throws CultureNotFoundException and a null locale
            // ArgumentNullException; both become an "Invalid locale" failure before anything is
            // written.
            cultureInfo = System.Globalization.CultureInfo.GetCultureInfo(locale!);
        }
        catch (Exception ex) when (ex is System.Globalization.CultureNotFoundException or ArgumentNullException)
        {
            return Task.FromResult(ContentCreateResult.Failed(
                "Invalid locale",
                $"The locale '{locale}' is not a valid culture code."));
        }

        try
        {
            // GetDefault instantiates an empty content item of the requested type,
            // positioned under the resolved parent.
            var newContent = _contentRepository.GetDefault<IContent>(parentRef, contentType.ID, cultureInfo);
            newContent.Name = displayName;

            // Only routable content types take a route segment.
            if (newContent is IRoutable routable && !string.IsNullOrEmpty(routeSegment))
            {
                routable.RouteSegment = routeSegment;
            }

            // The flags are combined into one save action that stores a plain draft; SkipValidation
            // lets an item with empty required properties be stored. The returned reference carries
            // the WorkID of the version written, which is reported as the content version.
            var newRef = _contentRepository.Save(newContent, DataAccessSaveAction.ForceCurrentVersion
                                                          | DataAccessSaveAction.SkipValidation);

            _logger.LogInformation(
                "Successfully created empty draft content of type '{ContentType}' with GUID {ContentGuid}",
                contentTypeName, newContent.ContentGuid);

            // InvariantCulture keeps the version number free of culture-specific formatting, so
            // callers can parse it back reliably.
            return Task.FromResult(ContentCreateResult.Succeeded(
                newContent.ContentGuid,
                newRef.WorkID.ToString(System.Globalization.CultureInfo.InvariantCulture)));
        }
        catch (EPiServer.Core.AccessDeniedException)
        {
            return Task.FromResult(ContentCreateResult.Failed(
                "Access denied",
                "You do not have permission to create content in this location."));
        }
        catch (EPiServer.Core.EPiServerException ex)
        {
            // Messages from CMS exceptions are passed through to the caller. For any other
            // exception below, only the log keeps the details.
            _logger.LogError(ex, "Failed to create content of type '{ContentType}'", contentTypeName);
            return Task.FromResult(ContentCreateResult.Failed("Content creation failed", ex.Message));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to create content of type '{ContentType}'", contentTypeName);
            return Task.FromResult(ContentCreateResult.Failed(
                "Content creation failed",
                "An unexpected error occurred while creating the content. Check server logs for details."));
        }
    }

    /// <summary>
    /// True for the version statuses that count as a reusable draft: rejected or checked out.
    /// </summary>
    private static bool IsReusableDraft(CoreVersionStatus status)
    {
        // Every other status returns false, including published, checked-in and awaiting-approval
        // versions.
        return status == CoreVersionStatus.Rejected
            || status == CoreVersionStatus.CheckedOut;
    }

    /// <summary>
    /// Re-reads the just-saved version so property writes can be verified against what was
    /// actually stored. Returns null when the version cannot be read back.
    /// </summary>
    private EPiServer.Core.IContent? ReloadSavedContent(EPiServer.Core.ContentReference savedRef, System.Globalization.CultureInfo? cultureInfo, Guid contentGuid)
    {
        // Passing the culture reads back the same language branch that was saved. Any exception is
        // logged and becomes null, which makes VerifyProperty report every property as Unverified.
        try
        {
            return cultureInfo != null
                ? _contentRepository.Get<EPiServer.Core.IContent>(savedRef, cultureInfo)
                : _contentRepository.Get<EPiServer.Core.IContent>(savedRef);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not re-read content {ContentGuid} after save", contentGuid);
            return null;
        }
    }

    private static string DescribeSavedStatus(EPiServer.Core.IContent savedContent)
    {
        // Non-versionable content, and any status other than Published, including a scheduled
        // version, is described as "draft".
        return savedContent is EPiServer.Core.IVersionable versionable && versionable.Status == CoreVersionStatus.Published
            ? "published"
            : "draft";
    }

    /// <summary>
    /// Verifies <paramref name="properties"/> against <paramref name="reloaded"/>, skipping any
    /// property present in <paramref name="seededPropertyNames"/>.
    /// </summary>
    private List<PropertyWriteResult>? VerifyPersistedProperties(
        Dictionary<string, object?> properties,
        EPiServer.Core.IContent? reloaded,
        IReadOnlySet<string>? seededPropertyNames = null)
    {
        // Seeded names are left out of verification. For example, properties {Name, Title, Body}
        // with seeded {Body} verify only Name and Title. When nothing remains, null is returned so
        // no result list is produced.
        var toVerify = seededPropertyNames is { Count: > 0 }
            ? properties.Where(p => !seededPropertyNames.Contains(p.Key)).ToList()
            : properties.ToList();

        if (toVerify.Count == 0)
        {
            return null; // Nothing to report
        }

        var results = new List<PropertyWriteResult>(toVerify.Count);
        foreach (var (name, value) in toVerify)
        {
            var result = VerifyProperty(reloaded, name, value);
            // Attach a recorded property note when the result carries no reason of its own.
            if (result.Reason == null && _propertyNotes.TryGetValue(name, out var note))
            {
                result = result with { Reason = note };
            }
            results.Add(result);
        }
        return results;
    }

    /// <summary>
    /// Only emptiness is checked, not equality. Any non-empty stored value counts as Written, even
    /// when it differs from what was requested.
    /// </summary>
    private static PropertyWriteResult VerifyProperty(EPiServer.Core.IContent? reloaded, string name, object? value)
    {
        if (reloaded == null)
        {
            return new PropertyWriteResult(name, PropertyWriteOutcome.Unverified, "The stored value could not be read back for verification.");
        }

        // A deliberate clear reads back as empty by design, so "empty after save" is expected,
        // not a failure.
        if (IsRequestedValueEmpty(value))
        {
            return new PropertyWriteResult(name, PropertyWriteOutcome.Written, null);
        }

        // Name is read from IContent.Name rather than from the property collection. Only a blank
        // name after save counts as not persisted.
        if (name == "Name")
        {
            return !string.IsNullOrWhiteSpace(reloaded.Name)
                ? new PropertyWriteResult(name, PropertyWriteOutcome.Written, null)
                : new PropertyWriteResult(name, PropertyWriteOutcome.NotPersisted, "The requested value did not persist.");
        }

        // The indexer returns null for a name the saved version does not carry, which gives
        // Unverified rather than NotPersisted.
        var property = reloaded.Property[name];
        if (property == null)
        {
            return new PropertyWriteResult(name, PropertyWriteOutcome.Unverified, "The property was not present on the saved version, so the value could not be verified.");
        }

        // Only a null or whitespace string counts as empty in storage. For example, a requested 0
        // stored as 0 is non-null and therefore Written.
        return !IsStoredValueEmpty(property)
            ? new PropertyWriteResult(name, PropertyWriteOutcome.Written, null)
            : new PropertyWriteResult(name, PropertyWriteOutcome.NotPersisted, "The requested value did not persist.");
    }

    /// <summary>
    /// Examples: null, "  ", JSON null, "" , [] and {} are empty. JSON 0 and false are not empty,
    /// and neither are non-string CLR values such as int 0.
    /// </summary>
    private static bool IsRequestedValueEmpty(object? value)
    {
        if (value is null)
        {
            return true;
        }

        return value switch
        {
            string s => string.IsNullOrWhiteSpace(s),
            JsonElement json => json.ValueKind switch
            {
                JsonValueKind.Undefined or JsonValueKind.Null => true,
                JsonValueKind.String => string.IsNullOrWhiteSpace(json.GetString()),
                JsonValueKind.Array => json.GetArrayLength() == 0,
                JsonValueKind.Object => !json.EnumerateObject().Any(),
                _ => false // Numbers and booleans are never empty
            },
            _ => false
        };
    }

    private static bool IsStoredValueEmpty(PropertyData property)
    {
        return property.Value is null || (property.Value is string s && string.IsNullOrWhiteSpace(s));
    }

    private static string BuildNotPersistedDetail(
        List<string> notPersisted,
        IReadOnlyList<PropertyWriteResult> allResults,
        Guid contentGuid,
        string savedVersion)
    {
        // Counts every Written result, which the text then calls "other" properties.
        var writtenCount = allResults.Count(r => r.Outcome == PropertyWriteOutcome.Written);
        var plural = notPersisted.Count == 1 ? "property" : "properties";

        // Name the saved version and what was written, so the caller can tell that the save
        // itself took effect and only the listed values did not stick.
        var detail = $"The content item was saved (contentKey: {contentGuid}, contentVersion: {savedVersion}), but {notPersisted.Count} {plural} did not persist: {string.Join(", ", notPersisted)}.";
        // Example: notPersisted ["Title"] with two Written results gives "...but 1 property did
        // not persist: Title. 2 other properties were written and the save has already taken
        // effect...".
        if (writtenCount > 0)
        {
            var writtenNoun = writtenCount == 1 ? "property was" : "properties were";
            detail += $" {writtenCount} other {writtenNoun} written and the save has already taken " +
                      "effect — do NOT assume the content item is unchanged.";
        }
        detail += $" The {plural} may be computed or read-only on this site; check the content type " +
                  "before retrying, because an identical retry will produce the same result.";

        return detail;
    }

    /// <summary>
    /// Loads the exact requested version and checks read access. An already published version is
    /// handled separately. Any other version is cloned and saved either as scheduled or as
    /// published. ForceNewVersion means the reported version is the new WorkID, not the one
    /// requested.
    /// </summary>
    public Task<ContentPublishResult> PublishContentItemAsync(
        Guid contentGuid,
        int contentVersion,
        DateTimeOffset? delayPublishUntil,
        CancellationToken cancellationToken = default)
    {
        // Cancellation is checked once, before any lookup. Later steps do not observe the token.
        cancellationToken.ThrowIfCancellationRequested();

        var permanentLink = _permanentLinkMapper.Find(contentGuid);
        if (permanentLink == null)
        {
            return Task.FromResult(ContentPublishResult.Failed(
                "Content not found",
                "No content item exists with the specified key."));
        }

        var contentRef = permanentLink.ContentReference;

        // Load the specific version to publish.
        EPiServer.Core.IContent content;
        try
        {
            // The version is addressed by the permanent link's ID, the requested WorkID and the
            // same provider. For example, link ID 42 and version 7 give ContentReference(42, 7,
            // provider).
            content = _contentRepository.Get<EPiServer.Core.IContent>(new ContentReference(contentRef.ID, contentVersion, contentRef.ProviderName));
        }
        catch (EPiServer.Core.ContentNotFoundException)
        {
            return Task.FromResult(ContentPublishResult.Failed(
                "Content not found",
                "The specified version does not exist for this content item."));
        }
        catch (EPiServer.Core.AccessDeniedException)
        {
            return Task.FromResult(ContentPublishResult.Failed(
                "Access denied",
                "You do not have read access to this content item."));
        }

        // This check runs in addition to the repository's own, and a missing principal is treated
        // as no access.
        if (!HasReadAccess(content))
        {
            return Task.FromResult(ContentPublishResult.Failed(
                "Access denied",
                "You do not have read access to this content item."));
        }

        try
        {
            // Status is null for non-versionable content, and such content goes on to the publish
            // path below.
            var currentStatus = (content as IVersionable)?.Status;

            // An already-published version is reported as published; it cannot be scheduled.
            if (currentStatus == CoreVersionStatus.Published)
            {
                // Republishing a published version is reported as success with its current WorkID,
                // and nothing is saved.
                if (!delayPublishUntil.HasValue)
                {
                    return Task.FromResult(ContentPublishResult.Succeeded(contentGuid, content.ContentLink.WorkID.ToString(System.Globalization.CultureInfo.InvariantCulture), "published"));
                }

                return Task.FromResult(ContentPublishResult.Failed(
                    "Content publish failed",
                    "Cannot schedule an already published content version."));
            }

            // Content returned by the repository is read-only. It has to be cloned before
            // StartPublish can be set or the item saved.
            var writableContent = ((IReadOnly)content).CreateWritableClone() as EPiServer.Core.IContent;
            if (writableContent == null)
            {
                return Task.FromResult(ContentPublishResult.Failed("Content publish failed", "Unable to create a writable copy of the content item."));
            }

            ContentReference workId;
            if (delayPublishUntil.HasValue)
            {
                // The caller wants to schedule. Set StartPublish on the writable
                // clone before saving.
                if (delayPublishUntil.Value <= DateTimeOffset.UtcNow)
                {
                    return Task.FromResult(ContentPublishResult.Failed(
                        "Invalid publish date",
                        "The scheduled publish date must be in the future."));
                }

                var versionable = writableContent as IVersionable;
                if (versionable == null)
                {
                    return Task.FromResult(ContentPublishResult.Failed(
                        "Content does not support scheduling",
                        "The content item does not implement IVersionable and cannot be scheduled for publication."));
                }

                // UtcDateTime converts away the offset. For example, 10:00 at +02:00 is stored as
                // 08:00 UTC.
                versionable.StartPublish = delayPublishUntil.Value.UtcDateTime;
                // Scheduling saves with Schedule instead of Publish, so the version is published at
                // StartPublish, and the result reports the status "scheduled".
                workId = _contentRepository.Save(writableContent, DataAccessSaveAction.Schedule | DataAccessSaveAction.ForceNewVersion);
                _logger.LogInformation("Successfully scheduled content {ContentGuid} version {Version} for publish at {PublishDate}", contentGuid, contentVersion, delayPublishUntil.Value);
                return Task.FromResult(ContentPublishResult.Succeeded(contentGuid, workId.WorkID.ToString(System.Globalization.CultureInfo.InvariantCulture), "scheduled"));
            }

            workId = _contentRepository.Save(writableContent, DataAccessSaveAction.Publish | DataAccessSaveAction.ForceNewVersion);

            _logger.LogInformation(
                "Successfully published content {ContentGuid} version {Version}",
                contentGuid, contentVersion);

            return Task.FromResult(ContentPublishResult.Succeeded(contentGuid, workId.WorkID.ToString(System.Globalization.CultureInfo.InvariantCulture), "published"));
        }
        catch (EPiServer.Core.AccessDeniedException)
        {
            return Task.FromResult(ContentPublishResult.Failed(
                "Access denied",
                "You do not have permission to publish this content item."));
        }
        catch (EPiServer.Core.EPiServerException ex)
        {
            _logger.LogError(ex, "Failed to publish content {ContentGuid} version {Version}", contentGuid, contentVersion);
            return Task.FromResult(ContentPublishResult.Failed("Content publish failed", ex.Message));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to publish content {ContentGuid} version {Version}", contentGuid, contentVersion);
            return Task.FromResult(ContentPublishResult.Failed(
                "Content publish failed",
                "An unexpected error occurred while publishing the content. Check server logs for details."));
        }
    }

    /// <summary>
    /// Resolves the GUID, loads the current version so delete rights can be checked against it, and
    /// only then moves the item to the wastebasket.
    /// </summary>
    public Task<ContentDeleteResult> DeleteContentItemAsync(Guid contentGuid, CancellationToken cancellationToken = default)
    {
        // As with publish, the token is checked once, up front.
        cancellationToken.ThrowIfCancellationRequested();

        var permanentLink = _permanentLinkMapper.Find(contentGuid);
        if (permanentLink == null)
        {
            return Task.FromResult(ContentDeleteResult.Failed(
                "Content not found",
                "No content item exists with the specified key."));
        }

        var contentRef = permanentLink.ContentReference;

        // Check access before attempting deletion
        EPiServer.Core.IContent content;
        try
        {
            // An AccessDeniedException from this load is reported as missing read access, not
            // missing delete access.
            content = _contentRepository.Get<EPiServer.Core.IContent>(contentRef);
        }
        catch (EPiServer.Core.ContentNotFoundException)
        {
            return Task.FromResult(ContentDeleteResult.Failed(
                "Content not found",
                "The content item could not be loaded."));
        }
        catch (EPiServer.Core.AccessDeniedException)
        {
            return Task.FromResult(ContentDeleteResult.Failed(
                "Access denied",
                "You do not have read access to this content item."));
        }

        // Delete rights are checked explicitly, so an item the principal can read but not delete
        // is rejected before any move is attempted.
        if (!HasDeleteAccess(content))
        {
            return Task.FromResult(ContentDeleteResult.Failed(
                "Access denied",
                "You do not have permission to delete this content item."));
        }

        try
        {
            // MoveToWastebasket is the standard non-destructive deletion — the content item
            // can be restored from the wastebasket.
            _contentRepository.MoveToWastebasket(contentRef);

            _logger.LogInformation("Successfully moved content {ContentGuid} to wastebasket", contentGuid);
            return Task.FromResult(ContentDeleteResult.Succeeded(contentGuid));
        }
        catch (EPiServer.Core.AccessDeniedException)
        {
            return Task.FromResult(ContentDeleteResult.Failed(
                "Access denied",
                "You do not have permission to delete this content item."));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to delete content {ContentGuid}", contentGuid);
            return Task.FromResult(ContentDeleteResult.Failed(
                "Content deletion failed",
                "An unexpected error occurred while deleting the content. Check server logs for details."));
        }
    }

    /// <summary>
    /// Reads the requested version, or the published one, in the requested language or the master
    /// language, and returns its metadata with every non-metadata property.
    /// </summary>
    public Task<ContentGetResult> GetContentItemAsync(
        Guid contentGuid,
        int? contentVersion,
        string? locale = null,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        var permanentLink = _permanentLinkMapper.Find(contentGuid);
        if (permanentLink == null)
        {
            return Task.FromResult(ContentGetResult.Failed("Content not found", "No content item exists with the specified key."));
        }
        if (!TryGetCulture(locale, out var cultureInfo))
        {
            return Task.FromResult(ContentGetResult.Failed("Invalid locale", $"The locale '{locale}' is not a valid culture code."));
        }

        var contentRef = permanentLink.ContentReference;
        IContent content;
        try
        {
            var versionRef = contentVersion is > 0 ? new ContentReference(contentRef.ID, contentVersion.Value, contentRef.ProviderName) : contentRef;
            content = _contentRepository.Get<IContent>(versionRef, cultureInfo);
        }
        catch (ContentNotFoundException)
        {
            return Task.FromResult(ContentGetResult.Failed("Content not found", cultureInfo != null && contentVersion is not > 0
                ? DescribeMissingLanguageBranch(contentRef, cultureInfo)
                : "The specified version does not exist for this content item."));
        }
        catch (AccessDeniedException)
        {
            return Task.FromResult(ContentGetResult.Failed("Access denied", "You do not have read access to this content item."));
        }

        if (!HasReadAccess(content))
        {
            return Task.FromResult(ContentGetResult.Failed("Access denied", "You do not have read access to this content item."));
        }

        var data = new Dictionary<string, object>
        {
            ["key"] = content.ContentGuid.ToString(),
            ["name"] = content.Name,
            ["contentType"] = _contentTypeRepository.Load(content.ContentTypeID)?.Name!,
            ["locale"] = (content as ILocale)?.Language?.Name!,
            ["parent"] = _permanentLinkMapper.Find(content.ParentLink)?.Guid.ToString()!,
            ["version"] = content.ContentLink.WorkID,
            ["status"] = DescribeSavedStatus(content),
            ["properties"] = ReadProperties(content.Property, 0)
        };
        if ((content as ContentData)?.Variation is { } variation)
        {
            data["variation"] = variation.Key;
        }
        return Task.FromResult(ContentGetResult.Succeeded(data));
    }

    /// <summary>
    /// Saves a new draft of the item in its language (the master language when none is given),
    /// marked with the variation key, starting from the default version or from the newest version
    /// of <paramref name="copyFromVariation"/>.
    /// </summary>
    public Task<ContentVariationResult> CreateContentVariationAsync(
        Guid contentGuid,
        string variation,
        string displayName,
        string? locale = null,
        string? copyFromVariation = null,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        var permanentLink = _permanentLinkMapper.Find(contentGuid);
        if (permanentLink == null)
        {
            return Task.FromResult(ContentVariationResult.Failed("Content not found", "No content item exists with the specified key."));
        }
        if (!TryGetCulture(locale, out var cultureInfo))
        {
            return Task.FromResult(ContentVariationResult.Failed("Invalid locale", $"The locale '{locale}' is not a valid culture code."));
        }

        var contentRef = permanentLink.ContentReference;
        IContent defaultVersion;
        try
        {
            defaultVersion = _contentRepository.Get<IContent>(contentRef, cultureInfo);
        }
        catch (ContentNotFoundException)
        {
            return Task.FromResult(ContentVariationResult.Failed("Content not found", cultureInfo != null
                ? DescribeMissingLanguageBranch(contentRef, cultureInfo)
                : "The content item could not be loaded."));
        }
        catch (AccessDeniedException)
        {
            return Task.FromResult(ContentVariationResult.Failed("Access denied", "You do not have read access to this content item."));
        }

        if (!HasReadAccess(defaultVersion))
        {
            return Task.FromResult(ContentVariationResult.Failed("Access denied", "You do not have read access to this content item."));
        }
        if (defaultVersion is not PageData)
        {
            return Task.FromResult(ContentVariationResult.Failed("Invalid content type", "Variations can only be created for pages and experiences, not for blocks or media."));
        }

        var language = (defaultVersion as ILocale)?.Language;
        var branchVersions = _contentVersionRepository.List(contentRef).Where(v => Equals(v.Language, language)).ToList();
        if (branchVersions.Any(v => string.Equals(v.Variation?.Key, variation, StringComparison.OrdinalIgnoreCase)))
        {
            return Task.FromResult(ContentVariationResult.Failed("Variation already exists", $"A variation with the key '{variation}' already exists for this content item."));
        }

        var source = copyFromVariation == null
            ? defaultVersion
            : branchVersions.LastOrDefault(v => string.Equals(v.Variation?.Key, copyFromVariation, StringComparison.OrdinalIgnoreCase));
        if (source == null)
        {
            return Task.FromResult(ContentVariationResult.Failed("Variation not found", $"No variation with the key '{copyFromVariation}' exists for this content item."));
        }

        try
        {
            // The variation starts as a new version of the branch, so the default version is not touched.
            var writableContent = (ContentData)((IReadOnly)source).CreateWritableClone();
            writableContent.ContentLink = contentRef.ToReferenceWithoutVersion();
            writableContent.Variation = new ContentVariation(variation, string.IsNullOrEmpty(displayName) ? variation : displayName);
            var savedRef = _contentRepository.Save(writableContent, DataAccessSaveAction.CheckOut | DataAccessSaveAction.ForceNewVersion | DataAccessSaveAction.SkipValidation);

            _logger.LogInformation("Created variation '{Variation}' of content {ContentGuid}", variation, contentGuid);
            return Task.FromResult(ContentVariationResult.Succeeded(contentGuid, savedRef.WorkID.ToString(System.Globalization.CultureInfo.InvariantCulture), variation));
        }
        catch (AccessDeniedException)
        {
            return Task.FromResult(ContentVariationResult.Failed("Access denied", "You do not have permission to create a variation of this content item."));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to create variation '{Variation}' of content {ContentGuid}", variation, contentGuid);
            return Task.FromResult(ContentVariationResult.Failed(
                "Variation creation failed",
                "An unexpected error occurred while creating the variation. Check server logs for details."));
        }
    }

    /// <summary>
    /// Writes the properties and the composition onto one version and saves it. Version 0 stands
    /// for the published version: the newest reusable draft after it is updated instead when there
    /// is one, and a locale the item has no branch in creates that branch. A reusable draft is
    /// saved in place; any other version is saved as a new draft.
    /// </summary>
    public Task<ContentUpdateResult> UpdateContentItemAsync(
        Guid contentGuid,
        int contentVersion,
        Dictionary<string, object?> properties,
        JsonElement? composition = null,
        bool allowNodeRemoval = false,
        string? locale = null,
        IReadOnlySet<string>? seededPropertyNames = null,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        var permanentLink = _permanentLinkMapper.Find(contentGuid);
        if (permanentLink == null)
        {
            return Task.FromResult(ContentUpdateResult.Failed("Content not found", "No content item exists with the specified key."));
        }
        if (!TryGetCulture(locale, out var cultureInfo))
        {
            return Task.FromResult(ContentUpdateResult.Failed("Invalid locale", $"The locale '{locale}' is not a valid culture code."));
        }

        var contentRef = permanentLink.ContentReference;
        IContent content;
        try
        {
            content = contentVersion > 0
                ? _contentRepository.Get<IContent>(new ContentReference(contentRef.ID, contentVersion, contentRef.ProviderName))
                : LoadVersionToUpdate(contentRef, cultureInfo);
        }
        catch (ContentNotFoundException)
        {
            return Task.FromResult(ContentUpdateResult.Failed("Content not found", "The specified version does not exist for this content item."));
        }
        catch (AccessDeniedException)
        {
            return Task.FromResult(ContentUpdateResult.Failed("Access denied", "You do not have read access to this content item."));
        }

        if (!HasReadAccess(content))
        {
            return Task.FromResult(ContentUpdateResult.Failed("Access denied", "You do not have read access to this content item."));
        }

        var writableContent = content is IReadOnly { IsReadOnly: true } readOnly ? (IContent)readOnly.CreateWritableClone() : content;
        _propertyNotes.Clear();
        foreach (var (name, value) in properties)
        {
            // The display name is the item's own name, not a property of its type.
            if (string.Equals(name, "Name", StringComparison.OrdinalIgnoreCase))
            {
                writableContent.Name = value is JsonElement { ValueKind: JsonValueKind.String } text ? text.GetString()! : value?.ToString() ?? string.Empty;
                continue;
            }

            var property = writableContent.Property[name];
            if (property == null)
            {
                return Task.FromResult(ContentUpdateResult.Failed(
                    "Invalid property",
                    $"Property '{name}' does not exist on content type '{_contentTypeRepository.Load(writableContent.ContentTypeID)?.Name}'. Use paas_cms_get_content_data to see the item's properties."));
            }

            _propertyError = null;
            if (!SetPropertyValue(property, name, value, contentGuid))
            {
                return Task.FromResult(ContentUpdateResult.Failed(
                    "Invalid property value",
                    _propertyError ?? $"The value given for property '{name}' could not be applied."));
            }
        }

        CompositionChangeSummary? compositionChanges = null;
        if (composition.HasValue)
        {
            var compositionError = ApplyComposition(writableContent, composition.Value, allowNodeRemoval, out compositionChanges);
            if (compositionError != null)
            {
                return Task.FromResult(ContentUpdateResult.Failed("Invalid composition", compositionError));
            }
        }

        try
        {
            var versionAction = writableContent is IVersionable versionable && IsReusableDraft(versionable.Status)
                ? DataAccessSaveAction.ForceCurrentVersion
                : DataAccessSaveAction.ForceNewVersion;
            var savedRef = _contentRepository.Save(writableContent, DataAccessSaveAction.CheckOut | DataAccessSaveAction.SkipValidation | versionAction);
            var savedVersion = savedRef.WorkID.ToString(System.Globalization.CultureInfo.InvariantCulture);

            var reloaded = ReloadSavedContent(savedRef, cultureInfo, contentGuid);
            var propertyResults = VerifyPersistedProperties(properties, reloaded, seededPropertyNames);
            var notPersisted = propertyResults?.Where(r => r.Outcome == PropertyWriteOutcome.NotPersisted).Select(r => r.Name).ToList() ?? new List<string>();
            if (notPersisted.Count > 0)
            {
                return Task.FromResult(ContentUpdateResult.FailedAfterSave(
                    "Properties not persisted",
                    BuildNotPersistedDetail(notPersisted, propertyResults!, contentGuid, savedVersion),
                    contentGuid,
                    savedVersion,
                    propertyResults!));
            }

            _logger.LogInformation("Successfully updated content {ContentGuid}, saved as version {Version}", contentGuid, savedVersion);
            return Task.FromResult(ContentUpdateResult.Succeeded(contentGuid, savedVersion, DescribeSavedStatus(reloaded ?? writableContent), compositionChanges, propertyResults));
        }
        catch (AccessDeniedException)
        {
            return Task.FromResult(ContentUpdateResult.Failed("Access denied", "You do not have permission to update this content item."));
        }
        catch (EPiServerException ex)
        {
            _logger.LogError(ex, "Failed to update content {ContentGuid}", contentGuid);
            return Task.FromResult(ContentUpdateResult.Failed("Content update failed", ex.Message));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to update content {ContentGuid}", contentGuid);
            return Task.FromResult(ContentUpdateResult.Failed(
                "Content update failed",
                "An unexpected error occurred while updating the content. Check server logs for details."));
        }
    }

    /// <summary>
    /// The version that an update with version 0 writes to: a new language branch when the item
    /// has none in the requested language, else the newest reusable draft after the published
    /// version, else the published version.
    /// </summary>
    private IContent LoadVersionToUpdate(ContentReference contentRef, System.Globalization.CultureInfo? cultureInfo)
    {
        if (cultureInfo != null && !_contentRepository.GetLanguageBranches<IContent>(contentRef).Any(c => Equals((c as ILocale)?.Language, cultureInfo)))
        {
            return _contentRepository.CreateLanguageBranch<IContent>(contentRef, cultureInfo);
        }

        var current = _contentRepository.Get<IContent>(contentRef, cultureInfo);
        var draft = _contentVersionRepository.List(contentRef)
            .LastOrDefault(v => Equals(v.Language, (current as ILocale)?.Language) && v.Variation == null
                && v.ContentLink.WorkID > current.ContentLink.WorkID && IsReusableDraft(v.Status));
        return draft ?? current;
    }

    /// <summary>
    /// Returns the address of the version on the website, or no preview when it has none.
    /// </summary>
    public Task<ContentPreviewResult> GetContentPreviewUrlAsync(
        Guid contentGuid,
        int contentVersion,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        var permanentLink = _permanentLinkMapper.Find(contentGuid);
        if (permanentLink == null)
        {
            return Task.FromResult(ContentPreviewResult.Failed("Content not found", "No content item exists with the specified key."));
        }

        var contentRef = permanentLink.ContentReference;
        IContent content;
        try
        {
            content = _contentRepository.Get<IContent>(new ContentReference(contentRef.ID, contentVersion, contentRef.ProviderName));
        }
        catch (ContentNotFoundException)
        {
            return Task.FromResult(ContentPreviewResult.Failed("Content not found", "The specified version does not exist for this content item."));
        }
        catch (AccessDeniedException)
        {
            return Task.FromResult(ContentPreviewResult.Failed("Access denied", "You do not have read access to this content item."));
        }

        if (!HasReadAccess(content))
        {
            return Task.FromResult(ContentPreviewResult.Failed("Access denied", "You do not have read access to this content item."));
        }

        var url = _urlResolver.GetUrl(content.ContentLink, (content as ILocale)?.Language?.Name);
        var previews = url == null ? new List<ContentPreview>() : new List<ContentPreview> { new("Website", url) };
        return Task.FromResult(ContentPreviewResult.Succeeded(contentGuid, contentVersion, previews));
    }

    /// <summary>
    /// A missing locale gives no culture; an unknown culture name returns false.
    /// </summary>
    private static bool TryGetCulture(string? locale, out System.Globalization.CultureInfo? cultureInfo)
    {
        cultureInfo = null;
        if (string.IsNullOrEmpty(locale))
        {
            return true;
        }
        try
        {
            cultureInfo = System.Globalization.CultureInfo.GetCultureInfo(locale);
            return true;
        }
        catch (System.Globalization.CultureNotFoundException)
        {
            return false;
        }
    }

    /// <summary>
    /// Base types that render as full webpages: pages and experiences.
    /// </summary>
    private static bool IsPageLikeBaseType(ContentTypeBase baseType) =>
        baseType == ContentTypeBase.Page
        || baseType == EPiServer.VisualBuilder.VisualBuilderContentTypeBase.Experience;

    /// <summary>
    /// Base types that are reusable across pages: blocks and sections.
    /// </summary>
    private static bool IsBlockLikeBaseType(ContentTypeBase baseType) =>
        baseType == ContentTypeBase.Block
        || baseType == EPiServer.VisualBuilder.VisualBuilderContentTypeBase.Section;

    /// <summary>
    /// Builds a not-found message that lists the language branches that do exist. Distinct ignores
    /// case and keeps the first spelling. For example, requesting "sv" with branches en, EN, de
    /// gives "...Available language branches: en, de.".
    /// </summary>
    private string DescribeMissingLanguageBranch(ContentReference contentLink, System.Globalization.CultureInfo requested)
    {
        var available = _contentRepository.GetLanguageBranches<EPiServer.Core.IContent>(contentLink)
            .Select(c => (c as ILocale)?.Language?.Name)
            .Where(name => !string.IsNullOrEmpty(name))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        var message = $"No '{requested.Name}' language branch exists for this content item.";
        if (available.Count == 0)
        {
            return message;
        }

        return message + $" Available language branches: {string.Join(", ", available)}.";
    }

    /// <summary>
    /// Shared gate for publish, get, update, variation, preview, shared area reads, sections and
    /// referenced components. A null principal returns false before the evaluator is called.
    /// </summary>
    private bool HasReadAccess(EPiServer.Core.IContent content)
    {
        var principal = _principalAccessor.Principal;
        if (principal == null)
        {
            return false;
        }
        return _accessEvaluator.HasAccess(content, principal!, EPiServer.Security.AccessLevel.Read);
    }

    private bool HasDeleteAccess(EPiServer.Core.IContent content)
    {
        var principal = _principalAccessor.Principal;
        if (principal == null)
        {
            return false;
        }
        return _accessEvaluator.HasAccess(content, principal!, EPiServer.Security.AccessLevel.Delete);
    }

    /// <summary>
    /// Sets a property value, handling JsonElement from System.Text.Json deserialization,
    /// PropertyContentReference reference resolution, and PropertyLinkItem reference resolution.
    /// Returns false when the value was rejected (unbindable shape, or an unresolvable
    /// human-readable reference).
    /// </summary>
    private bool SetPropertyValue(PropertyData property, string propertyName, object? value, Guid contentGuid, int depth = 0)
    {
        if (value is JsonElement element)
        {
            return SetPropertyFromJsonElement(property, propertyName, element, contentGuid, depth);
        }

        // Handle human-readable content reference format: cms://content/{guid}
        if (value is string strValue)
        {
            return SetPropertyFromString(property, propertyName, strValue);
        }

        // Direct assignment for non-JSON values (int, bool, DateTime, etc.)
        property.Value = value;
        return true;
    }

    /// <summary>
    /// Converts a JsonElement to the appropriate .NET type for the target property,
    /// including support for complex block/area/link/content-reference types.
    /// Returns true if the value was set; false if validation failed.
    /// </summary>
    private bool SetPropertyFromJsonElement(PropertyData property, string propertyName, JsonElement element, Guid contentGuid, int depth = 0)
    {
        // Scalars are written directly. Strings, arrays and objects go to their own handlers,
        // which receive the depth so nested blocks stay bounded.
        switch (element.ValueKind)
        {
            case JsonValueKind.String:
            {
                var strValue = element.GetString();
                return SetPropertyFromString(property, propertyName, strValue);
            }

            case JsonValueKind.Number:
                // Try int first, then long, then double
                if (element.TryGetInt32(out var intVal))
                    property.Value = intVal;
                else if (element.TryGetInt64(out var longVal))
                    property.Value = longVal;
                else
                    property.Value = element.GetDouble();
                return true;

            case JsonValueKind.True:
                property.Value = true;
                return true;

            case JsonValueKind.False:
                property.Value = false;
                return true;

            case JsonValueKind.Null:
                property.Value = null;
                return true;

            case JsonValueKind.Array:
                return SetPropertyFromJsonArray(property, propertyName, element, contentGuid, depth);

            case JsonValueKind.Object:
                return SetPropertyFromJsonObject(property, propertyName, element, contentGuid, depth);

            default:
                // An Undefined element returns success without touching the property, so it is
                // left as it was.
                return true; // Unsupported JSON types silently skip (Undefined)
        }
    }

    /// <summary>
    /// Sets property values from a JSON object. Handles LinkItem objects, single content area
    /// items, and block objects whose nested properties are set one by one.
    /// </summary>
    private bool SetPropertyFromJsonObject(PropertyData property, string propertyName, JsonElement element, Guid contentGuid, int depth = 0)
    {
        // LinkItem-typed properties receive an object with url/text/title/target fields,
        // or cms:// content references in url.
        if (property is PropertyLinkItem)
        {
            // A missing or non-string field reads as "", so a url sent as a number fails the check
            // below just like an absent one.
            var url = GetOptionalStringField(element, "url");
            var text = GetOptionalStringField(element, "text");

            if (string.IsNullOrEmpty(url))
            {
                _logger.LogWarning("Link item object for property '{PropertyName}' on content {ContentGuid} is missing required 'url' field", propertyName, contentGuid);
                _propertyError = $"Link property '{propertyName}' requires a 'url' field.";
                return false;
            }

            // Resolve cms:// content references in the url to permanent links
            if (TryParseCmsContentGuid(url, out var urlContentGuid))
            {
                var urlPermanentLink = _permanentLinkMapper.Find(urlContentGuid);

                if (urlPermanentLink == null)
                {
                    _logger.LogWarning("Failed to resolve content reference '{Reference}' in link item for property '{PropertyName}' on content {ContentGuid}", url, propertyName, contentGuid);
                    _propertyError = $"Could not resolve internal content reference for link property '{propertyName}'.";
                    return false;
                }
                // The virtual path is built from the GUID alone. Find is only used to confirm that
                // the target exists.
                url = PermanentLinkUtility.GetPermanentLinkVirtualPath(urlContentGuid, ".aspx");
            }

            // Text falls back to the url when missing, so {"url":"/a"} produces a link whose text
            // is "/a".
            var linkItem = new SpecializedLinkItem
            {
                Href = url,
                Text = string.IsNullOrEmpty(text) ? url : text,
                Title = GetOptionalStringField(element, "title"),
                Target = GetOptionalStringField(element, "target")
            };

            property.Value = linkItem;
            return true;
        }

        // Content area item properties accept a single item object directly — either a
        // { reference } for shared content or a { contentType, properties, key } object for inline content.
        if (property is PropertyContentAreaItem contentAreaItemProperty)
        {
            // Content area items are handled before the depth check, so they do not count toward
            // nesting.
            return SetContentAreaItemFromJson(contentAreaItemProperty, propertyName, element);
        }

        // Guard against deeply nested block structures.
        if (depth >= MaxBlockNestingDepth)
        {
            _logger.LogWarning("Block nesting depth exceeded for property '{PropertyName}' on content {ContentGuid}", propertyName, contentGuid);
            _propertyError = $"Block nesting depth limit exceeded for property '{propertyName}'. Maximum nesting depth is {MaxBlockNestingDepth}.";
            return false;
        }

        // Check if the target property is block-type (PropertyBlock)
        if (property is not IPropertyBlock propertyBlock)
        {
            _logger.LogWarning("JSON object for non-block property '{PropertyName}' on content {ContentGuid} is not supported", propertyName, contentGuid);
            _propertyError = $"Property '{propertyName}' is not a block property and cannot accept a JSON object value.";
            return false;
        }

        // The block instance is written in place, member by member.
        var blockData = propertyBlock.Block;
        if (blockData == null)
        {
            _logger.LogWarning("Block property '{PropertyName}' on content {ContentGuid} has no block instance", propertyName, contentGuid);
            _propertyError = $"Block property '{propertyName}' has no block instance. The block may not be properly initialized.";
            return false;
        }

                // Members are applied in JSON order. The first unknown name or rejected value
                // stops the loop, but members already processed stay assigned on the block.
                foreach (var nestedProp in element.EnumerateObject())
                {
                    var nestedPropertyData = blockData.Property[nestedProp.Name];
                    if (nestedPropertyData == null)
                    {
                        _logger.LogWarning(
                            "Nested property '{NestedName}' not found on block property '{PropertyName}' on content {ContentGuid}",
                            nestedProp.Name, propertyName, contentGuid);
                        _propertyError = $"Nested property '{nestedProp.Name}' does not exist on block property '{propertyName}'. Use paas_cms_get_content_type_details to view available property names.";
                        return false;
                    }

                    if (nestedProp.Value.ValueKind == JsonValueKind.Null)
                    {
                        // JSON null clears the nested property directly, without going through the
                        // converters.
                        nestedPropertyData.Value = null;
                        continue;
                    }
                    // Nested block objects recurse at depth+1. Other values go through
                    // SetPropertyValue, also at depth+1, so objects reached that way are bounded
                    // too.
                    if (nestedProp.Value.ValueKind == JsonValueKind.Object && nestedPropertyData is IPropertyBlock)
                    {
                        if (!SetPropertyFromJsonObject(nestedPropertyData, nestedProp.Name, nestedProp.Value, contentGuid, depth + 1))
                        {
                            return false;
                        }
                        continue;
                    }
                    if (!SetPropertyValue(nestedPropertyData, nestedProp.Name, nestedProp.Value, contentGuid, depth + 1))
                    {
                        return false;
                    }
                }

        return true;
    }

    /// <summary>
    /// Sets a property value from a string, handling content references (cms://content/),
    /// LinkItem references, and plain string values.
    /// </summary>
    private bool SetPropertyFromString(PropertyData property, string propertyName, string? value)
    {
        // Handle human-readable content reference format: cms://content/{guid}
        if (property is PropertyContentReference propertyContentReference && value.StartsWith("cms://content/", StringComparison.OrdinalIgnoreCase))
        {
            // Null means the GUID was malformed or unknown. This branch sets no _propertyError, so
            // callers fall back to their generic message. A non-cms string for this property falls
            // through to the plain assignment at the end.
            var resolvedRef = ResolveContentReference(value);
            if (resolvedRef == null)
            {
                _logger.LogWarning("Failed to resolve content reference '{Reference}' for property '{PropertyName}'", value, propertyName);
                return false;
            }
            property.Value = resolvedRef;
            return true;
        }

        // LinkItem properties: allow cms://content/ references to be converted to LinkItem
        if (property is PropertyLinkItem && value.StartsWith("cms://content/", StringComparison.OrdinalIgnoreCase))
        {
            // The link's Href becomes the permanent-link path, so it keeps pointing at the item
            // even if the item moves. No text or title is set on this path.
            if (!TryParseCmsContentGuid(value, out var linkItemContentGuid))
            {
                _logger.LogWarning("Failed to resolve content reference '{Reference}' for link property '{PropertyName}'", value, propertyName);
                return false;
            }
            var linkItemPermanentLink = _permanentLinkMapper.Find(linkItemContentGuid);

            if (linkItemPermanentLink == null)
            {
                _logger.LogWarning("Failed to resolve content reference '{Reference}' for link property '{PropertyName}'", value, propertyName);
                return false;
            }
            var linkItem = new SpecializedLinkItem { Href = PermanentLinkUtility.GetPermanentLinkVirtualPath(linkItemContentGuid, ".aspx") };
            property.Value = linkItem;
            return true;
        }

        // URL properties receive the permanent-link path as a string rather than a LinkItem.
        if (property is PropertyUrl && value.StartsWith("cms://content/", StringComparison.OrdinalIgnoreCase))
        {
            if (!TryParseCmsContentGuid(value, out var urlContentGuid))
            {
                _logger.LogWarning("Failed to resolve content reference '{Reference}' for URL property '{PropertyName}'", value, propertyName);
                return false;
            }
            var urlPermanentLink = _permanentLinkMapper.Find(urlContentGuid);

            if (urlPermanentLink == null)
            {
                _logger.LogWarning("Failed to resolve content reference '{Reference}' for URL property '{PropertyName}'", value, propertyName);
                return false;
            }
            property.Value = PermanentLinkUtility.GetPermanentLinkVirtualPath(urlContentGuid, ".aspx");
            return true;
        }

        if (property is PropertyXhtmlString)
        {
            // The string is wrapped as XHTML markup exactly as sent.
            property.Value = new XhtmlString(value);
            return true;
        }

        property.Value = value;
        return true;
    }

    /// <summary>
    /// The order of checks matters. A single area item is rejected first, and an empty array clears
    /// any property. Content areas merge, reference objects are guarded, and then reference lists,
    /// generic lists and link collections follow. Any other shape fails.
    /// </summary>
    private bool SetPropertyFromJsonArray(PropertyData property, string propertyName, JsonElement arrayElement, Guid contentGuid, int depth = 0)
    {
        if (property is PropertyContentAreaItem)
        {
            _propertyError = $"Content area item property '{propertyName}' takes a single item object, not an array. Send null to clear it.";
            return false;
        }

        var items = new List<JsonElement>();
        foreach (var item in arrayElement.EnumerateArray())
        {
            items.Add(item);
        }

        // For example, [] on a content area clears the whole area, while a non-empty array merges
        // into it.
        if (items.Count == 0)
        {
            property.Value = null;
            return true;
        }

        // ContentArea gets its own synchronisation semantics: items are matched against the
        // current area by block key — see SetContentAreaFromJsonArray.
        if (property is PropertyContentArea contentArea)
        {
            return SetContentAreaFromJsonArray(contentArea, propertyName, items);
        }

        // Arrays of objects with "reference" fields only fit content areas.
        var firstElement = items[0];
        // Only the first element is inspected. Arrays of reference objects reach here only for
        // non-area properties, and they are rejected.
        if (firstElement.ValueKind == JsonValueKind.Object &&
            firstElement.TryGetProperty("reference", out _))
        {
            _logger.LogWarning(
                "JSON array with 'reference' objects mapped to non-ContentArea property '{PropertyName}' on content {ContentGuid}. Property type: {PropertyType}",
                propertyName, contentGuid, property.GetType());
            return false;
        }

        if (property is PropertyContentReferenceList)
        {
            var refValues = new List<ContentReference>();
            foreach (var elem in items)
            {
                if (elem.ValueKind != JsonValueKind.String)
                {
                    _logger.LogWarning("Expected string in content reference list for property '{PropertyName}' on content {ContentGuid}, got {ValueKind}", propertyName, contentGuid, elem.ValueKind);
                    return false;
                }

                var strValue = elem.GetString();
                if (strValue == null)
                {
                    continue;
                }
                var resolvedRef = ResolveContentReference(strValue);
                if (resolvedRef == null)
                {
                    _logger.LogWarning("Failed to resolve content reference '{Reference}' in array property '{PropertyName}' on content {ContentGuid}", strValue, propertyName, contentGuid);
                    return false;
                }
                refValues.Add(resolvedRef);
            }

            property.Value = refValues;
            return true;
        }

        if (property is PropertyList || property is PropertyCollection)
        {
            return SetListPropertyFromJsonArray(property, propertyName, items, contentGuid, depth);
        }

        // Link collections: array of link objects.
        // Input format: [{"url": "...", "text": "..."}, ...]
        if (firstElement.ValueKind == JsonValueKind.Object &&
            firstElement.TryGetProperty("url", out _) &&
            firstElement.TryGetProperty("text", out _))
        {
            if (property is not PropertyLinkCollection linkCollectionProp)
            {
                _logger.LogWarning(
                    "JSON array of link objects mapped to non-LinkCollection property '{PropertyName}' on content {ContentGuid}. Property type: {PropertyType}",
                    propertyName, contentGuid, property.GetType());
                return false;
            }

            var linkCollection = new LinkItemCollection();
            foreach (var elem in items)
            {
                if (elem.ValueKind != JsonValueKind.Object)
                {
                    _logger.LogWarning("Expected object in link collection array for property '{PropertyName}' on content {ContentGuid}, got {ValueKind}", propertyName, contentGuid, elem.ValueKind);
                    return false;
                }

                var url = GetOptionalStringField(elem, "url");
                var text = GetOptionalStringField(elem, "text");

                if (string.IsNullOrWhiteSpace(url) || string.IsNullOrWhiteSpace(text))
                {
                    _logger.LogWarning("Link item missing required 'url' or 'text' for property '{PropertyName}' on content {ContentGuid}", propertyName, contentGuid);
                    return false;
                }

                if (TryParseCmsContentGuid(url, out var urlContentGuid))
                {
                    var urlPermanentLink = _permanentLinkMapper.Find(urlContentGuid);

                    if (urlPermanentLink == null)
                    {
                        _logger.LogWarning("Failed to resolve content reference '{Reference}' in link item for property '{PropertyName}' on content {ContentGuid}", url, propertyName, contentGuid);
                        return false;
                    }
                    // Same permanent-link rewrite as for a single link, applied per element.
                    url = PermanentLinkUtility.GetPermanentLinkVirtualPath(urlContentGuid, ".aspx");
                }

                var linkItem = new SpecializedLinkItem
                {
                    Href = url,
                    Text = text,
                    Title = GetOptionalStringField(elem, "title"),
                    Target = GetOptionalStringField(elem, "target")
                };
                linkCollection.Add(linkItem);
            }

            linkCollectionProp.Value = linkCollection;
            return true;
        }

        // Reached for arrays of scalars or objects on properties that have no array handling here.
        _logger.LogWarning(
            "Unsupported array format for property '{PropertyName}' on content {ContentGuid}",
            propertyName, contentGuid);
        return false;
    }

    /// <summary>
    /// Content area shape — items are merged into the existing area instead of wholesale-replacing it:
    ///   { "key": "&lt;block-key&gt;", "contentType": "&lt;block type&gt;", "properties": { ... } }   # inline block
    ///   { "reference": "cms://content/&lt;guid&gt;" }                      # shared library block
    /// An inline item whose key matches an existing inline item (the persisted
    /// <c>data-epi-block-id</c>) replaces it in place; an inline item with a null key replaces the
    /// next existing unkeyed inline item. A shared item replaces the existing item that references
    /// the same content. All other items are appended; existing items not matched are left untouched.
    /// </summary>
    private bool SetContentAreaFromJsonArray(PropertyContentArea property, string propertyName, List<JsonElement> items)
    {
        // Resolve every item before any mutation, so a malformed element later in the
        // array leaves the existing area untouched instead of half-merged.
        var parsedItems = new List<ContentAreaItemPatch>(items.Count);
        foreach (var item in items)
        {
            if (!TryParseContentAreaItem(item, propertyName, out var patch))
            {
                return false;
            }
            parsedItems.Add(patch);
        }

        // Work happens on a writable clone, or on a new area when none is stored. The stored area
        // changes only at the assignment after the loop.
        var currentArea = (property.Value as ContentArea)?.CreateWritableClone() ?? new ContentArea();
        // Only items that existed before the merge can be matched. Appended items sit beyond
        // baseCount, so a later patch never replaces an item appended earlier in the same call.
        var baseCount = currentArea.Items.Count;
        // Each existing index is matched at most once. For example, two shared patches naming the
        // same GUID with one existing match: the first replaces it and the second is appended.
        var consumed = new HashSet<int>();
        // Counts patches with an explicit null key, in order. For example, an area [inline A,
        // shared S, inline B] with both inline items unkeyed, patched with two {key:null} items,
        // gives ordinals 0 and 1, which replace A at index 0 and B at index 2.
        var unkeyedInlineOrdinal = 0;
        // Counts shared patches whose 'properties' will be ignored, for the property note written
        // after the merge.
        var sharedItemsWithProperties = 0;

        foreach (var patch in parsedItems)
        {
            int match;
            ContentAreaItem newItem;

            if (patch.IsShared)
            {
                if (patch.HasProperties)
                {
                    sharedItemsWithProperties++;
                }

                // Shared library blocks carry their values on the referenced content item;
                // area items only hold a reference, and match by the referenced content guid.
                match = FindSharedItem(currentArea, baseCount, consumed, patch.ContentGuid);
                // A shared replacement carries only the reference. Display options the old item
                // held are not copied over.
                newItem = new ContentAreaItem { ContentLink = patch.ContentLink };
            }
            else
            {
                // A patch with no "key" field at all gets match -1 and is appended. A string key
                // matches by key, and an explicit null matches by ordinal.
                match = patch.HasKeyField
                    ? (patch.Key != null ? FindInlineItemByKey(currentArea, baseCount, consumed, patch.Key) : FindUnkeyedInlineItem(currentArea, baseCount, consumed, unkeyedInlineOrdinal++))
                    : -1;
                // The new item keeps the patch key, or else the key of the item it replaces.
                var itemKey = patch.Key ?? (match >= 0 ? GetInlineBlockKey(currentArea.Items[match]!) : null);

                // A failure here returns before property.Value is assigned, so the partly merged
                // clone is dropped and the stored area stays as it was.
                if (!TryCreateInlineAreaItem(patch, propertyName, itemKey, out newItem))
                {
                    return false;
                }
            }

            if (match >= 0)
            {
                consumed.Add(match);
                // Replacing in place keeps the item's position in the area.
                currentArea.Items[match] = newItem;
            }
            else
            {
                currentArea.Items.Add(newItem);
            }
        }

        property.Value = currentArea;
        if (sharedItemsWithProperties > 0)
        {
            _propertyNotes[propertyName] =
                $"{sharedItemsWithProperties} shared content area item(s) supplied 'properties'; those values were ignored. Update the referenced content items directly.";
        }
        return true;
    }

    /// <summary>
    /// Single content area item property — accepts one item object:
    ///   { "reference": "cms://content/&lt;guid&gt;" }                      # shared library block
    ///   { "contentType": "&lt;type&gt;", "properties": { ... }, "key": "&lt;key&gt;" }  # inline block
    /// </summary>
    private bool SetContentAreaItemFromJson(PropertyContentAreaItem property, string propertyName, JsonElement element)
    {
        // A single item property has no merge step. The parsed item replaces whatever was stored.
        if (!TryParseContentAreaItem(element, propertyName, out var patch))
        {
            return false;
        }

        ContentAreaItem newItem;
        if (patch.IsShared)
        {
            newItem = new ContentAreaItem { ContentLink = patch.ContentLink };
            if (patch.HasProperties)
            {
                _propertyNotes[propertyName] = "The shared content area item supplied 'properties'; those values were ignored. Update the referenced content item directly.";
            }
        }
        else if (!TryCreateInlineAreaItem(patch, propertyName, patch.Key, out newItem))
        {
            return false;
        }

        property.Value = newItem;
        return true;
    }

    /// <summary>
    /// Resolves one area item element without mutating anything; invalid references are reported
    /// as property errors.
    /// </summary>
    private bool TryParseContentAreaItem(JsonElement item, string propertyName, out ContentAreaItemPatch patch)
    {
        // patch is only meaningful when true is returned. Every false return first sets
        // _propertyError.
        patch = null!;

        if (item.ValueKind != JsonValueKind.Object)
        {
            _propertyError = $"Content area item for property '{propertyName}' must be a JSON object.";
            return false;
        }

        // A reference or contentType given as JSON null counts as absent. When both are present,
        // reference wins, because that branch is checked first.
        var hasReference = item.TryGetProperty("reference", out var referenceElement) && referenceElement.ValueKind != JsonValueKind.Null;
        var hasContentType = item.TryGetProperty("contentType", out var contentTypeElement) && contentTypeElement.ValueKind != JsonValueKind.Null;

        if (!hasReference && !hasContentType)
        {
            _propertyError = $"Content area item for property '{propertyName}' must have either a 'reference' or a 'contentType'.";
            return false;
        }

        // Only a non-empty 'properties' object counts. It is recorded so shared items can report
        // that their values were ignored.
        var hasProperties = item.TryGetProperty("properties", out var propertiesElement) && propertiesElement.ValueKind == JsonValueKind.Object && propertiesElement.EnumerateObject().Any();

        if (hasReference)
        {
            var referenceValue = referenceElement.ValueKind == JsonValueKind.String ? referenceElement.GetString() : null;
            if (string.IsNullOrWhiteSpace(referenceValue))
            {
                _propertyError = $"Content area item 'reference' for property '{propertyName}' must be a non-empty cms://content/{{guid}} string.";
                return false;
            }
            var resolvedContentLink = ResolveContentReference(referenceValue);
            if (resolvedContentLink == null)
            {
                _propertyError = $"Could not resolve content reference '{referenceValue}' in content area property '{propertyName}'.";
                return false;
            }
            // The GUID comes from the URI when it parses. Otherwise it comes from a reverse lookup
            // of the resolved link, and falls back to Guid.Empty.
            var resolvedContentGuid = TryParseCmsContentGuid(referenceValue, out var parsedGuid)
                ? parsedGuid
                : _permanentLinkMapper.Find(resolvedContentLink)?.Guid ?? Guid.Empty;
            patch = new ContentAreaItemPatch(IsShared: true, ContentGuid: resolvedContentGuid, ContentLink: resolvedContentLink, ContentType: null, Element: item, HasProperties: hasProperties, DisplayName: null, HasKeyField: false, Key: null);
            return true;
        }

        var contentTypeName = contentTypeElement.ValueKind == JsonValueKind.String ? contentTypeElement.GetString() : null;
        if (string.IsNullOrWhiteSpace(contentTypeName))
        {
            _propertyError = $"Content area item 'contentType' for property '{propertyName}' must be a non-empty string.";
            return false;
        }

        var contentType = _contentTypeRepository.Load(contentTypeName);
        if (contentType == null)
        {
            _propertyError = $"Content area item content type '{contentTypeName}' does not exist for property '{propertyName}'.";
            return false;
        }

        // Only the Block base qualifies, so section-based and other types are rejected for content
        // areas.
        if (contentType.Base != ContentTypeBase.Block)
        {
            _propertyError = $"Content type '{contentTypeName}' is not a block type and cannot be added to content area property '{propertyName}'.";
            return false;
        }

        // Three cases: an absent key means append, an explicit null means match an unkeyed item by
        // ordinal, and a non-blank string means match by key. A blank or non-string key is
        // rejected.
        var hasKeyField = item.TryGetProperty("key", out var keyElement);
        string? resolvedKey = null;
        if (hasKeyField && keyElement.ValueKind != JsonValueKind.Null)
        {
            resolvedKey = keyElement.ValueKind == JsonValueKind.String ? keyElement.GetString() : null;
            if (string.IsNullOrWhiteSpace(resolvedKey))
            {
                _propertyError = $"Content area item 'key' for property '{propertyName}' must be a non-empty string or null.";
                return false;
            }
        }

        patch = new ContentAreaItemPatch(IsShared: false, ContentGuid: Guid.Empty, ContentLink: null, ContentType: contentType, Element: item, HasProperties: hasProperties, DisplayName: GetOptionalStringField(item, "displayName"), HasKeyField: hasKeyField, Key: resolvedKey);
        return true;
    }

    /// <summary>
    /// Builds one inline content area block, applying its properties, and
    /// wraps it in a ContentAreaItem carrying the optional block key and display name.
    /// </summary>
    private bool TryCreateInlineAreaItem(ContentAreaItemPatch patch, string propertyName, string? key, out ContentAreaItem item)
    {
        // item is set only on success. Each failure path sets _propertyError first.
        item = null!;

        var contentType = patch.ContentType!;

        BlockData newBlock;
        try
        {
            // Factory failures are logged and reported as property errors instead of being thrown.
            newBlock = _blockPropertyFactory.Create(contentType.ID);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to create inline block of type '{ContentTypeName}' for property '{PropertyName}'", contentType.Name, propertyName);
            _propertyError = $"Failed to create inline block of type '{contentType.Name}' for property '{propertyName}'.";
            return false;
        }

        // Applies the item's 'properties' object. A missing object leaves the new block with its
        // defaults.
        var blockError = SetBlockPropertiesFromJson(newBlock, patch.Element, contentType.Name);
        if (blockError != null)
        {
            _propertyError = blockError;
            return false;
        }

        // The block key and the optional human-readable name are carried in RenderSettings so
        // they round-trip through save and read. They are flattened onto the item as `key` and
        // `displayName` on read.
        var renderSettings = new Dictionary<string, string>();
        // A key is stored only when non-empty, so an item created without a key stays matchable by
        // ordinal later.
        if (!string.IsNullOrEmpty(key))
        {
            renderSettings[InlineBlockIdRenderSetting] = key!;
        }
        if (!string.IsNullOrEmpty(patch.DisplayName))
        {
            renderSettings[InlineBlockNameRenderSetting] = patch.DisplayName!;
        }

        // When there is neither a key nor a name, RenderSettings is left at its default.
        if (renderSettings.Count <= 0)
        {
            item = new ContentAreaItem
            {
                InlineBlock = newBlock
            };
        }
        else
        {
            item = new ContentAreaItem
            {
                InlineBlock = newBlock,
                RenderSettings = renderSettings
            };
        }

        return true;
    }

    /// <summary>
    /// First unconsumed base item whose referenced content resolves to the given content guid.
    /// </summary>
    private int FindSharedItem(ContentArea area, int baseCount, HashSet<int> consumed, Guid contentGuid)
    {
        // Scans only the existing items, skipping consumed ones. The GUID is resolved per item,
        // which may need a permanent-link lookup for each.
        for (var i = 0; i < baseCount; i++)
        {
            if (consumed.Contains(i))
            {
                continue;
            }
            if (ResolveAreaItemGuid(area.Items[i]) == contentGuid)
            {
                return i;
            }
        }
        return -1;
    }

    /// <summary>
    /// First unconsumed base item whose block key (the persisted data-epi-block-id)
    /// equals <paramref name="key"/>.
    /// </summary>
    private static int FindInlineItemByKey(ContentArea area, int baseCount, HashSet<int> consumed, string key)
    {
        for (var i = 0; i < baseCount; i++)
        {
            if (consumed.Contains(i))
            {
                continue;
            }
            // Keys compare case-insensitively. Shared items and unkeyed inline items have a null
            // key, so they never match.
            if (string.Equals(GetInlineBlockKey(area.Items[i]!), key, StringComparison.OrdinalIgnoreCase))
            {
                return i;
            }
        }
        return -1;
    }

    /// <summary>
    /// The nth base inline item that has no block key, for key-less patch items
    /// (index-based fallback); -1 when that item is already consumed.
    /// </summary>
    private static int FindUnkeyedInlineItem(ContentArea area, int baseCount, HashSet<int> consumed, int ordinal)
    {
        // Counts every unkeyed inline item, consumed or not, so ordinals stay positional. If the
        // ordinal-th one is already consumed, the result is -1 and the patch is appended rather
        // than moved to the next item.
        var seen = 0;
        for (var i = 0; i < baseCount; i++)
        {
            var item = area.Items[i]!;
            if (item.InlineBlock is not null && GetInlineBlockKey(item) is null)
            {
                if (seen++ == ordinal)
                {
                    return consumed.Contains(i) ? -1 : i;
                }
            }
        }
        return -1;
    }

    /// <summary>
    /// Identity of an inline content-area entry: the persisted data-epi-block-id render
    /// setting, or null for shared items and inline items without one.
    /// </summary>
    private static string? GetInlineBlockKey(ContentAreaItem item)
    {
        // Shared items have no block key even when their RenderSettings happen to carry one.
        if (item.InlineBlock is null)
        {
            return null;
        }

        return item.RenderSettings.TryGetValue(InlineBlockIdRenderSetting, out var key) && !string.IsNullOrEmpty(key)
            ? key
            : null;
    }

    private Guid ResolveAreaItemGuid(ContentAreaItem item)
    {
        // Uses the item's stored GUID when set. Otherwise it maps the content link back to a GUID,
        // and an empty link gives Guid.Empty.
        if (item.ContentGuid != Guid.Empty)
        {
            return item.ContentGuid;
        }

        return !ContentReference.IsNullOrEmpty(item.ContentLink)
            ? _permanentLinkMapper.Find(item.ContentLink)?.Guid ?? Guid.Empty
            : Guid.Empty;
    }

    /// <summary>
    /// Handles generic list properties (PropertyList/PropertyCollection): link items,
    /// content references, URLs, blocks and scalar elements.
    /// </summary>
    private bool SetListPropertyFromJsonArray(PropertyData property, string propertyName, List<JsonElement> items, Guid contentGuid, int depth = 0)
    {
        // Determine element types from the property's generic type argument
        var propType = property.PropertyValueType;
        // The first generic argument of the value type is taken as the element type. A non-generic
        // value type fails here.
        var genericArgs = propType.GetGenericArguments();
        if (genericArgs.Length == 0)
        {
            _logger.LogWarning("List property '{PropertyName}' on content {ContentGuid} has no generic type argument", propertyName, contentGuid);
            return false;
        }

        var elementType = genericArgs[0];

        // For block element types, load the ContentType used to create each item.
        EPiServer.DataAbstraction.ContentType? blockContentType = null;
        // Block elements need a content type to create each instance. Lookup is by CLR type first,
        // then by the item type on this property's definition.
        if (typeof(BlockData).IsAssignableFrom(elementType))
        {
            blockContentType = _contentTypeRepository.Load(elementType);
            if (blockContentType == null)
            {
                // Type name may not match default mapping. Find the property's definition
                // and use its item type.
                var matchingCt = _contentTypeRepository.List()
                    .FirstOrDefault(ct => ct.PropertyDefinitions.Any(pd => pd.ID == property.PropertyDefinitionID));
                var pd = matchingCt?.PropertyDefinitions
                    .FirstOrDefault(pd => pd.ID == property.PropertyDefinitionID);
                if (pd?.ItemTypeReference != null)
                {
                    blockContentType = _contentTypeRepository.Load(pd.ItemTypeReference.GUID);
                }
            }
            if (blockContentType == null)
            {
                _logger.LogWarning(
                    "No content type found for block list property '{PropertyName}' on content {ContentGuid}",
                    propertyName, contentGuid);
                _propertyError = $"Property '{propertyName}' references an unknown block type.";
                return false;
            }
        }

        // Properly typed generic list for PropertyList<T>.Value
        var typedList = (System.Collections.IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(elementType))!;

        foreach (var elem in items)
        {
            // JSON null is rejected for value-type elements. For reference-type elements it is
            // added as a null entry.
            if (elem.ValueKind == JsonValueKind.Null && elementType.IsValueType)
            {
                _logger.LogWarning("Null value is not allowed for non-nullable list element type {ElementType} in property '{PropertyName}' on content {ContentGuid}", elementType.Name, propertyName, contentGuid);
                _propertyError = $"Property '{propertyName}' does not allow null values. Expected elements of type {elementType.Name}.";
                return false;
            }

            var converted = ConvertListElement(elem, elementType, propertyName, contentGuid, blockContentType, depth);
            // A null result from non-null input means conversion failed. ConvertListElement has
            // usually set _propertyError, and the whole list is abandoned with the property
            // unchanged.
            if (converted == null && elem.ValueKind != JsonValueKind.Null)
            {
                return false;
            }

            typedList.Add(converted);
        }

        // The built list replaces the stored list entirely. Nothing is merged.
        property.Value = typedList;
        return true;
    }

    /// <summary>
    /// Converts a JsonElement to an instance of the given CLR type for list element creation.
    /// Handles LinkItem, ContentReference, Url, BlockData, and scalar types.
    /// Returns null and logs a warning if conversion fails.
    /// </summary>
    private object? ConvertListElement(JsonElement element, Type elementType, string propertyName, Guid contentGuid, ContentType? blockContentType = null, int depth = 0)
    {
        if (element.ValueKind == JsonValueKind.Null)
        {
            return null;
        }

        if (elementType == typeof(SpecializedLinkItem))
        {
            if (element.ValueKind != JsonValueKind.Object)
            {
                _logger.LogWarning("Expected object for LinkItem element in list property '{PropertyName}' on content {ContentGuid}, got {ValueKind}", propertyName, contentGuid, element.ValueKind);
                _propertyError = $"Property '{propertyName}' expects LinkItem objects with 'url' and 'text' fields.";
                return null;
            }

            var url = GetOptionalStringField(element, "url");
            var text = GetOptionalStringField(element, "text");

            if (string.IsNullOrEmpty(url))
            {
                _logger.LogWarning("LinkItem element missing required 'url' field in list property '{PropertyName}' on content {ContentGuid}", propertyName, contentGuid);
                _propertyError = $"LinkItem in property '{propertyName}' requires a 'url' field.";
                return null;
            }

            // Resolve cms:// content references to permanent links
            if (TryParseCmsContentGuid(url, out var urlContentGuid))
            {
                var urlPermanentLink = _permanentLinkMapper.Find(urlContentGuid);
                if (urlPermanentLink == null)
                {
                    _logger.LogWarning("Failed to resolve content reference '{Reference}' in LinkItem for list property '{PropertyName}' on content {ContentGuid}", url, propertyName, contentGuid);
                    _propertyError = $"Could not resolve internal content reference in LinkItem for property '{propertyName}'.";
                    return null;
                }
                url = PermanentLinkUtility.GetPermanentLinkVirtualPath(urlContentGuid, ".aspx");
            }

            return new SpecializedLinkItem
            {
                Href = url,
                Text = string.IsNullOrEmpty(text) ? url : text,
                Title = GetOptionalStringField(element, "title"),
                Target = GetOptionalStringField(element, "target")
            };
        }

        if (typeof(ContentReference).IsAssignableFrom(elementType))
        {
            if (element.ValueKind != JsonValueKind.String)
            {
                _logger.LogWarning("Expected string for ContentReference element in list property '{PropertyName}' on content {ContentGuid}, got {ValueKind}", propertyName, contentGuid, element.ValueKind);
                _propertyError = $"Property '{propertyName}' expects ContentReference strings in cms://content/{{guid}} format.";
                return null;
            }

            var strValue = element.GetString();
            if (string.IsNullOrEmpty(strValue))
            {
                _propertyError = $"Property '{propertyName}' contains an empty ContentReference value.";
                return null;
            }
            var resolvedRef = ResolveContentReference(strValue);
            if (resolvedRef == null)
            {
                _logger.LogWarning("Failed to resolve content reference '{Reference}' in list property '{PropertyName}' on content {ContentGuid}", strValue, propertyName, contentGuid);
                _propertyError = $"Could not resolve content reference '{strValue}' in property '{propertyName}'.";
                return null;
            }

            // Construct PageReference explicitly when the target type is PageReference.
            if (elementType == typeof(PageReference))
            {
                // Wraps the result so the list receives the exact element type it declares.
                return new PageReference(resolvedRef);
            }

            return resolvedRef;
        }

        if (elementType == typeof(Url))
        {
            if (element.ValueKind != JsonValueKind.String)
            {
                _logger.LogWarning("Expected string for Url element in list property '{PropertyName}' on content {ContentGuid}, got {ValueKind}", propertyName, contentGuid, element.ValueKind);
                _propertyError = $"Property '{propertyName}' expects URL strings.";
                return null;
            }

            var strValue = element.GetString();
            if (string.IsNullOrEmpty(strValue))
            {
                _propertyError = $"Property '{propertyName}' contains an empty URL value.";
                return null;
            }

            // Resolve cms:// content references to permanent links
            if (TryParseCmsContentGuid(strValue, out var urlContentGuid))
            {
                var urlPermanentLink = _permanentLinkMapper.Find(urlContentGuid);
                if (urlPermanentLink == null)
                {
                    _logger.LogWarning("Failed to resolve content reference '{Reference}' in Url list property '{PropertyName}' on content {ContentGuid}", strValue, propertyName, contentGuid);
                    _propertyError = $"Could not resolve internal content reference in Url for property '{propertyName}'.";
                    return null;
                }
                return new Url(PermanentLinkUtility.GetPermanentLinkVirtualPath(urlContentGuid, ".aspx"));
            }

            return new Url(strValue);
        }

        if (typeof(BlockData).IsAssignableFrom(elementType) && blockContentType != null)
        {
            // List elements share the depth limit with nested block objects, so block lists inside
            // blocks count as nesting.
            if (depth >= MaxBlockNestingDepth)
            {
                _logger.LogWarning("Block nesting depth exceeded for block element in list property '{PropertyName}' on content {ContentGuid}", propertyName, contentGuid);
                _propertyError = $"Block nesting depth limit exceeded for list property '{propertyName}'. Maximum nesting depth is {MaxBlockNestingDepth}.";
                return null;
            }

            if (element.ValueKind != JsonValueKind.Object)
            {
                _logger.LogWarning("Expected object for block element in list property '{PropertyName}' on content {ContentGuid}, got {ValueKind}", propertyName, contentGuid, element.ValueKind);
                _propertyError = $"Property '{propertyName}' expects block objects.";
                return null;
            }

            // Each element gets its own new block instance of the content type resolved by the
            // caller.
            var blockInstance = _blockPropertyFactory.Create(blockContentType.ID);
                // Members are handled the same way as a nested block object. Null clears, block
                // objects recurse and anything else goes through SetPropertyValue, all at depth+1.
                foreach (var nestedProp in element.EnumerateObject())
                {
                    var nestedPropertyData = blockInstance.Property[nestedProp.Name];
                    if (nestedPropertyData == null)
                    {
                        _logger.LogWarning(
                            "Property '{NestedName}' not found on block type '{BlockType}' in list property '{PropertyName}' on content {ContentGuid}",
                            nestedProp.Name, elementType.Name, propertyName, contentGuid);
                        _propertyError = $"Property '{nestedProp.Name}' does not exist on block type '{elementType.Name}' in list property '{propertyName}'.";
                        return null;
                    }

                    if (nestedProp.Value.ValueKind == JsonValueKind.Null)
                    {
                        nestedPropertyData.Value = null;
                        continue;
                    }
                    if (nestedProp.Value.ValueKind == JsonValueKind.Object && nestedPropertyData is IPropertyBlock)
                    {
                        if (!SetPropertyFromJsonObject(nestedPropertyData, nestedProp.Name, nestedProp.Value, contentGuid, depth + 1))
                        {
                            return null;
                        }
                        continue;
                    }
                    if (!SetPropertyValue(nestedPropertyData, nestedProp.Name, nestedProp.Value, contentGuid, depth + 1))
                    {
                        return null;
                    }
                }
            return blockInstance;
        }

        // Scalar fallback (string, int, bool, etc.).
        var converted = ConvertJsonElementToType(element, elementType);
        // This path sets the error message but still returns null, which the caller treats as a
        // failure.
        if (converted == null && element.ValueKind != JsonValueKind.Null)
        {
            _logger.LogWarning("Failed to convert array element to {ElementType} for list property '{PropertyName}' on content {ContentGuid}", elementType.Name, propertyName, contentGuid);
            _propertyError = $"Property '{propertyName}' contains a value that cannot be converted to {elementType.Name}.";
        }
        return converted;
    }

    /// <summary>
    /// Absent fields, JSON null and non-string values all read as "". For example, {"url": 5} gives
    /// "".
    /// </summary>
    private static string GetOptionalStringField(JsonElement element, string fieldName)
    {
        if (!element.TryGetProperty(fieldName, out var fieldElement))
        {
            return string.Empty;
        }

        return fieldElement.ValueKind == JsonValueKind.String
            ? fieldElement.GetString() ?? string.Empty
            : string.Empty;
    }

    // Accepts a field under either of two spellings. Conflicting values are a hard error,
    // because silently preferring one spelling would drop the other.
    private static string GetAliasedStringField(JsonElement element, string canonical, string alias, out string? error)
    {
        // Either spelling may be used. For example, displayName "A" with name "A" gives "A",
        // displayName "A" alone gives "A", and "A" against "B" is an error.
        error = null;
        var canonicalValue = GetOptionalStringField(element, canonical);
        var aliasValue = GetOptionalStringField(element, alias);

        if (canonicalValue.Length > 0 && aliasValue.Length > 0 && !string.Equals(canonicalValue, aliasValue, StringComparison.Ordinal))
        {
            error = $"Node '{DescribeNode(element)}' specifies conflicting '{alias}' and '{canonical}' " +
                    $"values ('{aliasValue}' vs '{canonicalValue}').";
            return string.Empty;
        }

        return canonicalValue.Length > 0 ? canonicalValue : aliasValue;
    }

    /// <summary>
    /// Labels nodes in error messages: displayName, then name, then "(unnamed)".
    /// </summary>
    private static string DescribeNode(JsonElement element)
    {
        var label = GetOptionalStringField(element, "displayName");
        if (label.Length == 0)
        {
            label = GetOptionalStringField(element, "name");
        }

        return label.Length > 0 ? label : "(unnamed)";
    }

    /// <summary>
    /// Reads the optional composition-node identity (key) from a node element.
    /// Accepts the UnstructuredData[key] designator — case-insensitive prefix, trimmed
    /// whitespace — or a bare key. Returns true with a null key when the node carries no key.
    /// </summary>
    private static bool TryParseNodeIdentity(JsonElement element, out string? key, out string? error)
    {
        // propertyBinding is tried before id. Examples: "UnstructuredData[abc]" and "
        // unstructureddata[ abc ] " give "abc", a bare "abc" gives "abc", and "Foo[abc]" and
        // "UnstructuredData[]" are errors.
        key = null;
        error = null;

        // The identity may be given as `propertyBinding` or `id`.
        var fieldName = "propertyBinding";
        var value = GetOptionalStringField(element, fieldName).Trim();
        if (value.Length == 0)
        {
            fieldName = "id";
            value = GetOptionalStringField(element, fieldName).Trim();
        }
        if (value.Length == 0)
        {
            return true;
        }

        // Without a bracket, the trimmed value is used as the key just as given.
        var open = value.IndexOf('[');
        if (open < 0)
        {
            key = value;
            return true;
        }

        // Looks like a designator: UnstructuredData[...]. Anything else with a bracket, or a
        // designator with an empty key, is rejected outright.
        var isDesignator = value.EndsWith(']') &&
            "UnstructuredData".AsSpan().Equals(value.AsSpan(0, open).Trim(), StringComparison.OrdinalIgnoreCase);
        var candidate = isDesignator
            ? value[(open + 1)..^1].Trim()
            : string.Empty;

        if (candidate.Length == 0)
        {
            error = $"Node '{DescribeNode(element)}' has a malformed '{fieldName}' value '{value}'. " +
                    "Expected the form 'UnstructuredData[<key>]'.";
            return false;
        }

        key = candidate;
        return true;
    }

    // The content type a node names, directly or on its 'component' object.
    private static string NamedContentType(JsonElement element)
    {
        // Used only to compare against an existing node's type. An empty result skips that
        // comparison.
        var direct = GetOptionalStringField(element, "contentType");
        if (direct.Length > 0)
        {
            return direct;
        }

        return element.TryGetProperty("component", out var component) && component.ValueKind == JsonValueKind.Object
            ? GetOptionalStringField(component, "contentType")
            : string.Empty;
    }

    // A node naming what to place or reuse — versus one whose only contribution is an identity.
    private static bool NodeNamesContent(JsonElement element)
    {
        // Decides only the wording of the unknown-key error. Either way the node is rejected.
        if (GetOptionalStringField(element, "contentType").Length > 0 ||
            GetOptionalStringField(element, "reference").Length > 0)
        {
            return true;
        }

        return element.TryGetProperty("component", out var component) && component.ValueKind == JsonValueKind.Object &&
               (GetOptionalStringField(component, "contentType").Length > 0 ||
                GetOptionalStringField(component, "reference").Length > 0);
    }

    /// <summary>
    /// Precedence is existing values first, then a top-level displayTemplateKey, then
    /// displaySettings. Settings given here replace the existing ones rather than merging with
    /// them.
    /// </summary>
    private static void ApplyNodeStyling(CompositionNode node, JsonElement nodeElement, CompositionNode? existing)
    {
        // Start from the existing node's own values, so switching content but not styling
        // keeps the node's layout.
        if (existing != null)
        {
            node.DisplayTemplateKey = existing.DisplayTemplateKey;
            node.DisplaySettings = new Dictionary<string, string>(existing.DisplaySettings, StringComparer.OrdinalIgnoreCase);
        }

        var displayTemplateKey = GetOptionalStringField(nodeElement, "displayTemplateKey");
        if (displayTemplateKey.Length > 0)
        {
            node.DisplayTemplateKey = displayTemplateKey;
        }

        // displaySettings may be flat, or nested as { displayTemplate, settings }.
        if (!nodeElement.TryGetProperty("displaySettings", out var explicitSettings) ||
            explicitSettings.ValueKind != JsonValueKind.Object ||
            !explicitSettings.EnumerateObject().Any())
        {
            return;
        }

        // Nested form: {"displaySettings":{"displayTemplate":"wide","settings":{"color":"red"}}}
        // sets the template "wide" and the settings {color: red}.
        var template = GetOptionalStringField(explicitSettings, "displayTemplate");
        var hasNestedSettings = explicitSettings.TryGetProperty("settings", out var nested) &&
                                nested.ValueKind == JsonValueKind.Object;

        if (template.Length > 0 || hasNestedSettings)
        {
            if (template.Length > 0)
            {
                node.DisplayTemplateKey = template;
            }
            if (hasNestedSettings)
            {
                node.DisplaySettings = ReadStringMap(nested);
            }
            return;
        }

        // Flat form: {"displaySettings":{"color":"red"}} replaces the settings map and keeps the
        // template. An empty object returns earlier and keeps everything.
        node.DisplaySettings = ReadStringMap(explicitSettings);
    }

    private static Dictionary<string, string> ReadStringMap(JsonElement element)
    {
        var result = new Dictionary<string, string>();
        foreach (var property in element.EnumerateObject())
        {
            // Non-string values are kept as raw JSON text. For example, 3 becomes "3" and true
            // becomes "true".
            result[property.Name] = property.Value.ValueKind == JsonValueKind.String
                ? property.Value.GetString() ?? string.Empty
                : property.Value.GetRawText();
        }
        return result;
    }

    /// <summary>
    /// Turns a stored list into plain values for output. A non-enumerable value gives an empty
    /// list, and depth is checked for each nested item.
    /// </summary>
    private List<object?> ReadListPropertyValues(object? value, string propertyTypeName, int depth = 0)
    {
        var values = new List<object?>();
        if (value is not IEnumerable enumerable)
        {
            return values;
        }

        foreach (var item in enumerable)
        {
            if (item == null)
            {
                values.Add(null);
            }
            else if (item is string or bool or int or long or double or float or decimal or System.DateTime or Guid)
            {
                values.Add(item);
            }
            else if (item is SpecializedLinkItem linkItem)
            {
                values.Add(new Dictionary<string, object?>
                {
                    ["url"] = linkItem.Href,
                    ["text"] = linkItem.Text,
                    ["title"] = linkItem.Title,
                    ["target"] = linkItem.Target
                });
            }
            else if (item is ContentArea nestedArea)
            {
                values.Add(depth + 1 < MaxBlockNestingDepth
                    ? ReadContentAreaItems(nestedArea, depth + 1)
                    : CreateTruncationMarker());
            }
            else if (item is ContentAreaItem areaItem)
            {
                values.Add(depth + 1 < MaxBlockNestingDepth
                    ? ReadContentAreaItem(areaItem, depth + 1)
                    : CreateTruncationMarker());
            }
            else if (item is BlockData nestedBlock)
            {
                values.Add(depth + 1 < MaxBlockNestingDepth
                    ? ReadProperties(nestedBlock.Property, depth + 1)
                    : CreateTruncationMarker());
            }
            else
            {
                // Unrepresented item type: fall back to its text, or mark it unrepresentable.
                values.Add(ReadFallbackValue(item, propertyTypeName));
            }
        }

        return values;
    }

    /// <summary>
    /// Converts a JsonElement to the specified CLR type using simple type coercion suitable
    /// for list scalar elements (string, int, bool, double, etc.).
    /// </summary>
    private static object? ConvertJsonElementToType(JsonElement element, Type targetType)
    {
        // Coercion is strict except for the string target. For example, 5 becomes "5" for a
        // string, but 1.5 for an int and "5" for an int both give null, which counts as failure.
        if (element.ValueKind == JsonValueKind.Null)
        {
            return null;
        }

        if (targetType == typeof(string))
        {
            return element.ValueKind == JsonValueKind.String ? element.GetString() : element.ToString();
        }

        if (targetType == typeof(bool))
        {
            return element.ValueKind is JsonValueKind.True or JsonValueKind.False ? element.GetBoolean() : null;
        }

        if (targetType == typeof(System.DateTime))
        {
            // Parses with the current culture and RoundtripKind, so an ISO string with Z or an
            // offset keeps its kind.
            return element.ValueKind == JsonValueKind.String && System.DateTime.TryParse(element.GetString(), null, System.Globalization.DateTimeStyles.RoundtripKind, out var dt) ? dt : null;
        }

        if (element.ValueKind != JsonValueKind.Number)
        {
            return null;
        }

        if (targetType == typeof(int))
        {
            return element.TryGetInt32(out var intVal) ? intVal : null;
        }

        if (targetType == typeof(long))
        {
            return element.TryGetInt64(out var longVal) ? longVal : null;
        }

        if (targetType == typeof(double))
        {
            return element.TryGetDouble(out var doubleVal) ? doubleVal : null;
        }

        if (targetType == typeof(float))
        {
            return element.TryGetSingle(out var floatVal) ? floatVal : null;
        }

        if (targetType == typeof(decimal))
        {
            return element.TryGetDecimal(out var decimalVal) ? decimalVal : null;
        }

        return null;
    }

    /// <summary>
    /// Builds a name-to-value map for output. Metadata properties are skipped, and nested areas,
    /// area items and blocks are read recursively until the depth cap.
    /// </summary>
    private Dictionary<string, object?> ReadProperties(PropertyDataCollection properties, int depth)
    {
        var values = new Dictionary<string, object?>();

        foreach (var property in properties)
        {
            if (property.IsMetaData)
            {
                continue;
            }

            if (property.Value is null)
            {
                values[property.Name] = null;
            }
            else if (property.Value is string or bool or int or long or double or float or decimal or System.DateTime or Guid)
            {
                values[property.Name] = property.Value;
            }
            else if (property.Value is ContentArea contentArea)
            {
                values[property.Name] = depth + 1 < MaxBlockNestingDepth
                    ? ReadContentAreaItems(contentArea, depth + 1)
                    : CreateTruncationMarker();
            }
            else if (property.Value is ContentAreaItem areaItem)
            {
                values[property.Name] = depth + 1 < MaxBlockNestingDepth
                    ? ReadContentAreaItem(areaItem, depth + 1)
                    : CreateTruncationMarker();
            }
            else if (property.Value is BlockData nestedBlock)
            {
                // Guard: skip nested block serialization when we've reached the depth limit.
                if (depth + 1 >= MaxBlockNestingDepth)
                {
                    values[property.Name] = CreateTruncationMarker();
                    continue;
                }

                var nested = ReadProperties(nestedBlock.Property, depth + 1);
                // A nested block with no non-metadata properties is left out of the output
                // entirely.
                if (nested.Count > 0)
                {
                    values[property.Name] = nested;
                }
            }
            else if (property is PropertyList || property is PropertyCollection)
            {
                // Lists are read at the same depth. ReadListPropertyValues adds one for each
                // nested item.
                values[property.Name] = ReadListPropertyValues(property.Value, property.GetType().Name, depth);
            }
            else
            {
                // Fallback: the value's text, or an unrepresentable marker when that text is
                // only the type name.
                values[property.Name] = ReadFallbackValue(property.Value, property.GetType().Name);
            }
        }

        return values;
    }

    /// <summary>
    /// Reads all items in a content area. Items may be inline block instances or shared library blocks.
    /// </summary>
    private List<object?> ReadContentAreaItems(ContentArea contentArea, int depth)
    {
        // Null entries in the area are skipped, so the output can be shorter than the stored item
        // count.
        var items = new List<object?>();
        foreach (var item in contentArea.Items)
        {
            if (item != null)
            {
                items.Add(ReadContentAreaItem(item, depth));
            }
        }
        return items;
    }

    /// <summary>
    /// Reads a single content area item, distinguishing inline blocks from shared library blocks.
    /// </summary>
    private Dictionary<string, object?> ReadContentAreaItem(ContentAreaItem item, int depth)
    {
        if (item.InlineBlock is null)
        {
            return ReadSharedAreaItem(item, depth);
        }

        return ReadInlineAreaItem(item, item.InlineBlock, depth);
    }

    /// <summary>
    /// Reads a shared content area item: its reference and, when readable, the referenced
    /// content's type, name and properties.
    /// </summary>
    private Dictionary<string, object?> ReadSharedAreaItem(ContentAreaItem item, int depth)
    {
        // Fills a missing GUID from the link or a missing link from the GUID, so either stored
        // form can be read.
        var contentGuid = item.ContentGuid;
        var contentLink = item.ContentLink;
        if (contentGuid == Guid.Empty && !ContentReference.IsNullOrEmpty(contentLink))
        {
            contentGuid = _permanentLinkMapper.Find(contentLink)?.Guid ?? Guid.Empty;
        }
        else if (ContentReference.IsNullOrEmpty(contentLink) && contentGuid != Guid.Empty)
        {
            contentLink = _permanentLinkMapper.Find(contentGuid)?.ContentReference;
        }

        var result = new Dictionary<string, object?>
        {
            ["reference"] = contentGuid == Guid.Empty ? null : $"cms://content/{contentGuid}",
            ["inline"] = false
        };

        IContent? content = null;
        if (!ContentReference.IsNullOrEmpty(contentLink))
        {
            // TryGet leaves content null when the item cannot be loaded, and that is reported as
            // unresolvable.
            _contentRepository.TryGet<IContent>(contentLink, out content);
        }

        // Missing or unreadable content exposes only the reference and the flag, so no properties
        // leak without read access.
        if (content == null || !HasReadAccess(content))
        {
            result["unresolvable"] = true;
            return result;
        }

        result["contentType"] = _contentTypeRepository.Load(content.ContentTypeID)?.Name;
        result["displayName"] = content.Name;
        result["properties"] = depth + 1 < MaxBlockNestingDepth
            ? ReadProperties(content.Property, depth + 1)
            : CreateTruncationMarker();
        return result;
    }

    /// <summary>
    /// Reads an inline content area block, flattening its block key and display name.
    /// </summary>
    private Dictionary<string, object?> ReadInlineAreaItem(ContentAreaItem item, BlockData inlineBlock, int depth)
    {
        // The block key and display name come back out of the RenderSettings entries written by
        // TryCreateInlineAreaItem.
        var renderSettings = item.RenderSettings;
        renderSettings.TryGetValue(InlineBlockIdRenderSetting, out var key);
        renderSettings.TryGetValue(InlineBlockNameRenderSetting, out var displayName);

        return new Dictionary<string, object?>
        {
            ["key"] = string.IsNullOrEmpty(key) ? null : key,
            ["inline"] = true,
            ["contentType"] = _contentTypeRepository.Load(inlineBlock.ContentTypeID)?.Name,
            ["displayName"] = string.IsNullOrEmpty(displayName) ? null : displayName,
            ["properties"] = depth + 1 < MaxBlockNestingDepth
                ? ReadProperties(inlineBlock.Property, depth + 1)
                : CreateTruncationMarker()
        };
    }

    /// <summary>
    /// A ToString that returns the type's full name is the default object text. In that case a
    /// marker naming the property type is returned instead of that name.
    /// </summary>
    private static object ReadFallbackValue(object value, string propertyTypeName)
    {
        var text = value.ToString();
        if (text == null || string.Equals(text, value.GetType().ToString(), StringComparison.Ordinal))
        {
            return new Dictionary<string, object?>
            {
                ["unrepresentable"] = true,
                ["propertyType"] = propertyTypeName
            };
        }

        return text;
    }

    private static Dictionary<string, object?> CreateTruncationMarker()
    {
        return new Dictionary<string, object?>
        {
            ["truncated"] = true,
            ["reason"] = $"Maximum block nesting depth of {MaxBlockNestingDepth} reached."
        };
    }

    private ContentReference? ResolveContentReference(string cmsUri)
    {
        // Non-cms strings and malformed GUIDs give null. So do GUIDs with no permanent link.
        if (!TryParseCmsContentGuid(cmsUri, out var contentGuid))
        {
            return null;
        }

        return _permanentLinkMapper.Find(contentGuid)?.ContentReference;
    }

    private static bool TryParseCmsContentGuid(string cmsUri, out Guid guid)
    {
        guid = default;
        if (!cmsUri.StartsWith("cms://content/", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        var rest = cmsUri.Substring("cms://content/".Length);
        var end = rest.IndexOfAny(new[] { '?', '#' });
        return Guid.TryParse(end >= 0 ? rest.Substring(0, end) : rest, out guid);
    }

    /// <summary>
    /// Builds a composition from the JSON node tree and writes it to the experience.
    /// Returns an error message, or null on success.
    /// </summary>
    private string? ApplyComposition(IContent content, JsonElement compositionJson, bool allowNodeRemoval, out CompositionChangeSummary? changes)
    {
        // The experience content object is not touched until Populate, so any error returned
        // earlier leaves it as it was.
        changes = null;

        if (content is not ExperienceData experienceData)
        {
            return "Composition can only be applied to Experience content types.";
        }

        if (!compositionJson.TryGetProperty("nodes", out var nodesElement) || nodesElement.ValueKind != JsonValueKind.Array)
        {
            return "Composition JSON must contain a 'nodes' array.";
        }

        // State is reset and the stored layout is indexed before any node is read. Keys are
        // resolved against that index.
        _existingCompositionUnreadable = false;
        _existingCompositionNodes = IndexExistingComposition(experienceData);
        _consumedNodeKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        var composition = new Composition();
        foreach (var nodeElement in nodesElement.EnumerateArray())
        {
            if (nodeElement.ValueKind != JsonValueKind.Object)
            {
                return "Each composition node must be a JSON object.";
            }

            // Nodes may state their type as "nodeType" or "type". Only "section" and "component"
            // are accepted at the top level.
            var nodeType = GetAliasedStringField(nodeElement, "nodeType", "type", out var typeError);
            if (typeError != null)
            {
                return typeError;
            }

            var identityError = ResolveNodeIdentity(nodeElement, out var key, out var existing);
            if (identityError != null)
            {
                return identityError;
            }

            string? error;
            if (nodeType == "section")
            {
                error = AddSectionToComposition(composition, nodeElement, key, existing);
            }
            else if (nodeType == "component")
            {
                error = AddTopLevelComponent(composition, nodeElement, key, existing);
            }
            else
            {
                return $"Top-level composition nodes must be 'section' or 'component', got '{nodeType}'.";
            }

            if (error != null)
            {
                return error;
            }
        }

        // Runs after every node, so all reused and copied keys have been claimed before removals
        // are computed.
        var removalError = CheckForNodeRemoval(nodesElement, allowNodeRemoval);
        if (removalError != null)
        {
            return removalError;
        }

        // Writes the built layout onto the experience in memory. Saving is left to the caller.
        _compositionMapper.Populate(experienceData, composition);

        var kept = _consumedNodeKeys.Count;
        // Every claimed key belongs to an existing node, so kept counts reused nodes. For example,
        // 5 stored nodes and a new tree of 6 nodes reusing 4 keys give 2 added, 1 removed and 4
        // kept.
        changes = new CompositionChangeSummary(CountNodes(composition) - kept, _existingCompositionNodes.Count - kept, kept);
        return null;
    }

    /// <summary>
    /// Order of checks: allowed removal, an unreadable layout, no stored nodes, an empty node list,
    /// then a list of stored keys never claimed.
    /// </summary>
    private string? CheckForNodeRemoval(JsonElement nodesElement, bool allowNodeRemoval)
    {
        if (allowNodeRemoval)
        {
            return null;
        }

        if (_existingCompositionUnreadable)
        {
            return "The composition currently stored on this experience could not be read, so it is not possible to tell what this write would remove. Set AllowNodeRemoval to true to write anyway.";
        }

        if (_existingCompositionNodes.Count == 0)
        {
            return null;
        }

        if (nodesElement.GetArrayLength() == 0)
        {
            return $"An empty composition would remove all {_existingCompositionNodes.Count} node(s) on this " +
                   "experience. If you meant to clear the page, set AllowNodeRemoval to true. If you meant to leave the layout alone, omit 'Composition' entirely.";
        }

        var removed = _existingCompositionNodes
            .Where(entry => !_consumedNodeKeys.Contains(entry.Key))
            .ToList();
        if (removed.Count == 0)
        {
            return null;
        }

        // At most ten removed nodes are named. For example, 13 removals list ten followed by ",
        // and 3 more".
        const int maxListedNodes = 10;
        var listed = string.Join(", ", removed
            .Take(maxListedNodes)
            .Select(entry => (entry.Value.Name ?? "(unnamed)") + " (" + entry.Key + ")"));
        if (removed.Count > maxListedNodes)
        {
            listed += $", and {removed.Count - maxListedNodes} more";
        }

        return $"This composition would remove {removed.Count} node(s) currently on this experience: {listed}. " +
               "These nodes and their content stay in the CMS but would be detached from this experience. If that is intended, set AllowNodeRemoval to true. Otherwise include them in 'nodes', or omit 'nodes' on their parent to keep its children.";
    }

    /// <summary>
    /// Counts every descendant but not the parent itself, so a composition holding one section with
    /// one row counts 2.
    /// </summary>
    private static int CountNodes(StructureNode parent)
    {
        var count = 0;
        foreach (var node in parent.Nodes)
        {
            count++;
            if (node is StructureNode structureNode)
            {
                count += CountNodes(structureNode);
            }
        }
        return count;
    }

    /// <summary>
    /// Indexes the experience's current composition nodes by key. When the composition cannot be
    /// read, the index is empty and the composition is flagged as unreadable.
    /// </summary>
    private Dictionary<string, CompositionNode> IndexExistingComposition(ExperienceData experienceData)
    {
        // Keys compare case-insensitively. TryAdd keeps the first node found for a key, and nodes
        // without a key are not indexed.
        var index = new Dictionary<string, CompositionNode>(StringComparer.OrdinalIgnoreCase);

        void AddToIndex(StructureNode parent)
        {
            foreach (var node in parent.Nodes)
            {
                if (!string.IsNullOrEmpty(node.Key))
                {
                    index.TryAdd(node.Key, node);
                }
                if (node is StructureNode structureNode)
                {
                    AddToIndex(structureNode);
                }
            }
        }

        Composition? composition;
        try
        {
            composition = _compositionMapper.ToComposition(experienceData, false);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to read the existing composition for content {ContentLink}", experienceData.ContentLink);
            _existingCompositionUnreadable = true;
            return index;
        }

        if (composition != null)
        {
            AddToIndex(composition);
        }

        return index;
    }

    /// <summary>
    /// Resolves a node's key against the existing composition. Returns an error message, or null.
    /// </summary>
    private string? ResolveNodeIdentity(JsonElement element, out string? key, out CompositionNode? existing)
    {
        // A key is claimed before the existence check, so repeated keys fail even when unknown.
        // Keys must already exist, so new nodes omit the key and get a fresh GUID key.
        existing = null;
        if (!TryParseNodeIdentity(element, out key, out var error))
        {
            return error;
        }

        if (key == null)
        {
            return null;
        }

        if (!_consumedNodeKeys.Add(key))
        {
            return "Composition uses key '" + key + "' more than once.";
        }

        if (_existingCompositionNodes.TryGetValue(key, out existing))
        {
            var namedType = NamedContentType(element);
            // The type check runs only when both the node and the stored node name a type. Names
            // compare case-insensitively.
            if (namedType.Length > 0 && existing.Type?.Length > 0 &&
                !string.Equals(namedType, existing.Type, StringComparison.OrdinalIgnoreCase))
            {
                return $"Node '{DescribeNode(element)}' references key '{key}', which holds content of type " +
                       $"'{existing.Type}', not '{namedType}'.";
            }
            return null;
        }

        var description = DescribeNode(element);
        if (!NodeNamesContent(element))
        {
            return $"Node '{description}' references key '{key}', which does not exist in this experience, and names no content type.";
        }

        return $"Node '{description}' references key '{key}', which does not exist in this experience.";
    }

    /// <summary>
    /// Returns null for new nodes. An existing node matches only if it is a plain structure node
    /// (not a section) whose NodeType equals the expected row or column type.
    /// </summary>
    private static string? DescribeNodeTypeMismatch(JsonElement element, string? key, CompositionNode? existing, string expectedNodeType)
    {
        if (existing == null)
        {
            return null;
        }

        if (existing is StructureNode && existing is not SectionNode &&
            string.Equals(existing.NodeType, expectedNodeType, StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        return $"Node '{DescribeNode(element)}' references key '{key}', " +
               $"which is not a {expectedNodeType} in this experience.";
    }

    private static SectionNode CreateSectionNode(SectionData data, string name, string? key)
    {
        // A missing key gets a fresh GUID, which counts the node as added in the change summary.
        return new SectionNode
        {
            Name = name,
            SectionData = data,
            Key = key ?? Guid.NewGuid().ToString()
        };
    }

    private static StructureNode CreateStructureNode(string nodeType, string name, string? key)
    {
        return new StructureNode
        {
            Name = name,
            NodeType = nodeType,
            Key = key ?? Guid.NewGuid().ToString()
        };
    }

    private static ComponentNode CreateComponentNode(BlockData component, string name, string? key)
    {
        var node = new ComponentNode
        {
            Name = name,
            Component = component,
            Key = key ?? Guid.NewGuid().ToString()
        };
        // NodeType is set after construction so component nodes always carry "component".
        node.NodeType = "component";
        return node;
    }

    /// <summary>
    /// Deep-copies an existing node, with writable clones of its data, so it can be written back.
    /// </summary>
    private static CompositionNode CloneNodeForWrite(CompositionNode node)
    {
        // Deep-copies a stored node for reuse. It keeps key, name, styling and children, and takes
        // writable clones of section and component data.
        CompositionNode clone = node switch
        {
            SectionNode section => CreateSectionNode(section.SectionData.CreateWritableClone(), section.Name ?? "section", section.Key),
            ComponentNode component => CreateComponentNode(component.Component.CreateWritableClone(), component.Name ?? "component", component.Key),
            _ => CreateStructureNode(node.NodeType, node.Name, node.Key)
        };

        clone.DisplayTemplateKey = node.DisplayTemplateKey;
        clone.DisplaySettings = new Dictionary<string, string>(node.DisplaySettings, StringComparer.OrdinalIgnoreCase);

        if (node is StructureNode structureNode && clone is StructureNode structureClone)
        {
            foreach (var child in structureNode.Nodes)
            {
                structureClone.Nodes.Add(CloneNodeForWrite(child));
            }
        }

        return clone;
    }

    /// <summary>
    /// Keeps an existing node's children when the caller omitted 'nodes'.
    /// </summary>
    private string? CopyExistingChildren(StructureNode target, CompositionNode? existing)
    {
        // Runs when a node omits "nodes". Existing children are copied, and their keys are claimed
        // so they do not count as removed.
        if (existing is not StructureNode existingStructure)
        {
            return null;
        }

        foreach (var child in existingStructure.Nodes)
        {
            var clone = CloneNodeForWrite(child);
            // A copied key that the JSON also names elsewhere produces a duplicate-key error,
            // whichever comes first.
            var error = ConsumeSubtreeKeys(clone);
            if (error != null)
            {
                return error;
            }
            target.Nodes.Add(clone);
        }

        return null;
    }

    private string? ConsumeSubtreeKeys(CompositionNode node)
    {
        // Walks the whole subtree, so every descendant key counts as kept.
        if (!string.IsNullOrEmpty(node.Key) && !_consumedNodeKeys.Add(node.Key))
        {
            return "Composition uses key '" + node.Key + "' more than once.";
        }

        if (node is StructureNode structureNode)
        {
            foreach (var child in structureNode.Nodes)
            {
                var error = ConsumeSubtreeKeys(child);
                if (error != null)
                {
                    return error;
                }
            }
        }

        return null;
    }

    private string? AddSectionToComposition(Composition composition, JsonElement element, string? key, CompositionNode? existing)
    {
        // Content comes from the node's own contentType or reference. Only when both are absent is
        // the nested component object read.
        var reference = GetOptionalStringField(element, "reference");
        var contentTypeName = GetOptionalStringField(element, "contentType");
        JsonElement componentElement = default;
        if (string.IsNullOrEmpty(contentTypeName) && string.IsNullOrEmpty(reference) &&
            element.TryGetProperty("component", out componentElement) && componentElement.ValueKind == JsonValueKind.Object)
        {
            contentTypeName = GetOptionalStringField(componentElement, "contentType");
            reference = GetOptionalStringField(componentElement, "reference");
        }

        if (!string.IsNullOrEmpty(reference) && !string.IsNullOrEmpty(contentTypeName))
        {
            return "Section node must specify either 'contentType' or 'reference', not both.";
        }

        BlockData block;
        // A shared section is copied into a new inline block. Null source values are skipped, so
        // the new block keeps its defaults for those.
        if (!string.IsNullOrEmpty(reference))
        {
            var contentLink = ResolveContentReference(reference);
            if (contentLink == null)
            {
                return "Failed to resolve section reference '" + reference + "'.";
            }

            IContent sectionContent;
            try
            {
                sectionContent = _contentRepository.Get<IContent>(contentLink);
            }
            catch (ContentNotFoundException)
            {
                return "Section content '" + reference + "' not found.";
            }
            catch (EPiServer.Core.AccessDeniedException)
            {
                return "Access denied to section content '" + reference + "'.";
            }

            if (!HasReadAccess(sectionContent))
            {
                return "Access denied to section content '" + reference + "'.";
            }

            var sectionType = _contentTypeRepository.Load(sectionContent.ContentTypeID);
            if (sectionType == null || !sectionType.CompositionBehaviors.Contains(CompositionBehavior.SectionEnabled))
            {
                return "Section reference '" + reference + "' does not point to a section block.";
            }

            if (sectionContent is not BlockData sourceBlock)
            {
                return "Section reference '" + reference + "' does not point to a block.";
            }

            contentTypeName = sectionType.Name;
            try
            {
                block = _blockPropertyFactory.Create(sectionContent.ContentTypeID);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to create inline block for section content type {ContentTypeId}", sectionContent.ContentTypeID);
                return "Failed to create inline block for section '" + reference + "'.";
            }

            // Copy the shared section's values onto the inline instance.
            foreach (var sourceProperty in sourceBlock.Property.Where(p => !p.IsMetaData))
            {
                var targetProperty = block.Property[sourceProperty.Name];
                if (targetProperty != null && sourceProperty.Value != null)
                {
                    targetProperty.Value = sourceProperty.Value;
                }
            }
        }
        else if (!string.IsNullOrEmpty(contentTypeName))
        {
            var sectionType = _contentTypeRepository.Load(contentTypeName);
            if (sectionType == null)
            {
                return "Section content type '" + contentTypeName + "' does not exist.";
            }

            if (!sectionType.CompositionBehaviors.Contains(CompositionBehavior.SectionEnabled))
            {
                return "Content type '" + contentTypeName + "' is not a section type.";
            }

            try
            {
                block = _blockPropertyFactory.Create(sectionType.ID);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to instantiate section content type '{ContentTypeName}'", contentTypeName);
                return "Content type '" + contentTypeName + "' could not be instantiated as a section.";
            }
        }
        else if (existing is SectionNode existingSection)
        {
            // With no content named, a stored section under the same key is reused with its data
            // cloned.
            block = existingSection.SectionData.CreateWritableClone();
        }
        else if (existing != null)
        {
            return $"Node '{DescribeNode(element)}' references key '{key}', which is not a section in this experience.";
        }
        else
        {
            return "Section node must specify either a 'contentType' or a 'reference'.";
        }

        // default(JsonElement) has ValueKind Undefined, so 'properties' are read from the node
        // itself unless the component object was used above.
        var propertiesSource = componentElement.ValueKind == JsonValueKind.Object ? componentElement : element;
        var blockError = SetBlockPropertiesFromJson(block, propertiesSource, contentTypeName);
        if (blockError != null)
        {
            return blockError;
        }

        var displayName = GetAliasedStringField(element, "displayName", "name", out var nameError);
        if (nameError != null)
        {
            return nameError;
        }

        // Name precedence: the explicit name, then the stored node's name, then the content type
        // name, then "section".
        var name = !string.IsNullOrEmpty(displayName)
            ? displayName
            : !string.IsNullOrEmpty(existing?.Name)
                ? existing!.Name
                : !string.IsNullOrEmpty(contentTypeName)
                    ? contentTypeName
                    : (block as IContent)?.Name ?? "section";

        // A section-enabled block that is not SectionData becomes a top-level component node and
        // cannot take rows.
        if (block is not SectionData sectionData)
        {
            if (element.TryGetProperty("nodes", out var childNodes) && childNodes.ValueKind == JsonValueKind.Array && childNodes.GetArrayLength() > 0)
            {
                return "Child nodes (rows/columns) are not supported for non-SectionData section types. Use a SectionData-based content type to add rows and columns.";
            }

            var componentNode = CreateComponentNode(block, name, key);
            ApplyNodeStyling(componentNode, element, existing);
            composition.Nodes.Add(componentNode);
            return null;
        }

        var sectionNode = CreateSectionNode(sectionData, name, key);
        composition.Nodes.Add(sectionNode);
        ApplyNodeStyling(sectionNode, element, existing);

        // An absent "nodes" keeps the stored children. An empty array drops them, which counts as
        // removal.
        if (!element.TryGetProperty("nodes", out var nodes))
        {
            return CopyExistingChildren(sectionNode, existing);
        }

        if (nodes.ValueKind != JsonValueKind.Array)
        {
            return "Section node property 'nodes' must be an array.";
        }

        foreach (var child in nodes.EnumerateArray())
        {
            var error = AddChildNode(sectionNode, child);
            if (error != null)
            {
                return error;
            }
        }

        return null;
    }

    private string? AddTopLevelComponent(Composition composition, JsonElement element, string? key, CompositionNode? existing)
    {
        // Any "nodes" field, even an empty array, is rejected for top-level components.
        if (element.TryGetProperty("nodes", out _))
        {
            return "Top-level component nodes cannot contain child nodes.";
        }

        var displayName = GetAliasedStringField(element, "displayName", "name", out var nameError);
        if (nameError != null)
        {
            return nameError;
        }

        // A component object must name exactly one of contentType or reference.
        if (element.TryGetProperty("component", out var componentObj) && componentObj.ValueKind == JsonValueKind.Object)
        {
            var contentTypeName = GetOptionalStringField(componentObj, "contentType");
            var componentReference = GetOptionalStringField(componentObj, "reference");
            if (!string.IsNullOrEmpty(contentTypeName) && !string.IsNullOrEmpty(componentReference))
            {
                return "Component 'component' object must specify either 'contentType' or 'reference', not both.";
            }

            if (!string.IsNullOrEmpty(contentTypeName))
            {
                return AddInlineTopLevelComponent(composition, componentObj, contentTypeName, displayName, element, key, existing);
            }

            if (!string.IsNullOrEmpty(componentReference))
            {
                return AddReferencedTopLevelComponent(composition, componentReference, displayName, element, key, existing, componentObj);
            }

            return "Component 'component' object must specify either 'contentType' or 'reference'.";
        }

        var reference = GetOptionalStringField(element, "reference");
        if (!string.IsNullOrEmpty(reference))
        {
            return AddReferencedTopLevelComponent(composition, reference, displayName, element, key, existing);
        }

        // With nothing named, the stored component under this key is reused and only its name and
        // styling can change.
        if (existing is ComponentNode existingComponent)
        {
            var node = CreateComponentNode(
                existingComponent.Component.CreateWritableClone(),
                !string.IsNullOrEmpty(displayName) ? displayName : existingComponent.Name ?? "component",
                key);
            ApplyNodeStyling(node, element, existing);
            composition.Nodes.Add(node);
            return null;
        }

        if (existing != null)
        {
            return $"Node '{DescribeNode(element)}' references key '{key}', which is not a component in this experience.";
        }

        return "Top-level component node must specify a 'component' object or a 'reference' field.";
    }

    /// <summary>
    /// Unlike components inside columns, top-level ones must be section-enabled. Values are copied
    /// from the shared block, then overridden from the component object's 'properties'.
    /// </summary>
    private string? AddReferencedTopLevelComponent(Composition composition, string reference, string name, JsonElement nodeElement, string? key, CompositionNode? existing, JsonElement? componentObj = null)
    {
        var contentLink = ResolveContentReference(reference);
        if (contentLink == null)
        {
            return "Failed to resolve component reference '" + reference + "'.";
        }

        IContent componentContent;
        try
        {
            componentContent = _contentRepository.Get<IContent>(contentLink);
        }
        catch (ContentNotFoundException)
        {
            return "Component content '" + reference + "' not found.";
        }
        catch (EPiServer.Core.AccessDeniedException)
        {
            return "Access denied to component content '" + reference + "'.";
        }

        if (!HasReadAccess(componentContent))
        {
            return "Access denied to component content '" + reference + "'.";
        }

        if (componentContent is not BlockData sourceBlock)
        {
            return "Component reference '" + reference + "' does not point to a block.";
        }

        var componentType = _contentTypeRepository.Load(componentContent.ContentTypeID);
        if (componentType == null || !componentType.CompositionBehaviors.Contains(CompositionBehavior.SectionEnabled))
        {
            return "Component reference '" + reference + "' does not point to a section-enabled block.";
        }

        BlockData block;
        try
        {
            block = _blockPropertyFactory.Create(componentContent.ContentTypeID);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to create inline block for content type {ContentTypeId}", componentContent.ContentTypeID);
            return "Failed to create inline block for component '" + reference + "'.";
        }

        // Copy the shared block's values onto the inline instance.
        foreach (var sourceProperty in sourceBlock.Property.Where(p => !p.IsMetaData))
        {
            var targetProperty = block.Property[sourceProperty.Name];
            if (targetProperty != null && sourceProperty.Value != null)
            {
                targetProperty.Value = sourceProperty.Value;
            }
        }

        // A flat 'reference' passes no component object, so the copied values are kept as they
        // are.
        if (componentObj.HasValue)
        {
            var blockError = SetBlockPropertiesFromJson(block, componentObj.Value, componentType.Name);
            if (blockError != null)
            {
                return blockError;
            }
        }

        // Without a name, the referenced content's own name is used.
        var node = CreateComponentNode(block, !string.IsNullOrEmpty(name) ? name : componentContent.Name ?? "component", key);
        ApplyNodeStyling(node, nodeElement, existing);
        composition.Nodes.Add(node);
        return null;
    }

    private string? AddInlineTopLevelComponent(Composition composition, JsonElement componentObj, string contentTypeName, string name, JsonElement nodeElement, string? key, CompositionNode? existing)
    {
        // Creates a new section-enabled block of the named type and applies 'properties' from the
        // component object.
        var contentType = _contentTypeRepository.Load(contentTypeName);
        if (contentType == null)
        {
            return "Component content type '" + contentTypeName + "' does not exist.";
        }

        if (!contentType.CompositionBehaviors.Contains(CompositionBehavior.SectionEnabled))
        {
            return "Content type '" + contentTypeName + "' is not section-enabled. Only section-enabled blocks can be added as top-level components.";
        }

        BlockData block;
        try
        {
            block = _blockPropertyFactory.Create(contentType.ID);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to create inline block for content type '{ContentTypeName}'", contentTypeName);
            return "Failed to create inline block for component type '" + contentTypeName + "'.";
        }

        var blockError = SetBlockPropertiesFromJson(block, componentObj, contentTypeName);
        if (blockError != null)
        {
            return blockError;
        }

        var node = CreateComponentNode(block, string.IsNullOrEmpty(name) ? contentTypeName : name, key);
        ApplyNodeStyling(node, nodeElement, existing);
        composition.Nodes.Add(node);
        return null;
    }

    /// <summary>
    /// Adds a row, column or component under <paramref name="parent"/>, following the
    /// section → row → column → component structure.
    /// </summary>
    private string? AddChildNode(StructureNode parent, JsonElement element)
    {
        // Handles one child node and recurses into its own "nodes". Rows go only directly under
        // sections. Columns and components go anywhere except directly under a section.
        if (element.ValueKind != JsonValueKind.Object)
        {
            return "Each node in 'nodes' must be a JSON object.";
        }

        var nodeType = GetAliasedStringField(element, "nodeType", "type", out var typeError);
        if (typeError != null)
        {
            return typeError;
        }

        var displayName = GetAliasedStringField(element, "displayName", "name", out var nameError);
        if (nameError != null)
        {
            return nameError;
        }

        var identityError = ResolveNodeIdentity(element, out var key, out var existing);
        if (identityError != null)
        {
            return identityError;
        }

        // Name precedence: the explicit name, then the stored node's name, then the node type.
        var name = !string.IsNullOrEmpty(displayName) ? displayName : existing?.Name ?? nodeType;

        switch (nodeType)
        {
            case "row":
            {
                if (parent is not SectionNode)
                {
                    return "Rows can only be added directly to sections.";
                }

                var mismatch = DescribeNodeTypeMismatch(element, key, existing, LayoutStructureType.Row);
                if (mismatch != null)
                {
                    return mismatch;
                }

                var row = CreateStructureNode(LayoutStructureType.Row, name, key);
                parent.Nodes.Add(row);
                ApplyNodeStyling(row, element, existing);

                if (!element.TryGetProperty("nodes", out var rowNodes))
                {
                    return CopyExistingChildren(row, existing);
                }

                if (rowNodes.ValueKind != JsonValueKind.Array)
                {
                    return "Row node property 'nodes' must be an array.";
                }

                foreach (var child in rowNodes.EnumerateArray())
                {
                    var error = AddChildNode(row, child);
                    if (error != null)
                    {
                        return error;
                    }
                }

                return null;
            }

            case "column":
            {
                if (parent is SectionNode)
                {
                    return "Columns cannot be added directly to sections. Use the structure: section → row → column.";
                }

                var mismatch = DescribeNodeTypeMismatch(element, key, existing, LayoutStructureType.Column);
                if (mismatch != null)
                {
                    return mismatch;
                }

                var column = CreateStructureNode(LayoutStructureType.Column, name, key);
                parent.Nodes.Add(column);
                ApplyNodeStyling(column, element, existing);

                if (!element.TryGetProperty("nodes", out var columnNodes))
                {
                    // The same rule applies to columns: an absent "nodes" keeps the stored
                    // children.
                    return CopyExistingChildren(column, existing);
                }

                if (columnNodes.ValueKind != JsonValueKind.Array)
                {
                    return "Column node property 'nodes' must be an array.";
                }

                foreach (var child in columnNodes.EnumerateArray())
                {
                    var error = AddChildNode(column, child);
                    if (error != null)
                    {
                        return error;
                    }
                }

                return null;
            }

            case "component":
            {
                if (parent is SectionNode)
                {
                    return "Components cannot be added directly to sections. Use the structure: section → row → column → component.";
                }

                if (element.TryGetProperty("nodes", out _))
                {
                    return "Component nodes cannot contain child nodes. Components must be leaf nodes.";
                }

                if (element.TryGetProperty("component", out var componentObj) && componentObj.ValueKind == JsonValueKind.Object)
                {
                    var contentTypeName = GetOptionalStringField(componentObj, "contentType");
                    var componentReference = GetOptionalStringField(componentObj, "reference");
                    if (!string.IsNullOrEmpty(contentTypeName) && !string.IsNullOrEmpty(componentReference))
                    {
                        return "Component 'component' object must specify either 'contentType' or 'reference', not both.";
                    }

                    if (!string.IsNullOrEmpty(contentTypeName))
                    {
                        return AddInlineComponent(parent, componentObj, contentTypeName, name, element, key, existing);
                    }

                    if (!string.IsNullOrEmpty(componentReference))
                    {
                        return AddReferencedComponent(parent, componentReference, name, element, key, existing, componentObj);
                    }

                    return "Component 'component' object must specify either 'contentType' or 'reference'.";
                }

                var reference = GetOptionalStringField(element, "reference");
                if (!string.IsNullOrEmpty(reference))
                {
                    return AddReferencedComponent(parent, reference, name, element, key, existing);
                }

                // Reuses the stored component under this key when no content is named.
                if (existing is ComponentNode existingComponent)
                {
                    var node = CreateComponentNode(existingComponent.Component.CreateWritableClone(), name ?? "component", key);
                    parent.Nodes.Add(node);
                    ApplyNodeStyling(node, element, existing);
                    return null;
                }

                if (existing != null)
                {
                    return $"Node '{DescribeNode(element)}' references key '{key}', which is not a component in this experience.";
                }

                return "Component node must specify a 'component' object (with 'contentType' and 'properties', or 'reference') or a flat 'reference' field.";
            }

            default:
                // "section" is also rejected here, because sections are only allowed at the top
                // level.
                return $"Unknown node type '{nodeType}'. Expected 'section', 'row', 'column', or 'component'.";
        }
    }

    /// <summary>
    /// Same copy-then-override as the top-level version, but without the section-enabled check. An
    /// empty name becomes "component" rather than the content's own name.
    /// </summary>
    private string? AddReferencedComponent(StructureNode parent, string reference, string name, JsonElement nodeElement, string? key, CompositionNode? existing, JsonElement? componentObj = null)
    {
        var contentLink = ResolveContentReference(reference);
        if (contentLink == null)
        {
            return "Failed to resolve component reference '" + reference + "'.";
        }

        IContent componentContent;
        try
        {
            componentContent = _contentRepository.Get<IContent>(contentLink);
        }
        catch (ContentNotFoundException)
        {
            return "Component content '" + reference + "' not found.";
        }
        catch (EPiServer.Core.AccessDeniedException)
        {
            return "Access denied to component content '" + reference + "'.";
        }

        if (!HasReadAccess(componentContent))
        {
            return "Access denied to component content '" + reference + "'.";
        }

        if (componentContent is not BlockData sourceBlock)
        {
            return "Component reference '" + reference + "' does not point to a block.";
        }

        BlockData block;
        try
        {
            block = _blockPropertyFactory.Create(componentContent.ContentTypeID);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to create inline block for content type {ContentTypeId}", componentContent.ContentTypeID);
            return "Failed to create inline block for component '" + reference + "'.";
        }

        // Copy the shared block's values onto the inline instance.
        foreach (var sourceProperty in sourceBlock.Property.Where(p => !p.IsMetaData))
        {
            var targetProperty = block.Property[sourceProperty.Name];
            if (targetProperty != null && sourceProperty.Value != null)
            {
                targetProperty.Value = sourceProperty.Value;
            }
        }

        if (componentObj.HasValue)
        {
            // The type name is used only in error messages, and falls back to the reference text.
            var blockTypeName = _contentTypeRepository.Load(componentContent.ContentTypeID)?.Name ?? reference;
            var blockError = SetBlockPropertiesFromJson(block, componentObj.Value, blockTypeName);
            if (blockError != null)
            {
                return blockError;
            }
        }

        var node = CreateComponentNode(block, string.IsNullOrEmpty(name) ? "component" : name, key);
        parent.Nodes.Add(node);
        ApplyNodeStyling(node, nodeElement, existing);
        return null;
    }

    private string? AddInlineComponent(StructureNode parent, JsonElement componentObj, string contentTypeName, string name, JsonElement nodeElement, string? key, CompositionNode? existing)
    {
        // Inline components inside columns accept any type the factory can create, with no
        // section-enabled check.
        var contentType = _contentTypeRepository.Load(contentTypeName);
        if (contentType == null)
        {
            return "Component content type '" + contentTypeName + "' does not exist.";
        }

        BlockData block;
        try
        {
            block = _blockPropertyFactory.Create(contentType.ID);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to create inline block for content type '{ContentTypeName}'", contentTypeName);
            return "Failed to create inline block for component type '" + contentTypeName + "'.";
        }

        var blockError = SetBlockPropertiesFromJson(block, componentObj, contentTypeName);
        if (blockError != null)
        {
            return blockError;
        }

        var node = CreateComponentNode(block, string.IsNullOrEmpty(name) ? contentTypeName : name, key);
        parent.Nodes.Add(node);
        ApplyNodeStyling(node, nodeElement, existing);
        return null;
    }

    /// <summary>
    /// Applies the 'properties' object of <paramref name="source"/> to <paramref name="block"/>.
    /// Returns an error message, or null on success.
    /// </summary>
    private string? SetBlockPropertiesFromJson(BlockData block, JsonElement source, string blockTypeName)
    {
        // A missing 'properties' field is not an error. The block keeps its defaults.
        if (!source.TryGetProperty("properties", out var properties))
        {
            return null;
        }

        if (properties.ValueKind != JsonValueKind.Object)
        {
            return $"'properties' must be a JSON object, got {properties.ValueKind}.";
        }

        foreach (var prop in properties.EnumerateObject())
        {
            // The first unknown property name aborts. Properties set before it stay on the block,
            // but the caller discards the node on error.
            var propertyData = block.Property[prop.Name];
            if (propertyData == null)
            {
                return $"Property '{prop.Name}' does not exist on content type '{blockTypeName}'.";
            }

            if (prop.Value.ValueKind == JsonValueKind.Null)
            {
                propertyData.Value = null;
                continue;
            }

            // Cleared before each property so a stale message from an earlier write is never
            // reported. Depth restarts at 0 for each block written here.
            _propertyError = null;
            if (!SetPropertyValue(propertyData, prop.Name, prop.Value, Guid.Empty, 0))
            {
                return _propertyError ?? $"Failed to set property '{prop.Name}' on content type '{blockTypeName}'.";
            }
        }

        return null;
    }

    /// <summary>
    /// One parsed content-area item. Shared items fill ContentGuid and ContentLink. Inline items
    /// fill ContentType, DisplayName and the key fields, where HasKeyField distinguishes an absent
    /// key from an explicit null.
    /// </summary>
    private sealed record ContentAreaItemPatch(
        bool IsShared,
        Guid ContentGuid,
        ContentReference? ContentLink,
        ContentType? ContentType,
        JsonElement Element,
        bool HasProperties,
        string? DisplayName,
        bool HasKeyField,
        string? Key);
}
