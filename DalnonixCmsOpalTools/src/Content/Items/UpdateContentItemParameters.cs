/*
 * Declares the input for a tool that either updates an existing content item or creates a new one.
 * Validation attributes bound each field, and the Description texts tell the calling assistant how
 * to fill it. Whether ContentKey is set decides which fields matter: set, the update fields apply;
 * omitted, the create fields (ContentType, DisplayName, Locale, Container, RouteSegment,
 * Blueprint) apply. Property values and composition nodes are kept as raw JsonElement values
 * rather than typed models, so any JSON shape, such as arrays for ContentArea or link objects,
 * passes through unchanged.
 */
using Microsoft.Extensions.Logging;
using Dalnonix.Cms.Opal.Core;
using Dalnonix.Cms.Opal.Core.Services;
using Dalnonix.Opal.Tools;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Security.Claims;
using System.Text.Json;

namespace Dalnonix.Cms.Opal.Tools.Content.Items;

/// <summary>
/// Parameters for the UpdateContentItemTool.
/// </summary>
internal class UpdateContentItemParameters
{
    /// <summary>
    /// Only the length is capped. The value is a string, not a Guid, so nothing in this class
    /// checks that it is a well-formed GUID.
    /// </summary>
    [MaxLength(68)]
    [Description("The key (GUID) of the content item to update. Omit to create a new content item (requires ContentType, DisplayName, and Locale).")]
    public string? ContentKey { get; set; }

    /// <summary>
    /// Nullable so that an omitted version, as on create, stays distinct from an explicit 0. The
    /// range rejects negative numbers such as -1 but allows 0.
    /// </summary>
    [Range(0, int.MaxValue)]
    [Description("The version (WorkID) of the content to update. Required when updating an existing content item. Use 0 for published content (a draft will be created automatically). Omit when creating.")]
    public int? ContentVersion { get; set; }

    /// <summary>
    /// Both the Required attribute and the C# required modifier apply, so even a call that only
    /// creates a language branch must send an object, possibly an empty one ({}). Values stay as
    /// JsonElement, so each entry may be a string, number, array or object.
    /// </summary>
    [Required]
    [Description("""
        The properties to update on the content item. This should be a JSON object containing the property names and their new values.
        Uses JSON Merge Patch semantics - only provided properties will be updated.

        For ContentArea properties, send an array of items. Each item is either {"reference": "cms://content/{guid}"}
        for existing content, or {"contentType": "..."} to create a block inline in the area, optionally with
        "properties": {...} to set values on it.
        The array is MERGED into the area: items already there that you do not mention are kept, an item whose
        reference matches one already there replaces it in place, and anything else is appended. An explicit empty
        array [] is the only way to clear a ContentArea. "properties" sent alongside a "reference" is ignored — update
        that content item directly — and the response says so in the property's "reason".

        For LinkItemCollection properties, each link object must include:
        - text: Display text
        - url: A CMS content URI (cms://content/{guid} format) or an absolute URL (e.g., https://example.com)
        - title: Tooltip text (use empty string "" if none)
        - target: Target attribute (use empty string "" for default)

        IMPORTANT: Do NOT include contentLink, typeIdentifier, publicUrl, or attributes - the CMS sets these automatically.
        """)]
    public required Dictionary<string, JsonElement> Properties { get; set; }

    /// <summary>
    /// Null when omitted. The dictionary holds top-level members such as 'nodes' as raw JsonElement
    /// values, with no typed schema.
    /// </summary>
    [Description("Optional composition layout for Experience content types. Contains a 'nodes' array of section/row/column/component hierarchy. Accepts the node shape paas_cms_get_content_data emits ('type', 'name', 'propertyBinding') as well as 'nodeType', 'displayName' and 'contentType'; a node identified by 'propertyBinding' (sections and components) or 'id' (rows and columns) reuses its existing content, so 'contentType' is optional on such a node. A stored node this composition does not mention is detached from the experience, so read the existing layout first and send the complete structure. A write that would detach nodes is refused unless AllowNodeRemoval is true, and the refusal names what would be lost.")]
    public Dictionary<string, JsonElement>? Composition { get; set; }

    /// <summary>
    /// A plain bool that defaults to false, so leaving it out means node removal is not permitted.
    /// </summary>
    [Description("Set true to permit a composition write that detaches nodes currently on the experience. Leave false unless removal is what you intend: the refusal names each node that would be lost, and re-listing those nodes in 'nodes' — or omitting 'nodes' on their parent to keep its children — is usually the right fix. Only valid together with Composition.")]
    public bool AllowNodeRemoval { get; set; }

    /// <summary>
    /// Optional at the type level: no attribute enforces that it is present on create.
    /// </summary>
    [MaxLength(256)]
    [Description("The content type name. Required when creating (ContentKey omitted). Use paas_cms_list_content_types to find available types.")]
    public string? ContentType { get; set; }

    /// <summary>
    /// Gets the same length cap as ContentKey and Container. It is also a plain string, so GUID
    /// format is not checked here.
    /// </summary>
    [MaxLength(68)]
    [Description("Blueprint key (GUID) whose defaults pre-fill a NEW content item. Create path only — cannot be combined with ContentKey. ContentType must match the blueprint's content type. Values you supply win; blueprint defaults fill only the gaps. Use paas_cms_list_blueprints to find keys.")]
    public string? Blueprint { get; set; }

    [MaxLength(512)]
    [Description("The display name for the content item. Required when creating (ContentKey omitted).")]
    public string? DisplayName { get; set; }

    [MaxLength(68)]
    [Description("Parent container GUID. Omit for default placement (pages go under root, blocks/sections go to global shared asset folder). Only used when creating.")]
    public string? Container { get; set; }

    [MaxLength(512)]
    [Description("URL route segment for pages (e.g., 'about-us'). Only used when creating.")]
    public string? RouteSegment { get; set; }

    /// <summary>
    /// The pattern takes two or three letters, then any number of hyphen-prefixed subtags of one to
    /// eight letters or digits. For example, 'en' and 'en-US' pass, while 'e', 'en_US' and
    /// 'english' fail. MaxLength(20) separately caps long subtag chains that the pattern alone
    /// would allow.
    /// </summary>
    [MaxLength(20)]
    [RegularExpression(@"^[a-zA-Z]{2,3}(-[a-zA-Z0-9]{1,8})*$", ErrorMessage = "Locale must be a valid language code (e.g., 'en', 'sv', 'en-US').")]
    [Description("""
        Locale/language code (e.g., 'en', 'sv', 'de'). Required when creating (ContentKey omitted).

        When UPDATING an existing content item:
        - Set Locale to target a specific language branch. If that branch doesn't exist yet, it is auto-created as a draft seeded from the master language — this is how you create a new language version of existing content.
        - To add a new language version (e.g., German) to a content item that currently only has English, set Locale to the target language code (e.g., 'de') and use ContentVersion 0. Properties may be empty if you only want to create the branch.
        - If Locale is omitted on an update, the version identified by ContentVersion is updated in place and no new language version is ever created — regardless of what the user prompt says.
        """)]
    public string? Locale { get; set; }
}
