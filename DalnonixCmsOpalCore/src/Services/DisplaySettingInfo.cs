using System.Collections.Generic;

namespace Dalnonix.Cms.Opal.Core.Services;

/// <summary>
/// A display setting with its choices.
/// </summary>
public record DisplaySettingInfo(string Key, string Name, IReadOnlyList<DisplayChoiceInfo> Choices);
