using System.Collections.Generic;

namespace Dalnonix.Cms.Opal.Core.Services;

/// <summary>
/// Lightweight display-template projection.
/// </summary>
public record DisplayTemplateSummary(
    string Key,
    string DisplayName,
    string? ContentType,
    string BaseType,
    bool IsDefault,
    Dictionary<string, int>? Settings);
