using EPiServer;
using EPiServer.Cms.Shell.UI.Rest.ContentTypes.Internal;
using EPiServer.Cms.Shell.UI.Rest.ContentTypes.Internal.Models;
using EPiServer.DataAbstraction;
using EPiServer.Framework.Cache;
using EPiServer.Security;
using EPiServer.Security.Internal;
using Microsoft.Extensions.Caching.Memory;

namespace Dalnonix.Cms.Opal.Core.Services;

/// <summary>
/// Result of a content type creation operation
/// </summary>
public record ContentTypeCreateResult
{
    /// <summary>
    /// Whether the content type was created successfully
    /// </summary>
    public bool Success { get; init; }

    /// <summary>
    /// The unique key of the created content type (GUID)
    /// </summary>
    public string? Key { get; init; }

    /// <summary>
    /// Error message if creation failed
    /// </summary>
    public string? ErrorTitle { get; init; }

    /// <summary>
    /// Detailed error information
    /// </summary>
    public string? ErrorDetail { get; init; }

    /// <summary>
    /// Creates a success result
    /// </summary>
    public static ContentTypeCreateResult Succeeded(string key) =>
        new() { Success = true, Key = key };

    /// <summary>
    /// Creates a failure result
    /// </summary>
    public static ContentTypeCreateResult Failed(string title, string? detail = null) =>
        new() { Success = false, ErrorTitle = title, ErrorDetail = detail };
}

/// <summary>
/// Detailed information about a content type including its properties
/// </summary>
/// <param name="Key">Unique identifier (GUID) of the content type</param>
/// <param name="DisplayName">Human-readable name</param>
/// <param name="Description">Optional description of the content type's purpose</param>
/// <param name="BaseType">Base type (Page, Block, or Media)</param>
/// <param name="Properties">Dictionary of property names to their type information</param>
public record ContentTypeDetails(
    string Key,
    string DisplayName,
    string Description,
    string BaseType,
    Dictionary<string, ContentTypePropertyInfo> Properties
);

/// <summary>
/// Information about a property's data type
/// </summary>
/// <param name="Type">CLR type name (e.g., "String", "Int32", "Boolean")</param>
/// <param name="DisplayName">Human-readable property label</param>
/// <param name="Required">Whether the property is mandatory</param>
/// <param name="Searchable">Whether the property is indexed for search</param>
/// <param name="FormatHint">Format validation hint (e.g., "email", "url", "time")</param>
/// <param name="UIHint">UI rendering hint (e.g., "textbox", "checkbox", "media")</param>
/// <param name="LanguageSpecific">Whether the property can have different values per language - CANNOT be changed after creation</param>
public record ContentTypePropertyInfo(
    string Type,
    string DisplayName,
    bool Required,
    bool? Searchable,
    string? FormatHint,
    string? UIHint,
    bool LanguageSpecific = false
);

/// <summary>
/// Result of listing content types
/// </summary>
public record ContentTypeListResult
{
    /// <summary>
    /// Whether the operation succeeded
    /// </summary>
    public bool Success { get; init; }

    /// <summary>
    /// List of content types
    /// </summary>
    public List<ContentTypeInfo>? ContentTypes { get; init; }

    /// <summary>
    /// Error message if operation failed
    /// </summary>
    public string? ErrorTitle { get; init; }

    /// <summary>
    /// Detailed error information
    /// </summary>
    public string? ErrorDetail { get; init; }

    /// <summary>
    /// Creates a success result
    /// </summary>
    public static ContentTypeListResult Succeeded(List<ContentTypeInfo> contentTypes) =>
        new() { Success = true, ContentTypes = contentTypes };

    /// <summary>
    /// Creates a failure result
    /// </summary>
    public static ContentTypeListResult Failed(string title, string? detail = null) =>
        new() { Success = false, ErrorTitle = title, ErrorDetail = detail };
}

/// <summary>
/// Basic information about a content type
/// </summary>
/// <param name="Key">Unique identifier (GUID) of the content type</param>
/// <param name="DisplayName">Human-readable name</param>
/// <param name="Description">Optional description of the content type's purpose</param>
/// <param name="BaseType">Base type (Page, Block, or Media)</param>
/// <param name="CompositionBehaviors">Composition behaviors (e.g., ElementEnabled, PageEnabled)</param>
public record ContentTypeInfo(
    string Key,
    string DisplayName,
    string? Description,
    string BaseType,
    List<string>? CompositionBehaviors
);

/// <summary>
/// Result of batch retrieving content types
/// </summary>
public record ContentTypeBatchResult
{
    /// <summary>
    /// Whether the operation succeeded
    /// </summary>
    public bool Success { get; init; }

    /// <summary>
    /// List of content type details that were found
    /// </summary>
    public List<ContentTypeDetails>? ContentTypes { get; init; }

    /// <summary>
    /// List of content type keys that were requested but not found
    /// </summary>
    public List<string>? NotFound { get; init; }

    /// <summary>
    /// Error message if operation failed
    /// </summary>
    public string? ErrorTitle { get; init; }

    /// <summary>
    /// Detailed error information
    /// </summary>
    public string? ErrorDetail { get; init; }

    /// <summary>
    /// Creates a success result
    /// </summary>
    public static ContentTypeBatchResult Succeeded(List<ContentTypeDetails> contentTypes, List<string>? notFound = null) =>
        new() { Success = true, ContentTypes = contentTypes, NotFound = notFound };

    /// <summary>
    /// Creates a failure result
    /// </summary>
    public static ContentTypeBatchResult Failed(string title, string? detail = null) =>
        new() { Success = false, ErrorTitle = title, ErrorDetail = detail };
}
