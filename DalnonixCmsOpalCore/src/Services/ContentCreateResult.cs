/*
 * Reports a content creation through two factories: a success fills the new item's Guid and
 * version string, while a failure leaves both null and sets an error title with optional detail.
 */
using System;

namespace Dalnonix.Cms.Opal.Core.Services;

public record ContentCreateResult
{
    public bool Success { get; init; }
    public Guid? ContentGuid { get; init; }
    public string? ContentVersion { get; init; }
    public string? ErrorTitle { get; init; }
    public string? ErrorDetail { get; init; }

    public static ContentCreateResult Succeeded(Guid contentGuid, string contentVersion)
        => new() { Success = true, ContentGuid = contentGuid, ContentVersion = contentVersion };

    public static ContentCreateResult Failed(string title, string? detail = null)
        => new() { Success = false, ErrorTitle = title, ErrorDetail = detail };
}
