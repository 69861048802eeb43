/*
 * Wraps the CMS blueprint repository so that callers receive result objects carrying a short title
 * and a readable detail instead of exceptions. Listing maps every stored blueprint to a summary
 * and then filters it; reading one, many or a seed maps blueprint content to property maps and a
 * serialized composition tree. Saving creates a blueprint from a whole content item, or from one
 * named section that is found by walking the experience's composition tree, and then requests a
 * best-effort thumbnail. Type names and kinds come from one content-type lookup that all of these
 * paths share, and depth in the composition tree is capped by one shared limit.
 */
using EPiServer;
using EPiServer.Core;
using EPiServer.DataAbstraction;
using EPiServer.ServiceLocation;
using EPiServer.VisualBuilder;
using EPiServer.VisualBuilder.Compositions;
using Microsoft.Extensions.Logging;
using Dalnonix.Cms.Opal.Core.Services;
using System.Globalization;
using System.Runtime.CompilerServices;

namespace Dalnonix.Cms.Opal.Core.Internal;

[ServiceConfiguration(typeof(IBlueprintService))]
internal class DefaultBlueprintService : IBlueprintService
{
    /// <summary>
    /// Shared by CollectSections and SerializeNode, with the root at depth 0. CollectSections
    /// visits depths 0 to 19. SerializeNode gives a node at depth 20 only its nodeType and a
    /// truncated flag.
    /// </summary>
    private const int MaxCompositionDepth = 20;
    /// <summary>
    /// Only SaveBlueprintAsync uses this constant; the list and read methods build their own
    /// access-denied text.
    /// </summary>
    private const string BlueprintsAccessDeniedDetail =
        "You do not have access rights to the Blueprints container. A CMS administrator must grant access to save blueprints.";

    private readonly IBlueprintRepository _blueprintRepository;
    private readonly IContentRepository _contentRepository;
    private readonly IContentTypeRepository _contentTypeRepository;
    private readonly ICompositionMapper _compositionMapper;
    /// <summary>
    /// Nullable because it is resolved from an enumerable of registrations; when none is
    /// registered, GenerateThumbnail returns at once.
    /// </summary>
    private readonly EPiServer.Cms.Shell.UI.VisualBuilder.Services.IGeneratedThumbnail? _generatedThumbnail;
    private readonly ILogger<DefaultBlueprintService> _logger;

    public DefaultBlueprintService(
        IBlueprintRepository blueprintRepository,
        IContentRepository contentRepository,
        IContentTypeRepository contentTypeRepository,
        ICompositionMapper compositionMapper,
        IEnumerable<EPiServer.Cms.Shell.UI.VisualBuilder.Services.IGeneratedThumbnail> generatedThumbnails,
        ILogger<DefaultBlueprintService> logger)
    {
        _blueprintRepository = blueprintRepository;
        _contentRepository = contentRepository;
        _contentTypeRepository = contentTypeRepository;
        _compositionMapper = compositionMapper;
        // With registrations A then B, B is used; with no registrations the field is null.
        _generatedThumbnail = generatedThumbnails.LastOrDefault();
        _logger = logger;
    }

