/*
 * Carries the inputs for publishing: a required key string, a required version of at least 1, and
 * an optional date string that means publish now when absent or blank.
 */
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;

namespace Dalnonix.Cms.Opal.Tools.Content.Items;

internal class PublishContentItemParameters
{
	[Required(AllowEmptyStrings = false)]
	[MaxLength(68)]
	[Description("The key (GUID) of the content item to publish. Should be formatted as a GUID (with or without hyphens), " +
	             "for example 'c3558e08-00a6-45d0-bfff-5bd2bda3acb5'.")]
	public required string ContentKey { get; set; }

	[Required]
	[Range(1, int.MaxValue)]
	[Description("The version (WorkID) of the content to publish. Use the version returned from paas_cms_update_content_item.")]
	public required int ContentVersion { get; set; }

	/// <summary>
	/// Capped at 64 characters here; the string is only parsed against the ISO 8601 formats later,
	/// in the tool.
	/// </summary>
	[MaxLength(64)]
	[Description("Optional ISO 8601 date/time for scheduled publishing (e.g., '2025-06-15T09:00:00Z'). " +
	             "If omitted, the content is published immediately.")]
	public string? DelayPublishUntil { get; set; }
}
