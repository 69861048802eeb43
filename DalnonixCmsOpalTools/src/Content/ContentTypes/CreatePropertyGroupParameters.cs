/*
 * Defines the input model for creating a property group; its validation attributes cap Key and
 * DisplayName at 255 characters and require Key to be present and non-empty.
 */
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;

namespace Dalnonix.Cms.Opal.Tools.Content.ContentTypes;

internal class CreatePropertyGroupParameters
{
    [Required]
    [MaxLength(255)]
    [Description("A machine readable key that must be unique in the CMS, for example SEO settings could use a property group with key 'SEO_Settings'.")]
    public required string Key { get; set; }

    [MaxLength(255)]
    [Description("The human-readable display name for this property group as shown in the CMS UI. If not provided, the Key is used as the display name.")]
    public string? DisplayName { get; set; }

    /// <summary>
    /// Omitting SortOrder leaves the initializer value of 100, while an explicit 0 is kept as 0.
    /// </summary>
    [Description("The sort order for displaying this property group in the CMS UI. Lower numbers appear first. Defaults to 100 to allow room for system groups (typically 0-50).")]
    public int SortOrder { get; set; } = 100;
}
