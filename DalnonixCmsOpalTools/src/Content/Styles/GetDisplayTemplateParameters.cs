/*
 * Holds the OpalTool lookup arguments. Either or both properties may be set, and ExecuteCore
 * merges them into one list of keys.
 */
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;

namespace Dalnonix.Cms.Opal.Tools.Content.Styles;

internal class GetDisplayTemplateParameters
{
    [MaxLength(256)]
    [Description("The unique key of a single display template to retrieve. Use this for a single lookup.")]
    public string? Key { get; set; }

    [Description("Comma-separated list of display template keys to fetch in a single batch request (max 20). Example: 'HeroBlockWide,DefaultSection'. Use this instead of making multiple individual calls.")]
    public string? Keys { get; set; }
}
