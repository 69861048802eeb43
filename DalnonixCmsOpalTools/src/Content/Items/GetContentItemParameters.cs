/*
 * Carries the inputs for reading one content item, each checked by data-annotation attributes: a
 * required key, an optional version and an optional language code.
 */
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;

namespace Dalnonix.Cms.Opal.Tools.Content.Items;

internal class GetContentItemParameters
{
	[Required(AllowEmptyStrings = false)]
	[MaxLength(68)]
	[Description("The key of the content item to retrieve. This is the unique identifier (GUID) for the content instance in the CMS. " +
	             "Should be formatted as a GUID (with or without hyphens), for example 'c3558e08-00a6-45d0-bfff-5bd2bda3acb5'.")]
	public required string ContentKey { get; set; }

	[Description("The version (WorkID) of a specific content key. Include this whenever a specific version number is present or implied in user context; " +
	             "otherwise omit to get the published version.")]
	public int? ContentVersion { get; set; }

	/// <summary>
	/// The pattern takes two or three letters, then any number of hyphen-led parts of one to eight
	/// letters or digits, so 'en' and 'en-US' match while 'e' and 'en_US' do not.
	/// </summary>
	[MaxLength(20)]
	[RegularExpression("^[a-zA-Z]{2,3}(-[a-zA-Z0-9]{1,8})*$", ErrorMessage = "Locale must be a valid language code (e.g., 'en', 'sv', 'en-US').")]
	[Description("Locale/language code (e.g., 'en', 'sv', 'en-US') of the language branch to read. " +
	             "Omit to use the default/master language.")]
	public string? Locale { get; set; }
}