    public async Task<BlueprintListResult> ListBlueprintsAsync(
        string? nameFilter,
        string? kind,
        string? contentType,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var blueprints = await _blueprintRepository.ListAsync(ListBlueprintOptions.Default, cancellationToken);

            // Every blueprint is mapped before filtering, because the kind and content-type
            // filters need ResolveTypeAndKind's output, so each blueprint costs one content-type
            // load even when it is filtered out.
            var summaries = blueprints
                .Select(MapSummary)
                .Where(s => MatchesFilters(s, nameFilter, kind, contentType))
                .ToList();

            return BlueprintListResult.Succeeded(summaries);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown so that the general catch below cannot turn it into a
            // failure result.
            throw;
        }
        catch (AccessDeniedException)
        {
            return BlueprintListResult.Failed(
                "Access denied",
                "You do not have access rights to the Blueprints container. A CMS administrator must grant access to list blueprints.");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to list blueprints");
            return BlueprintListResult.Failed("Failed to list blueprints", "An unexpected error occurred. Check server logs for details.");
        }
    }

    public async Task<BlueprintGetResult> GetBlueprintAsync(Guid id, CancellationToken cancellationToken = default)
    {
        try
        {
            var blueprint = await _blueprintRepository.GetAsync(id, GetBlueprintOptions.Default, cancellationToken);
            // The repository's null result becomes a not-found failure rather than an exception.
            if (blueprint is null)
            {
                return BlueprintGetResult.Failed("Blueprint not found", $"No blueprint exists with identifier '{id}'.");
            }

            return BlueprintGetResult.Succeeded(MapDetail(blueprint));
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (AccessDeniedException)
        {
            return BlueprintGetResult.Failed(
                "Access denied",
                "You do not have access rights to the Blueprints container. A CMS administrator must grant access to read blueprints.");
        }
        catch (Exception ex)
        {
           // The id is logged, but callers see only the generic message.
           _logger.LogError(ex, "Failed to get blueprint '{Id}'", id);
            return BlueprintGetResult.Failed("Failed to get blueprint", "An unexpected error occurred. Check server logs for details.");
        }
    }

    public async Task<BlueprintBatchResult> GetBlueprintsBatchAsync(IReadOnlyList<Guid> ids, CancellationToken cancellationToken = default)
    {
        // An empty request succeeds with no items and a null not-found list, without calling the
        // repository.
        if (ids.Count == 0)
        {
            return BlueprintBatchResult.Succeeded(Array.Empty<BlueprintDetail>(), null);
        }

        try
        {
            var found = new List<BlueprintDetail>();
            var notFound = new List<string>();
            // The ids are fetched one at a time, in order. A repeated id is fetched again and
            // appears twice, either in the found list or in the not-found list.
            foreach (var id in ids)
            {
                var blueprint = await _blueprintRepository.GetAsync(id, GetBlueprintOptions.Default, cancellationToken);
                if (blueprint is null)
                {
                    notFound.Add(id.ToString());
                }
                else
                {
                    found.Add(MapDetail(blueprint));
                }
            }

            // The batch fails only when no id resolved. For ids [a, b] with a missing, the result
            // succeeds with b's detail and a not-found list of ["a"].
            if (found.Count == 0)
            {
                return BlueprintBatchResult.Failed(
                    "Blueprints not found",
                    "No blueprints found for identifiers: " + string.Join(", ", notFound) + ".");
            }

            // The not-found list is null rather than empty when every id resolved.
            return BlueprintBatchResult.Succeeded(found, notFound.Count > 0 ? notFound : null);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (AccessDeniedException)
        {
            return BlueprintBatchResult.Failed(
                "Access denied",
                "You do not have access rights to the Blueprints container. A CMS administrator must grant access to read blueprints.");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to get blueprints (batch)");
            return BlueprintBatchResult.Failed("Failed to get blueprints", "An unexpected error occurred. Check server logs for details.");
        }
    }

    public async Task<BlueprintSeedResult> GetBlueprintSeedAsync(Guid id, string expectedContentType, CancellationToken cancellationToken = default)
    {
        try
        {
            var blueprint = await _blueprintRepository.GetAsync(id, GetBlueprintOptions.Default, cancellationToken);
            if (blueprint is null)
            {
                return BlueprintSeedResult.Failed("Blueprint not found", $"Unable to find a blueprint with key '{id}'.");
            }

            var (resolvedType, _) = ResolveTypeAndKind(blueprint.Content);
            // The comparison ignores case. When the type definition is missing, resolvedType is
            // the numeric type ID, so it only matches a request for that number.
            if (!string.Equals(resolvedType, expectedContentType, StringComparison.OrdinalIgnoreCase))
            {
                return BlueprintSeedResult.Failed(
                    "Content type mismatch",
                    $"The blueprint's content type '{resolvedType}' does not match the requested content type '{expectedContentType}'.");
            }

            // The same resolved type name is passed into the seed, so the seed reports the
            // blueprint's own casing, not the caller's.
            return BlueprintSeedResult.Succeeded(BuildSeed(blueprint, resolvedType));
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (AccessDeniedException)
        {
            return BlueprintSeedResult.Failed(
                "Access denied",
                "You do not have access rights to the Blueprints container. A CMS administrator must grant access to read blueprints.");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to read blueprint '{Id}' for seeding", id);
            return BlueprintSeedResult.Failed("Failed to read blueprint", "An unexpected error occurred. Check server logs for details.");
        }
    }

    public async Task<BlueprintSaveResult> SaveBlueprintAsync(
        Guid contentGuid, string? displayName, string? sectionName, string? locale, CancellationToken cancellationToken = default)
    {
        // The locale is parsed before the main try block, so an unknown culture name gets its own
        // message instead of falling into the generic catch. A blank locale leaves the branch
        // null.
        CultureInfo? languageBranch = null;
        if (!string.IsNullOrWhiteSpace(locale))
        {
            try
            {
                languageBranch = CultureInfo.GetCultureInfo(locale);
            }
            catch (CultureNotFoundException)
            {
                return BlueprintSaveResult.Failed("Invalid locale", "'" + locale + "' is not a recognized language code.");
            }
        }

        try
        {
            // A lookup miss and a null result are treated the same way.
            if (!_contentRepository.TryGet(contentGuid, out IContent? source) || source is null)
            {
                return BlueprintSaveResult.Failed("Content not found", $"Unable to find content with key '{contentGuid}'.");
            }

            var options = new CreateBlueprintOptions { Name = displayName, LanguageBranch = languageBranch };

            // A blank section name saves the whole content item; otherwise only the matching
            // section's data is saved.
            if (string.IsNullOrWhiteSpace(sectionName))
            {
                var blueprint = await _blueprintRepository.CreateAsync(source.ContentLink, options, cancellationToken);
                GenerateThumbnail(source, blueprint, sectionId: null);
                var (contentTypeName, kind) = ResolveTypeAndKind(blueprint.Content);
                return BlueprintSaveResult.Succeeded(blueprint.ID.ToString(), blueprint.DisplayName, contentTypeName);
            }

            var (section, failure) = FindSection(source, sectionName);
            if (failure is not null)
            {
                return failure;
            }

            // FindSection returns a section with non-null SectionData whenever it returns no
            // failure, and the null-forgiving operators rest on that.
            var created = await _blueprintRepository.CreateAsync(section!.SectionData!, options, cancellationToken);
            // The section's key goes to the thumbnail generator, while whole-content saves pass
            // null.
            GenerateThumbnail(source, created, section.Key);
            var resolved = ResolveTypeAndKind(created.Content);
            return BlueprintSaveResult.Succeeded(created.ID.ToString(), created.DisplayName, resolved.ContentType);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (AccessDeniedException)
        {
            return BlueprintSaveResult.Failed("Access denied", BlueprintsAccessDeniedDetail);
        }
        catch (ContentNotFoundException)
        {
            // The repository can still raise this after the lookup succeeded, and the caller then
            // gets the same message as a lookup miss.
            return BlueprintSaveResult.Failed("Content not found", $"Unable to find content with key '{contentGuid}'.");
        }
        catch (InvalidOperationException ex)
        {
            // The exception's own message is passed to the caller unlogged, unlike the generic
            // branch below.
            return BlueprintSaveResult.Failed("Unable to save blueprint", ex.Message);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to save content '{ContentGuid}' as a blueprint", contentGuid);
            return BlueprintSaveResult.Failed("Failed to save blueprint", "An unexpected error occurred. Check server logs for details.");
        }
    }

    // Generates the blueprint's thumbnail when a thumbnail generator is registered.
    // A thumbnail failure is logged and swallowed - the save itself has succeeded.
    private void GenerateThumbnail(IContent source, Blueprint created, string? sectionId)
    {
        if (_generatedThumbnail is null)
        {
            return;
        }

        try
        {
            // The sectionId argument is null for whole-content saves and the section's key for
            // section saves, matching the two call sites in SaveBlueprintAsync.
            _generatedThumbnail.GenerateThumbnail(source, created, sectionId);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to generate thumbnail for blueprint '{BlueprintId}'", created.ID);
        }
    }

    // Resolves a named section in the source's composition tree.
    private (SectionNode?, BlueprintSaveResult?) FindSection(IContent source, string sectionName)
    {
        // Content that is not ExperienceData has no composition to search, so any section name
        // fails as not found with "(none)" listed.
        var sections = source is ExperienceData experience
            ? CollectSections(_compositionMapper.ToComposition(experience), depth: 0).ToList()
            : new List<SectionNode>();

        // Matching ignores case and covers the whole tree, nested sections included.
        var matches = sections
            .Where(s => string.Equals(s.Name, sectionName, StringComparison.OrdinalIgnoreCase))
            .ToList();

        if (matches.Count == 0)
        {
            // Unnamed sections are left out of the list. Sections named "Hero", "" and "Footer"
            // report "Hero, Footer".
            var available = sections.Select(s => s.Name).Where(n => !string.IsNullOrWhiteSpace(n)).ToList();
            var all = available.Count > 0 ? string.Join(", ", available) : "(none)";
            return (null, BlueprintSaveResult.Failed("Section not found", "No section named '" + sectionName + "' on this experience. Available sections: " + all + "."));
        }

        // A repeated name is rejected rather than resolved to the first match, so the caller has
        // to rename a section or save the whole experience.
        if (matches.Count > 1)
        {
            return (null, BlueprintSaveResult.Failed(
                "Section name is ambiguous",
                $"This experience has {matches.Count} sections named '{sectionName}'. Rename one of them, or save the whole experience."));
        }

        var section = matches[0];
        // Only a section with data can be passed to CreateAsync, so a section without data is
        // rejected here.
        if (section.SectionData is null)
        {
            return (null, BlueprintSaveResult.Failed("Section has no content", "The section '" + sectionName + "' carries no section data, so there is nothing to save as a blueprint."));
        }

        return (section, null);
    }

    // Depth-capped descent into a composition tree to find every SectionNode.
    private static IEnumerable<SectionNode> CollectSections(CompositionNode node, int depth)
    {
        // The caller passes depth 0 for the root. Sections at depth 20 or deeper are never
        // yielded, so saving one by name reports it as not found.
        if (depth >= MaxCompositionDepth)
        {
            yield break;
        }

        // The section check and the structure check are independent. A node that matches both is
        // yielded and its children are still searched.
        if (node is SectionNode section)
        {
            yield return section;
        }

        if (node is StructureNode structure)
        {
            // The descent is lazy; FindSection's ToList forces the full walk once.
            foreach (var child in structure.Nodes)
            {
                foreach (var found in CollectSections(child, depth + 1))
                {
                    yield return found;
                }
            }
        }
    }

    private BlueprintSeed BuildSeed(Blueprint blueprint, string contentType)
    {
        // The seed starts from the same property map that MapDetail returns, then removes entries
        // from it.
        var props = ContentPropertyReader.ReadProperties(blueprint.Content.Property, 0);

        // Properties that cannot be seeded are dropped from the payload and reported separately.
        var unsettable = new List<string>();
        foreach (var prop in blueprint.Content.Property)
        {
            // Metadata properties and composition carriers are skipped, so this loop neither
            // removes them nor lists them as unsettable.
            if (prop.IsMetaData || ContentPropertyReader.IsCompositionCarrier(prop))
            {
                continue;
            }

            // A property that cannot be seeded is removed from the values and named in the
            // unsettable list, so the caller can see what was left out.
            if (!ContentPropertyReader.IsSeedable(prop))
            {
                unsettable.Add(prop.Name);
                props.Remove(prop.Name);
            }
        }

        // The keys are copied with ToList before removal, because removing from the dictionary
        // while enumerating it would throw. For {Title: "A", Image: null} only Title remains.
        foreach (var name in props.Where(p => p.Value is null).Select(p => p.Key).ToList())
        {
            props.Remove(name);
        }

        return new BlueprintSeed(
            contentType,
            props,
            BuildComposition(blueprint.Content),
            unsettable);
    }

    /// <summary>
    /// Each filter applies only when it is not blank, and is trimmed first. The name filter is a
    /// substring test; kind and content type must match exactly. All three ignore case, so " hero "
    /// matches "Homepage Hero" and "Section" matches "section".
    /// </summary>
    static bool MatchesFilters(BlueprintSummary summary, string? nameFilter, string? kind, string? contentType)
    {
        if (!string.IsNullOrWhiteSpace(nameFilter) &&
            summary.DisplayName.IndexOf(nameFilter.Trim(), StringComparison.OrdinalIgnoreCase) < 0)
        {
            return false;
        }

        if (!string.IsNullOrWhiteSpace(kind) &&
            !string.Equals(summary.Kind, kind.Trim(), StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        if (!string.IsNullOrWhiteSpace(contentType) &&
            !string.Equals(summary.ContentType, contentType.Trim(), StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        return true;
    }

    private BlueprintSummary MapSummary(Blueprint blueprint)
    {
        // Summaries carry no properties or composition; only MapDetail reads those.
        var (contentType, kind) = ResolveTypeAndKind(blueprint.Content);
        return new BlueprintSummary(blueprint.ID.ToString(), blueprint.DisplayName, contentType, kind);
    }

    private BlueprintDetail MapDetail(Blueprint blueprint)
    {
        var (contentType, kind) = ResolveTypeAndKind(blueprint.Content);
        // Reads properties and builds the composition, so a detail costs more than a summary; the
        // batch path pays this cost for every id it finds.
        var properties = ContentPropertyReader.ReadProperties(blueprint.Content.Property, 0);
        var composition = BuildComposition(blueprint.Content);
        return new BlueprintDetail(blueprint.ID.ToString(), blueprint.DisplayName, contentType, kind, properties, composition);
    }


    private (string ContentType, string Kind) ResolveTypeAndKind(IContent content)
    {
        // Load can return null. The name then falls back to the numeric type ID, formatted with
        // the invariant culture so it reads the same under every locale.
        var contentTypeDef = _contentTypeRepository.Load(content.ContentTypeID);
        string contentTypeName = contentTypeDef?.Name ?? content.ContentTypeID.ToString(CultureInfo.InvariantCulture);
        string kind;

        // Any other base, including an unresolved type, is reported as "component", so every
        // blueprint gets one of three kinds.
        if (contentTypeDef?.Base == VisualBuilderContentTypeBase.Experience)
        {
            kind = "experience";
        }
        else if (contentTypeDef?.Base == VisualBuilderContentTypeBase.Section)
        {
            kind = "section";
        }
        else
        {
            kind = "component";
        }

        return (contentTypeName, kind);
    }

    private Dictionary<string, object?>? BuildComposition(IContent content)
    {
        // An experience yields all of its top-level nodes, each serialized from depth 0. A section
        // yields a single node wrapping itself. Other content yields null, so its detail and seed
        // carry no composition.
        switch (content)
        {
            case ExperienceData experience:
                {
                    var composition = _compositionMapper.ToComposition(experience);
                    return new Dictionary<string, object?>
                    {
                        ["nodes"] = composition.Nodes.Select(n => SerializeNode(n, depth: 0)).ToList(),
                    };
                }

            case SectionData section:
                {
                    var sectionNode = _compositionMapper.ToSectionComposition(section);
                    return new Dictionary<string, object?>
                    {
                        ["nodes"] = new List<object?> { SerializeNode(sectionNode, depth: 0) },
                    };
                }

            default:
                return null;
        }
    }

    private Dictionary<string, object?> SerializeNode(CompositionNode node, int depth)
    {
        // The nodeType is written before the depth check, so even a truncated node says what it
        // is.
        var map = new Dictionary<string, object?> { ["nodeType"] = node.NodeType };
        if (depth >= MaxCompositionDepth)
        {
            map["truncated"] = true;
            return map;
        }

        // Empty names and keys are omitted rather than written as empty strings.
        if (!string.IsNullOrEmpty(node.Name))
        {
            map["displayName"] = node.Name;
        }

        if (!string.IsNullOrEmpty(node.Key))
        {
            map["key"] = node.Key;
        }

        // A displaySettings entry is added only when there is a template key or at least one
        // setting. Settings are copied into a new dictionary, so the output holds its own
        // instance.
        if (!string.IsNullOrEmpty(node.DisplayTemplateKey) ||
            node.DisplaySettings is { Count: > 0 })
        {
            var displaySettings = new Dictionary<string, object?>();
            if (!string.IsNullOrEmpty(node.DisplayTemplateKey))
            {
                displaySettings["displayTemplate"] = node.DisplayTemplateKey;
            }

            if (node.DisplaySettings is { Count: > 0 } settings)
            {
                displaySettings["settings"] = new Dictionary<string, string?>(node.DisplaySettings);
            }

            map["displaySettings"] = displaySettings;
        }

        // The cases are tested in order and the first match wins. Any other node type keeps only
        // the common fields above.
        switch (node)
        {
            // A component node whose Component is null matches no case and gets no component
            // entry.
            case ComponentNode { Component: not null } component:
                map["component"] = new Dictionary<string, object?>
                {
                    ["contentType"] = ResolveBlockContentTypeName(component.Component),
                    ["properties"] = ContentPropertyReader.ReadProperties(component.Component.Property, 0),
                };
                break;

            case SectionNode section:
                // Section properties are written only when at least one was read, but the child
                // node list is always written, even when it is empty.
                if (section.SectionData is not null)
                {
                    map["contentType"] = ResolveBlockContentTypeName(section.SectionData);
                    var sectionProps = ContentPropertyReader.ReadProperties(section.SectionData.Property, 0);
                    if (sectionProps.Count > 0)
                    {
                        map["properties"] = sectionProps;
                    }
                }

                // Children are one level deeper, so the cap in MaxCompositionDepth is counted from
                // the top-level nodes.
                map["nodes"] = section.Nodes.Select(n => SerializeNode(n, depth + 1)).ToList();
                break;

            case StructureNode structure:
                map["nodes"] = structure.Nodes.Select(n => SerializeNode(n, depth + 1)).ToList();
                break;
        }

        return map;
    }

    /// <summary>
    /// Resolves a block's content type name. Prefers the stamped ContentTypeID; falls back
    /// to the CLR type so unsaved or freshly-instantiated blocks still report a meaningful name.
    /// </summary>
    private string ResolveBlockContentTypeName(BlockData block)
    {
        // Prefer the stamped type ID (fast path for saved blocks)
        var byId = _contentTypeRepository.Load(block.ContentTypeID);
        if (byId is not null)
        {
            return byId.Name;
        }

        // Fall back to runtime type name (unsaved or freshly-instantiated blocks)
        var type = block.GetOriginalType();
        // The lookup by CLR type is tried first; only when that type is not registered as a
        // content type is the bare .NET type name returned.
        return _contentTypeRepository.Load(type)?.Name ?? type.Name;
    }
}
