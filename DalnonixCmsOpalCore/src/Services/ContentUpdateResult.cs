/*
 * Reports a content update in one of three shapes, each made by its own factory: success, failure
 * with nothing saved, or failure after saving. Callers tell them apart by Success and by whether
 * ContentGuid and PropertyResults are set.
 */
using System;
using System.Collections.Generic;

namespace Dalnonix.Cms.Opal.Core.Services;

public record ContentUpdateResult
{
    public bool Success { get; init; }
    public Guid? ContentGuid { get; init; }
    public string? ContentVersion { get; init; }
    public string? Status { get; init; }

    public string? ErrorTitle { get; init; }
    public string? ErrorDetail { get; init; }

    /// <summary>
    /// Only Succeeded can set this, and it stays null unless its caller passes a summary.
    /// </summary>
    public CompositionChangeSummary? CompositionChanges { get; init; }
    public IReadOnlyList<PropertyWriteResult>? PropertyResults { get; init; }

    public static ContentUpdateResult Succeeded(
        Guid contentGuid,
        string contentVersion,
        string status,
        CompositionChangeSummary? compositionChanges = null,
        IReadOnlyList<PropertyWriteResult>? propertyResults = null)
        => new()
        {
            Success = true,
            ContentGuid = contentGuid,
            ContentVersion = contentVersion,
            Status = status,
            CompositionChanges = compositionChanges,
            PropertyResults = propertyResults
        };

    public static ContentUpdateResult Failed(string title, string? detail = null)
        => new() { Success = false, ErrorTitle = title, ErrorDetail = detail };

    /// <summary>
    /// Success stays false, yet the saved item's Guid, version and per-property outcomes are still
    /// returned. Status and CompositionChanges remain null.
    /// </summary>
    public static ContentUpdateResult FailedAfterSave(
        string title,
        string? detail,
        Guid contentGuid,
        string contentVersion,
        IReadOnlyList<PropertyWriteResult> propertyResults)
        => new()
        {
            Success = false,
            ContentGuid = contentGuid,
            ContentVersion = contentVersion,
            ErrorTitle = title,
            ErrorDetail = detail,
            PropertyResults = propertyResults
        };
}
