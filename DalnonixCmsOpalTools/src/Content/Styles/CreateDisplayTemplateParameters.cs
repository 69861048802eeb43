/*
 * Holds the OpalTool arguments for creating a display template, with length limits and
 * descriptions given by attributes. ExecuteAsync passes each property on unchanged, except
 * Settings, which it reserializes.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Text.Json;

namespace Dalnonix.Cms.Opal.Tools.Content.Styles;

internal class CreateDisplayTemplateParameters
{
    /// <summary>
    /// DisplayName is enforced twice: by the validation attribute and by the C# required modifier,
    /// which also forces object initializers to set it.
    /// </summary>
    [Required]
    [MaxLength(255)]
    [Description("The human-readable display name for the template.")]
    public required string DisplayName { get; set; }

    [MaxLength(256)]
    [Description("Optional unique key for the template (e.g., 'HeroBlockWide'). If omitted, a key is generated from the display name.")]
    public string? Key { get; set; }

    [MaxLength(50)]
    [Description("Optional layout node type this template applies to. Valid values: 'experience', 'section', 'row', 'column' (case-insensitive); omit or leave blank for no node-type scope. 'experience'/'section' are scoped by base type (the editor surfaces them by base type, not node type) and are stored as the corresponding base type automatically when BaseType is not also supplied — do not set both NodeType and BaseType, as a template can have only one association. Any other non-empty value is rejected.")]
    public string? NodeType { get; set; }

    /// <summary>
    /// BaseType has no length limit, unlike the other string properties here.
    /// </summary>
    [Description("Optional content base type this template applies to. Valid values: 'Section', 'Experience' (the leading underscore form such as '_section' is also accepted) — these are the Visual Builder base types. To target other content, scope to a specific content type (ContentType) or a 'row'/'column' node type instead.")]
    public string? BaseType { get; set; }

    [MaxLength(256)]
    [Description("Optional content type key this template applies to. Use paas_cms_list_content_types to find available types.")]
    public string? ContentType { get; set; }

    [Description("Whether this is the default template for the specified scope. Defaults to false.")]
    public bool? IsDefault { get; set; }

    /// <summary>
    /// Each entry stays raw JSON. ExecuteAsync serializes the whole dictionary back into one JSON
    /// object before the service reads it.
    /// </summary>
    [Description("Optional settings as a JSON object. Each key is a setting key, and the value is an object with 'displayName' and 'choices' (a map of choice keys to display names).")]
    public Dictionary<string, JsonElement>? Settings { get; set; }
}
