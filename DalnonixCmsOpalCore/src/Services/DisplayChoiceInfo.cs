namespace Dalnonix.Cms.Opal.Core.Services;

/// <summary>
/// A display choice option.
/// </summary>
public record DisplayChoiceInfo(string Key, string Name);
