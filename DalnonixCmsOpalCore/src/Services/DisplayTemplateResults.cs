/*
 * Records carrying display template data and the outcomes of template list, get, batch-get and
 * save operations. Each result type pairs a Success flag with either a payload or an error title
 * and detail. Its static Succeeded and Failed factories fill one side and leave the other null.
 * Properties are init-only, so a built result is fixed, though with-expressions can still copy it
 * with changes. Callers should read Success first, since payload fields are null on failure.
 */
namespace Dalnonix.Cms.Opal.Core.Services;

/// <summary>
/// Positional record whose generated equality compares Settings by list reference, not element by
/// element.
/// </summary>
public record DisplayTemplateDetail(
    string Key, string Name, string NodeType, string BaseType, string ContentType,
    bool IsDefault, IReadOnlyList<DisplaySettingInfo> Settings);

public record DisplayTemplateListResult
{
    public bool Success { get; init; }
    public IReadOnlyList<DisplayTemplateInfo>? Templates { get; init; }
    public string? ErrorTitle { get; init; }
    public string? ErrorDetail { get; init; }

    public static DisplayTemplateListResult Succeeded(IReadOnlyList<DisplayTemplateInfo> templates) =>
        new() { Success = true, Templates = templates };

    /// <summary>
    /// The detail is optional, so a failure may carry only a title.
    /// </summary>
    public static DisplayTemplateListResult Failed(string title, string? detail = null) =>
        new() { Success = false, ErrorTitle = title, ErrorDetail = detail };
}

public record DisplayTemplateGetResult
{
    public bool Success { get; init; }
    public DisplayTemplateDetail? Template { get; init; }
    public string? ErrorTitle { get; init; }
    public string? ErrorDetail { get; init; }

    public static DisplayTemplateGetResult Succeeded(DisplayTemplateDetail template) =>
        new() { Success = true, Template = template };

    public static DisplayTemplateGetResult Failed(string title, string? detail = null) =>
        new() { Success = false, ErrorTitle = title, ErrorDetail = detail };
}

public record DisplayTemplateBatchResult
{
    public bool Success { get; init; }
    public IReadOnlyList<DisplayTemplateDetail>? Templates { get; init; }
    /// <summary>
    /// Unlike Templates, NotFound is a mutable List, and it stays null on success when the caller
    /// passes no list.
    /// </summary>
    public List<string>? NotFound { get; init; }
    public string? ErrorTitle { get; init; }
    public string? ErrorDetail { get; init; }

    public static DisplayTemplateBatchResult Succeeded(
        IReadOnlyList<DisplayTemplateDetail> templates, List<string>? notFound = null) =>
        new() { Success = true, Templates = templates, NotFound = notFound };

    public static DisplayTemplateBatchResult Failed(string title, string? detail = null) =>
        new() { Success = false, ErrorTitle = title, ErrorDetail = detail };
}

public record DisplayTemplateSaveResult
{
    public bool Success { get; init; }
    public string? Key { get; init; }
    public string? ErrorTitle { get; init; }
    public string? ErrorDetail { get; init; }

    public static DisplayTemplateSaveResult Succeeded(string key) =>
        new() { Success = true, Key = key };

    public static DisplayTemplateSaveResult Failed(string title, string? detail = null) =>
        new() { Success = false, ErrorTitle = title, ErrorDetail = detail };
}
