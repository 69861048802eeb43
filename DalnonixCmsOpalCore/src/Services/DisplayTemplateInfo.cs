namespace Dalnonix.Cms.Opal.Core.Services;

/// <summary>
/// Display template metadata.
/// </summary>
public record DisplayTemplateInfo(
    string Key,
    string Name,
    string NodeType,
    string BaseType,
    string ContentType,
    bool IsDefault);
