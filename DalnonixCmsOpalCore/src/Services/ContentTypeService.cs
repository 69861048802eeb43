/*
 * Lists, reads, creates, updates and deletes content types over the CMS content type repository.
 * Reading with related types also returns the enabled locales and the display templates that
 * match each type. Every method works synchronously and returns an already completed task.
 */
using EPiServer;
using System.Text.Json;
using EPiServer.DataAbstraction;
using EPiServer.ServiceLocation;
using EPiServer.VisualBuilder;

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

/// <summary>
/// Content-type management over the CMS content type repository. Keys are content type names;
/// base types travel as the tool names them ('_page', '_component', ...).
/// </summary>
[ServiceConfiguration(typeof(IContentTypesService))]
internal class ContentTypeService(
    IContentTypeRepository contentTypeRepository,
    IContentModelUsage contentModelUsage,
    ILanguageBranchRepository languageBranchRepository,
    IDisplayTemplateRepository displayTemplateRepository) : IContentTypesService
{
    private static readonly (string Name, ContentTypeBase Base)[] BaseTypes =
    [
        ("_page", ContentTypeBase.Page), ("_experience", VisualBuilderContentTypeBase.Experience),
        ("_component", ContentTypeBase.Block), ("_block", ContentTypeBase.Block),
        ("_section", VisualBuilderContentTypeBase.Section), ("_media", ContentTypeBase.Media),
        ("_image", ContentTypeBase.Image), ("_video", ContentTypeBase.Video), ("_contract", ContentTypeBase.Contract)
    ];

    private static readonly Dictionary<string, string> PropertyTypes = new(StringComparer.OrdinalIgnoreCase)
    {
        ["string"] = "String", ["longstring"] = "LongString", ["boolean"] = "Boolean", ["integer"] = "Int32",
        ["float"] = "Double", ["number"] = "Double", ["url"] = "Url", ["datetime"] = "DateTime", ["date"] = "DateTime",
        ["xhtmlstring"] = "XhtmlString", ["richtext"] = "XhtmlString", ["contentreference"] = "ContentReference",
        ["contentarea"] = "ContentArea", ["linkcollection"] = "LinkItemCollection", ["linkitemcollection"] = "LinkItemCollection",
        ["stringlist"] = "IList<String>", ["integerlist"] = "IList<Int32>", ["dropdown"] = "String", ["checkboxlist"] = "String"
    };

    public Task<ContentTypeListResult> ListContentTypesAsync(string baseType, string? compositionBehavior = null, CancellationToken cancellationToken = default)
    {
        ContentTypeBase? wanted = null;
        if (!string.IsNullOrWhiteSpace(baseType) && (wanted = ParseBase(baseType)) is null)
            return Task.FromResult(ContentTypeListResult.Failed("Invalid base type", $"'{baseType}' is not a known base type."));

        var behaviors = new List<CompositionBehavior>();
        foreach (var name in (compositionBehavior ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            if (name.Equals("section", StringComparison.OrdinalIgnoreCase)) behaviors.Add(CompositionBehavior.SectionEnabled);
            else if (name.Equals("element", StringComparison.OrdinalIgnoreCase)) behaviors.Add(CompositionBehavior.ElementEnabled);
            else return Task.FromResult(ContentTypeListResult.Failed("Invalid composition behavior", $"'{name}' is not one of 'section', 'element'."));
        }

        var types = contentTypeRepository.List()
            .Where(t => wanted is null || t.Base == wanted)
            .Where(t => behaviors.All(t.CompositionBehaviors.Contains))
            .OrderBy(t => t.Name, StringComparer.OrdinalIgnoreCase)
            .Select(t => new ContentTypeInfo(t.Name, t.DisplayName ?? t.Name, t.Description, BaseName(t),
                t.CompositionBehaviors.Count == 0 ? null : t.CompositionBehaviors.Select(b => JsonNamingPolicy.CamelCase.ConvertName(b.ToString())).ToList()))
            .ToList();
        return Task.FromResult(ContentTypeListResult.Succeeded(types));
    }

    public Task<ContentTypeDetailsResult> GetContentTypeDetailsAsync(string contentTypeKey, CancellationToken cancellationToken = default)
    {
        var type = contentTypeRepository.Load(contentTypeKey);
        return Task.FromResult(type is null
            ? ContentTypeDetailsResult.Failed("Content type not found", $"No content type with key '{contentTypeKey}' exists.")
            : ContentTypeDetailsResult.Succeeded(ToDetails(type)));
    }

    public Task<ContentTypeBatchResult> GetContentTypeDetailsBatchAsync(IReadOnlyList<string> contentTypeKeys, CancellationToken cancellationToken = default)
    {
        var found = new List<ContentTypeDetails>();
        var notFound = new List<string>();
        foreach (var key in contentTypeKeys)
        {
            if (contentTypeRepository.Load(key) is { } type) found.Add(ToDetails(type));
            else notFound.Add(key);
        }
        return Task.FromResult(ContentTypeBatchResult.Succeeded(found, notFound.Count == 0 ? null : notFound));
    }

    public Task<ContentTypeWithRelatedResult> GetContentTypeWithRelatedTypesAsync(string contentTypeKey, CancellationToken cancellationToken = default)
    {
        var type = contentTypeRepository.Load(contentTypeKey);
        if (type is null)
            return Task.FromResult(ContentTypeWithRelatedResult.Failed("Content type not found", $"No content type with key '{contentTypeKey}' exists."));

        // Experiences hold sections and composition-enabled components; other types relate to the
        // types their properties reference.
        var all = contentTypeRepository.List().Where(t => t.ID != type.ID).ToList();
        var related = (type.Base == VisualBuilderContentTypeBase.Experience
            ? all.Where(t => t.Base == VisualBuilderContentTypeBase.Section || (t.Base == ContentTypeBase.Block && t.CompositionBehaviors.Count > 0))
            : all.Where(t => type.PropertyDefinitions.Any(p => p.ItemTypeReference?.ID == t.ID
                || p.TypeName == t.Name || p.AllowedTypes.Contains(t.Name, StringComparer.OrdinalIgnoreCase)))).ToList();
        var locales = languageBranchRepository.ListEnabled().Select(b => b.LanguageID).ToList();
        // Templates bound to a type itself carry its name; those bound to its base carry none.
        var templates = displayTemplateRepository.List().ToList();
        var displayTemplates = related.Prepend(type)
            .Select(t => (t.Name, Templates: templates.Where(d => d.ContentTypeID == t.ID || (d.ContentTypeID is null && d.BaseType == t.Base))
                .Select(d => new DisplayTemplateSummary(d.Key, d.Name ?? d.Key, d.ContentTypeID is null ? null : t.Name, t.Base.ToString(), d.IsDefault,
                    d.Settings.Count == 0 ? null : d.Settings.ToDictionary(s => s.Key, s => s.Choices.Count))).ToList()))
            .Where(t => t.Templates.Count > 0)
            .ToDictionary(t => t.Name, t => t.Templates);
        return Task.FromResult(ContentTypeWithRelatedResult.Succeeded(ToDetails(type), related.Select(ToDetails).ToList(), locales, displayTemplates));
    }

    public Task<ContentTypeCreateResult> CreateContentTypeAsync(string key, string displayName, string? description, string baseType, string? properties, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(key))
            return Task.FromResult(ContentTypeCreateResult.Failed("Missing key", "A content type key is required."));
        if (string.IsNullOrWhiteSpace(displayName))
            return Task.FromResult(ContentTypeCreateResult.Failed("Missing display name", "A display name is required."));
        if (ParseBase(baseType) is not { } contentTypeBase)
            return Task.FromResult(ContentTypeCreateResult.Failed("Invalid base type", $"'{baseType}' is not a known base type."));
        if (contentTypeRepository.Load(key) is not null)
            return Task.FromResult(ContentTypeCreateResult.Failed("Content type already exists", $"A content type with key '{key}' already exists."));

        var type = new ContentType { Name = key, DisplayName = displayName, Description = description, Base = contentTypeBase };
        if (ApplyProperties(type, properties) is { } error)
            return Task.FromResult(ContentTypeCreateResult.Failed("Invalid properties", error));
        contentTypeRepository.Save(type);
        return Task.FromResult(ContentTypeCreateResult.Succeeded(type.Name));
    }

    public Task<ContentTypeUpdateResult> UpdateContentTypeAsync(string key, string? displayName, string? description, string? properties, CancellationToken cancellationToken = default)
    {
        var type = contentTypeRepository.Load(key);
        if (type is null)
            return Task.FromResult(ContentTypeUpdateResult.Failed("Content type not found", $"No content type with key '{key}' exists."));
        if (displayName is not null) type.DisplayName = displayName;
        if (description is not null) type.Description = description;
        if (ApplyProperties(type, properties) is { } error)
            return Task.FromResult(ContentTypeUpdateResult.Failed("Invalid properties", error));
        contentTypeRepository.Save(type);
        return Task.FromResult(ContentTypeUpdateResult.Succeeded(type.Name));
    }

    public Task<ContentTypeDeleteResult> DeleteContentTypeAsync(string contentTypeKey, CancellationToken cancellationToken = default)
    {
        var type = contentTypeRepository.Load(contentTypeKey);
        if (type is null)
            return Task.FromResult(ContentTypeDeleteResult.Failed("Content type not found", $"No content type with key '{contentTypeKey}' exists."));
        if (contentModelUsage.IsContentTypeUsed(type))
            return Task.FromResult(ContentTypeDeleteResult.Failed("Content type in use", $"Content of type '{type.Name}' exists, so the type cannot be deleted."));
        var referencedBy = contentTypeRepository.List().FirstOrDefault(t => t.ID != type.ID
            && t.PropertyDefinitions.Any(p => p.ItemTypeReference?.ID == type.ID || p.TypeName == type.Name));
        if (referencedBy is not null)
            return Task.FromResult(ContentTypeDeleteResult.Failed("Content type in use", $"Content type '{referencedBy.Name}' has a property of type '{type.Name}'."));
        contentTypeRepository.Delete(type);
        return Task.FromResult(ContentTypeDeleteResult.Succeeded(type.Name));
    }

    private static ContentTypeBase? ParseBase(string name) =>
        BaseTypes.Where(b => b.Name.Equals(name.Trim(), StringComparison.OrdinalIgnoreCase)).Select(b => b.Base).FirstOrDefault();

    private static string BaseName(ContentType type) =>
        BaseTypes.Where(b => b.Base == type.Base).Select(b => b.Name).FirstOrDefault() ?? type.Base.ToString();

    private static ContentTypeDetails ToDetails(ContentType type) => new(
        type.Name, type.DisplayName ?? type.Name, type.Description ?? "", BaseName(type),
        type.PropertyDefinitions.OrderBy(p => p.FieldOrder).ToDictionary(p => p.Name, p => new ContentTypePropertyInfo(
            p.TypeName, p.EditCaption ?? p.Name, p.Required, p.Searchable ? true : null, null, p.UIHint, p.LanguageSpecific)));

    /// <summary>
    /// Merges a properties JSON object into the type: a null value removes the property, an object
    /// adds it (Type required) or changes only the fields it names. Returns an error text or null.
    /// </summary>
    private string? ApplyProperties(ContentType type, string? properties)
    {
        if (string.IsNullOrWhiteSpace(properties)) return null;
        JsonDocument document;
        try { document = JsonDocument.Parse(properties); }
        catch (JsonException ex) { return $"The properties are not valid JSON: {ex.Message}"; }
        using (document)
        {
            if (document.RootElement.ValueKind != JsonValueKind.Object) return "The properties must be a JSON object.";
            foreach (var property in document.RootElement.EnumerateObject())
            {
                var definition = type.PropertyDefinitions.FirstOrDefault(p => p.Name.Equals(property.Name, StringComparison.OrdinalIgnoreCase));
                if (property.Value.ValueKind == JsonValueKind.Null)
                {
                    if (definition is null) return $"Property '{property.Name}' does not exist.";
                    type.PropertyDefinitions.Remove(definition);
                    continue;
                }
                if (property.Value.ValueKind != JsonValueKind.Object) return $"Property '{property.Name}' must be an object or null.";
                if (definition is null)
                {
                    if (Field(property.Value, "Type") is not { } typeName) return $"Property '{property.Name}' needs a Type.";
                    definition = new PropertyDefinition { Name = property.Name, FieldOrder = type.PropertyDefinitions.Count * 10 };
                    type.PropertyDefinitions.Add(definition);
                }
                if (ApplyProperty(definition, property.Value) is { } error) return $"Property '{property.Name}': {error}";
            }
        }
        return null;
    }

    private string? ApplyProperty(PropertyDefinition definition, JsonElement value)
    {
        if (Field(value, "Type") is { } typeName)
        {
            if (!PropertyTypes.TryGetValue(typeName.GetString() ?? "", out var clrName)) return $"unknown type '{typeName}'.";
            definition.TypeName = clrName;
            if (typeName.GetString()!.Equals("dropdown", StringComparison.OrdinalIgnoreCase) || typeName.GetString()!.Equals("checkboxlist", StringComparison.OrdinalIgnoreCase))
            {
                if (Field(value, "Options") is not { ValueKind: JsonValueKind.Object } options) return "Options are required for this type.";
                definition.Options = options.EnumerateObject().ToDictionary(o => o.Name, o => o.Value.ToString());
            }
        }
        if (Field(value, "DisplayName") is { } caption) definition.EditCaption = caption.GetString();
        if (Field(value, "Description") is { } help) definition.HelpText = help.GetString();
        if (Field(value, "IsRequired") is { } required) definition.Required = required.GetBoolean();
        if (Field(value, "LanguageSpecific") is { } languageSpecific) definition.LanguageSpecific = languageSpecific.GetBoolean();
        if (Field(value, "SortOrder") is { } sortOrder) definition.FieldOrder = sortOrder.GetInt32();
        if (Field(value, "Group") is { } group) definition.Tab = group.GetString();
        if (Field(value, "IndexingType") is { } indexing) definition.Searchable = indexing.GetString()!.Equals("searchable", StringComparison.OrdinalIgnoreCase);
        if (Field(value, "UIHint") is { } hint) definition.UIHint = hint.GetString();
        if (Field(value, "AllowedTypes") is { } allowed) definition.AllowedTypes = allowed.EnumerateArray().Select(a => a.GetString()!).ToList();
        if (Field(value, "RestrictedTypes") is { } restricted) definition.RestrictedTypes = restricted.EnumerateArray().Select(a => a.GetString()!).ToList();
        if (Field(value, "ReferenceType") is { } reference)
        {
            definition.ItemTypeReference = contentTypeRepository.Load(reference.GetString() ?? "");
            if (definition.ItemTypeReference is null) return $"reference type '{reference}' does not exist.";
        }
        return null;
    }

    private static JsonElement? Field(JsonElement element, string name) =>
        element.EnumerateObject().Where(p => p.Name.Equals(name, StringComparison.OrdinalIgnoreCase) && p.Value.ValueKind != JsonValueKind.Null)
            .Select(p => (JsonElement?)p.Value).FirstOrDefault();
}
