/*
 * Blueprint records: the summary holds key, display name, content type and kind, and the detail
 * adds a property map and an untyped composition object.
 */
namespace Dalnonix.Cms.Opal.Core.Services;

public record BlueprintSummary(string Key, string DisplayName, string ContentType, string Kind);
public record BlueprintDetail(string Key, string DisplayName, string ContentType, string Kind, IReadOnlyDictionary<string, object?> Properties, object Composition);
