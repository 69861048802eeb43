/*
 * Carries the inputs for a preview request: a required key string of at most 68 characters and a
 * required version.
 */
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;

namespace Dalnonix.Cms.Opal.Tools.Content.Items;

internal class GetContentPreviewUrlParameters
{
	[Required(AllowEmptyStrings = false)]
	[MaxLength(68)]
	[Description("The key of the content item to generate preview URLs for. Must be a GUID format (with or without hyphens). " +
	             "Example: 'c3558e08-00a6-45d0-bfff-5bd2bda3acb5'.")]
	public required string ContentKey { get; set; }

	/// <summary>
	/// The range starts at 1, so zero or negative versions fail validation.
	/// </summary>
	[Required]
	[Range(1, int.MaxValue)]
	[Description("The version number of the content to preview (e.g., 1, 2, 3). Each version represents a specific state of the content.")]
	public required int ContentVersion { get; set; }
}
