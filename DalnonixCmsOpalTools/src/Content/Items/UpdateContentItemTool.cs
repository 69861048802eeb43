/*
 * Creates or updates one content item through two entry points that run the same sequence. An Opal
 * tool returns problem objects on bad input. An MCP tool takes raw JSON strings and throws
 * McpException instead. Each entry point first checks access and impersonates the caller, then
 * validates either the key and version or the creation fields. When no key is given, it reads any
 * blueprint seed before creating the item. It then folds a "composition" property into the
 * composition argument, fills the gaps from the seed, and makes one update call. The shared static
 * helpers build the responses, so a change to the response shape affects both tools. Creation
 * happens before the update, so a failed update after creation leaves an existing item, and the
 * responses say so.
 */
using System.ComponentModel;
using System.Globalization;
using System.Security.Claims;
using System.Text.Json;
using System.Text;
using Microsoft.AspNetCore.Http;
using ModelContextProtocol;
using ModelContextProtocol.Server;
using Dalnonix.Cms.Opal.Core;
using Dalnonix.Cms.Opal.Core.Services;
using Dalnonix.Opal.Tools;

namespace Dalnonix.Cms.Opal.Tools.Content.Items;

/// <summary>
/// The primary-constructor services are used only by the instance method ExecuteAsync. The static
/// Execute cannot reach them, so it receives its own copies as parameters. Keep both parameter
/// lists in step when adding a dependency.
/// </summary>
[McpServerToolType]
internal class UpdateContentItemTool(ITalroRiaTokenHelper talroRiaTokenHelper, IUserImpersonationService userImpersonationService, IContentService contentService, IBlueprintService blueprintService)
{
    /// <summary>
    /// Both tool attributes use this description, so editing it changes what both entry points
    /// advertise. Apart from the parameter checks made in this class, the behaviour it promises is
    /// carried out by the content and blueprint services that the tool calls. This includes content
    /// area merging, the node-removal refusal, per-property outcomes and blueprint seeding.
    /// </summary>
    private const string ToolDescription = """
        Creates and/or updates a content item using JSON merge patch semantics.

        CREATE-AND-UPDATE (upsert): Omit ContentKey to create a new content item and update it with properties in a single call.
        Required for creation: ContentType, DisplayName, Locale. Optional: Container (GUID), RouteSegment.
        - Pages: omit Container for root placement. Provide RouteSegment for URL routing.
        - Blocks/Sections: omit Container for global shared asset folder placement.

        UPDATE ONLY: Provide ContentKey and ContentVersion to update an existing content item.
        Use version 0 for published content (a new draft will be created automatically).
        Use the draft version number to update an existing draft.

        Supported property types: string, number, boolean, XhtmlString (rich text), ContentReference (cms://content/{guid}), ContentArea (array of shared "reference" and/or inline "contentType" items — merged, not replaced), ContentAreaItem (a single content area item object — replaced), List<ContentReference> (array of cms:// URIs), List<T> where T is a scalar type such as string, int, or bool (array of values), LinkItemCollection (array of link objects), Block (inline block) properties (JSON object with nested property values), and PropertyUrl (cms://content/{guid} or external URL).

        DISPLAY NAME:
        To rename the content item (the name shown in the Edit UI), include "Name" in the Properties object:
        {
          "Properties": {"Name": "New Page Title"}
        }

        CRITICAL - PROPERTIES FORMAT:
        The "Properties" parameter must be a JSON OBJECT, not a JSON string.

        CORRECT:
        {
          "ContentKey": "...",
          "ContentVersion": 42,
          "Properties": {"MetaTitle": "My Title", "MetaDescription": "My description"}
        }

        WRONG (Properties as a string - will FAIL):
        {
          "ContentKey": "...",
          "Properties": "{\"MetaTitle\": \"My Title\"}"
        }

        JSON MERGE PATCH BEHAVIOR:
        - Only properties you specify will be updated
        - Unspecified properties remain unchanged
        - To CLEAR a property: set it to null
        - To set a string property to empty: set it to ""
        - To CLEAR an array/list property: set it to []
        - List and LinkItemCollection properties are REPLACED by the array you send
        - ContentArea properties are MERGED with what is already there — see CONTENT AREA PROPERTIES below

        CONTENT REFERENCES (ContentReference):
        Use the cms://content/{guid} URI format.
        - Get the target content key using paas_cms_get_content_data
        - Format: "cms://content/{guid}" where {guid} is without hyphens

        For single ContentReference:
        {
          "singleReference": "cms://content/92baf1230ad24eca943a9d23c628f8b2"
        }

        For List<ContentReference>:
        {
          "listOfReferences": [
            "cms://content/92baf1230ad24eca943a9d23c628f8b2",
            "cms://content/27029e9d99244985b732efeacf9a6a97"
          ]
        }

        URL PROPERTIES (PropertyUrl, e.g. UrlToPage, UrlToDoc, UrlToImage):
        Use the cms://content/{guid} format to link to CMS content:
        {
          "UrlToPage": "cms://content/92baf1230ad24eca943a9d23c628f8b2"
        }
        For external URLs, use the full URL:
        {
          "UrlToPage": "https://example.com"
        }

        CONTENT AREA PROPERTIES:
        Content Areas use a JSON array of item objects.

        CORRECT: "images": [{"reference": "cms://content/{guid}"}]
        WRONG: "images": "[{...}]" (JSON string - will FAIL)

        Each item must have EITHER a "reference" (an existing content item, shared into the area)
        OR a "contentType" (a new block created inline in the area). On an inline item "properties" is optional —
        omit it for a block with nothing set yet:
        {
          "MainContentArea": [
            {"reference": "cms://content/10587052ed934c6e825d8a354e22424c"},
            {"contentType": "ProductHeroBlock", "displayName": "Spring hero", "properties": {"Heading": "Spring is here"}}
          ]
        }

        CONTENT AREAS ARE MERGED, NOT REPLACED:
        - Items already in the area that your array does not mention are KEPT
        - To remove all items, send an explicit empty array []. This is the only way to clear a Content Area — a non-empty array never deletes existing items
        - An item with a "reference" that matches one already in the area replaces it IN PLACE, keeping its position
        - An item with a "reference" not already in the area is APPENDED
        - An inline item with no "key" field is APPENDED as a new block

        WRITING BACK WHAT YOU READ:
        Whatever paas_cms_get_content_data returns for a Content Area can be sent back unchanged. The read emits
        "inline", "contentType" and "displayName" on shared items; those are accepted and ignored on write. Inline
        items come back with a "key" — keep it and that block is updated in place; drop it and you create a second copy.
        A "key" must be a non-empty string or null (what the read emits for a block the editor never keyed); any other
        value is rejected rather than guessed at.

        CONTENT AREA ITEM PROPERTIES (ContentAreaItem):
        A ContentAreaItem holds exactly one item. Send ONE item object — not an array, not a string — in the same shape
        as a Content Area entry. It replaces whatever item is there; send null to clear it:
        {
          "Hero": {"reference": "cms://content/10587052ed934c6e825d8a354e22424c"}
        }
        {
          "Hero": {"contentType": "HeroBlock", "displayName": "Spring hero", "properties": {"Heading": "Spring is here"}}
        }

        "properties" ON A SHARED ITEM IS IGNORED:
        A "reference" item points at content that lives on its own. Sending "properties" alongside it does NOT update
        that content — call this tool again with that item's own ContentKey. The response reports the area as written
        with a "reason" naming how many items' properties were ignored.

        LINK ITEM COLLECTION (LinkItemCollection):
        {
          "links": [
            {
              "text": "Display text",
              "url": "cms://content/{guid}",
              "title": "",
              "target": ""
            }
          ]
        }
        IMPORTANT: Do NOT include contentLink, typeIdentifier, publicUrl, or attributes — CMS sets these automatically.

        BLOCK PROPERTIES (inline blocks):
        Block properties are JSON objects containing the nested property values directly.
        {
          "ContactInfo": {
            "Heading": "Get in touch",
            "LinkText": "Contact us"
          }
        }
        Nested properties support the same types as top-level properties (string, number, boolean, ContentReference, XhtmlString, etc.).

        LIST PROPERTIES (List<string>, List<int>, etc.):
        {
          "Tags": ["tag1", "tag2", "tag3"],
          "Scores": [10, 20, 30]
        }
        To CLEAR a list: set it to [].

        RICH TEXT / XHTML (XhtmlString):
        - Write HTML as a SINGLE continuous string WITHOUT \n newlines between tags
        - CORRECT: "<p>Some text</p><p>More text</p>"
        - WRONG: "<p>\nSome text\n</p>\n<p>\nMore text\n</p>"
        - To add links: <a href="cms://content/{guid}">Link text</a>
        - IMPORTANT: Retrieve existing value first via paas_cms_get_content_data, then APPEND new content

        EXPERIENCE COMPOSITION (Experience content types only):
        Use the dedicated Composition parameter to set the layout structure of an Experience. Composition placed inside Properties is also accepted and will be extracted automatically.

        Read the current layout first via paas_cms_get_content_data, then send the complete structure. A node stored on the experience that your composition does not mention is detached from it, so a write that would drop nodes is refused unless you set AllowNodeRemoval; the refusal names what would be lost.

        Structure: sections contain rows, rows contain columns. Components can be placed under rows or columns, or directly at the top level (section-enabled blocks only).
        - Sections require a "contentType" (e.g., "BlankSection") OR a "reference" in cms://content/{guid} format pointing to an existing shared section block
        - Components support INLINE CREATION with "component": { "contentType": "...", "properties": { ... } }
          OR a reference to an existing block with "component": { "reference": "cms://content/{guid}" }

        Example — section with inline components (creates blocks inline, no separate creation needed):
        {
          "Composition": {
            "nodes": [
              {
                "nodeType": "section",
                "contentType": "BlankSection",
                "displayName": "Hero",
                "nodes": [
                  {
                    "nodeType": "row",
                    "nodes": [
                      {
                        "nodeType": "column",
                        "nodes": [
                          {
                            "nodeType": "component",
                            "displayName": "Hero Block",
                            "component": {
                              "contentType": "HeroBlock",
                              "properties": {
                                "Heading": "Welcome",
                                "Description": "<p>Hero description</p>"
                              }
                            }
                          }
                        ]
                      }
                    ]
                  }
                ]
              }
            ]
          }
        }

        Example — component referencing an existing block:
        {
          "nodeType": "component",
          "displayName": "My Block",
          "component": {
            "reference": "cms://content/{guid}"
          }
        }

        Example — section from an existing shared section block (use "reference" instead of "contentType"):
        {
          "Composition": {
            "nodes": [
              {
                "nodeType": "section",
                "reference": "cms://content/{guid}",
                "displayName": "My Shared Section"
              }
            ]
          }
        }
        IMPORTANT: To add an existing shared block AS A SECTION (top-level), use "reference" on a "nodeType": "section" node. Do NOT add it as a component inside another section — that would nest it incorrectly.

        READ-MODIFY-WRITE OF AN EXISTING COMPOSITION:
        Composition accepts back, verbatim, the node shape that paas_cms_get_content_data emits — so you can read a layout, change one thing, and write it back without translating field names.

        Accepted field names (aliases of one another; supply either, but not two that disagree):
        - "type" or "nodeType" — the node type: section, row, column, component
        - "name" or "displayName" — the node's display name
        - "propertyBinding" or "id" — the node's identity. "UnstructuredData[<key>]" and a bare "<key>" are both accepted.

        A node that supplies an identity matching a node already on the experience reuses that node's content, so "contentType" is not required — omit it and the existing content is kept rather than recreated. Node keys survive the round trip, which is what makes selective edits safe.

        Step 1 — read (paas_cms_get_content_data). "Layout" comes back as a JSON string:
        {
          "properties": {
            "Layout": "{\"type\":\"outline\",\"nodes\":[{\"type\":\"section\",\"name\":\"Hero\",\"propertyBinding\":\"UnstructuredData[abc-123]\",\"displaySettings\":{}}],\"displaySettings\":{}}",
            "UnstructuredData": [
              {"key": "abc-123", "inline": true, "contentType": "HeroSection", "displayName": "Hero", "properties": {}}
            ]
          }
        }

        Step 2 — write it back with only the name changed. Parse "Layout", lift its "nodes" array, edit, and send it as Composition:
        {
          "ContentKey": "...",
          "ContentVersion": 42,
          "Composition": {
            "nodes": [
              {"type": "section", "name": "Hero — Spring", "propertyBinding": "UnstructuredData[abc-123]"}
            ]
          }
        }

        Step 3 — read again. The section still binds to "UnstructuredData[abc-123]", its HeroSection content is unchanged, and only the name differs.

        The whole parsed "Layout" object works as Composition too — only its "nodes" array is read, so "type" and "displaySettings" at the root are ignored. Composition may also be supplied as a JSON string and will be parsed.

        Two rules that make a verbatim write-back non-destructive:
        - Omitting "nodes" on a section, row or column keeps the children it already has. Sending "nodes": [] empties it.
        - An empty "displaySettings": {} keeps the styling already stored. A section's displayTemplateKey and displaySettings live on the section itself, so the read reports {} on the layout node; treating that as "clear" would strip the styling the read just described.

        REMOVING NODES IS OPT-IN:
        Omitting a stored node from "nodes" would detach it from the experience, so the write is refused instead:

          This composition would remove 2 node(s) currently on this experience: Body (bbb), Footer (ccc). These nodes
          and their content stay in the CMS but would be detached from this experience. If that is intended, set
          AllowNodeRemoval to true. Otherwise include them in 'nodes', or omit 'nodes' on their parent to keep its children.

        Almost always the fix is to start from the current layout and list every node, not to set the flag. Set AllowNodeRemoval only when removing those nodes is the point:
        {
          "ContentKey": "...",
          "ContentVersion": 42,
          "AllowNodeRemoval": true,
          "Composition": {
            "nodes": [
              {"type": "section", "name": "Hero", "propertyBinding": "UnstructuredData[aaa]"}
            ]
          }
        }

        A successful composition write reports what it did: "composition": {"added": 0, "removed": 4, "retained": 5}. "removed" counts nodes detached from this experience — the content itself stays in the CMS.

        PROPERTY WRITE OUTCOMES:
        Every property you supply is accounted for in the response, so you do not need a follow-up read to find out whether your write took effect:

          "properties": [
            {"name": "Heading", "outcome": "written"},
            {"name": "Summary", "outcome": "unverified", "reason": "The stored value could not be read back for verification."}
          ]

        - "written" — the write took effect. Either a value is stored, or the property is empty because emptying it is what you asked for. A "reason" alongside "written" is advisory: the write succeeded, and the reason names part of the input that was not applied — for example "properties" on a shared content area item.
        - "unverified" — the stored value could not be read back. This is not a failure; the write may well have succeeded.
        - "notPersisted" — you asked for a value and nothing is stored. The save already happened, so the item HAS changed.

        An update in which any property is "notPersisted" comes back as success: false, and the save is not undone:
        {
          "success": false,
          "contentKey": "a1b2c3d4-e5f6-7890-abcd-ef1234567890",
          "contentVersion": "42",
          "properties": [
            {"name": "Heading", "outcome": "written"},
            {"name": "GlobalSearchFullText", "outcome": "notPersisted", "reason": "The requested value did not persist."}
          ],
          "message": "The content item was saved (contentKey: ..., contentVersion: 42), but 1 property did not persist: GlobalSearchFullText. ..."
        }
        Do NOT retry the same write — it will produce the same result. The property is likely computed or read-only on this site; check the content type, and treat the other properties as already applied.

        CREATING FROM A BLUEPRINT:
        Set Blueprint to a blueprint key to pre-fill a NEW content item with that blueprint's defaults. Create path only — Blueprint together with ContentKey is rejected. Find keys with paas_cms_list_blueprints.

        {
          "ContentType": "LandingExperience",
          "DisplayName": "Spring campaign",
          "Locale": "en",
          "Blueprint": "3fa85f64-5717-4562-b3fc-2c963f66afa6",
          "Properties": {"Heading": "Spring 2026"}
        }

        - ContentType must match the blueprint's own content type; a mismatch is rejected and nothing is created.
        - Anything you supply wins. Blueprint defaults fill only the gaps: a property you send is kept as sent, and a Composition you send replaces the blueprint's entirely.
        - The response lists what the blueprint contributed in "blueprintSeeded". Reference-bearing defaults (content references, content areas, links, URLs) cannot be seeded and are listed in "blueprintSkipped" — set those explicitly if you need them.

        INSERTING A SECTION BLUEPRINT INTO AN EXISTING EXPERIENCE:
        There is no parameter for this — do it with the composition read-modify-write above. Call paas_cms_get_blueprint for the section blueprint, take its node from the returned composition, splice that node into the experience's current layout read via paas_cms_get_content_data, and write the complete layout back as Composition.

        CREATING A NEW LANGUAGE VERSION OF EXISTING CONTENT:
        To add a new language branch (e.g., German) to a content item that currently only exists in another language (e.g., English):
        - Set ContentKey to the existing content's GUID
        - Set ContentVersion to 0
        - Set Locale to the new language code (e.g., 'de')
        - Properties may be empty {} if you only want to create the branch; include translations as properties to also fill in values

        Example - create an empty German branch:
        {
          "ContentKey": "8c8a70af-b278-4b73-b69b-7ff634021116",
          "ContentVersion": 0,
          "Locale": "de",
          "Properties": {}
        }

        Example - create a German branch with a translated heading:
        {
          "ContentKey": "8c8a70af-b278-4b73-b69b-7ff634021116",
          "ContentVersion": 0,
          "Locale": "de",
          "Properties": {"Heading": "Willkommen"}
        }

        The Locale parameter on UPDATE is what triggers language branch creation. If you omit Locale, no new language version will ever be created — the existing version identified by ContentVersion is updated in place.

        WORKFLOW:
        1. Use this tool to create and update content in a single call (omit ContentKey, provide ContentType, DisplayName, Locale, Properties, and for Experiences include Composition with inline components)
        2. Publish with paas_cms_publish_content_item when ready
        """;

    /// <summary>
    /// This is attached to the blueprint parameter of Execute. The create-only rule it states is
    /// enforced in both entry points before anything is created.
    /// </summary>
    internal const string BlueprintParameterDescription = "Blueprint key (GUID) whose defaults pre-fill a NEW content item. Create path only — cannot be combined with ContentKey. ContentType must match the blueprint's content type. Values you supply win; blueprint defaults fill only the gaps. Use paas_cms_list_blueprints to find keys.";

    /// <summary>
    /// This is the Opal entry point. It returns either an OpalProblem for input, authorization or
    /// service errors, or a payload dictionary or anonymous object that the tool framework
    /// serializes. It does not throw for expected failures.
    /// </summary>
    [OpalTool(Name = "paas_cms_update_content_item")]
    [OpalAuthorization("TalroRia", "default", true)]
    [Description(ToolDescription)]
    public async Task<object> ExecuteAsync(UpdateContentItemParameters parameters, OpalToolContext context)
    {
        (ClaimsPrincipal? principal, string? authError) = await talroRiaTokenHelper.Authorize(context.AuthorizationData);
        // Authorization runs before any parameter check, so a caller without access gets the
        // authorization failure even when the parameters are also malformed.
        if (authError != null)
        {
            return OpalProblem.AuthorizationFailed(authError);
        }

        // Impersonation happens here, before any call to the blueprint or content services. Every
        // later create, seed and update call therefore runs after the caller's identity is in
        // place.
        userImpersonationService.Impersonate(principal);

        // Whitespace-only values count as absent on both sides. A blueprint sent with a real
        // ContentKey is rejected before any service call, so the update path never sees a seed.
        if (!string.IsNullOrWhiteSpace(parameters.Blueprint) && !string.IsNullOrWhiteSpace(parameters.ContentKey))
        {
            return OpalProblem.Create("Invalid parameter combination", "Blueprint can only be used when creating a new content item.");
        }

        // createdNew decides the response shape. Once it is true, every failure payload carries
        // "created" and warns against creating the item again.
        bool createdNew = false;
        // This stays null unless a blueprint was supplied, fetched and returned a seed. A null
        // seed skips the whole merge step.
        BlueprintSeed? seed = null;

        // Both branches below assign these two values, so the update call always has a target key
        // and version.
        Guid contentGuid;
        int version;

        // A ContentKey of only whitespace is treated as omitted and leads to the create path
        // rather than a GUID parse failure.
        if (string.IsNullOrWhiteSpace(parameters.ContentKey))
        {
            // Creation path: ContentType, DisplayName, Locale are required
            if (string.IsNullOrWhiteSpace(parameters.ContentType))
            {
                return OpalProblem.Create("Missing parameter", "ContentType is required when creating a new content item (ContentKey omitted).");
            }
            if (string.IsNullOrWhiteSpace(parameters.DisplayName))
            {
                return OpalProblem.Create("Missing parameter", "DisplayName is required when creating a new content item (ContentKey omitted).");
            }
            if (string.IsNullOrWhiteSpace(parameters.Locale))
            {
                return OpalProblem.Create("Missing parameter", "Locale is required when creating a new content item (ContentKey omitted).");
            }

            // A null container lets the service choose the default placement. The description says
            // that is the root for pages and the shared asset folder for blocks.
            Guid? containerGuid = null;
            // Null, empty or "root" in any case means default placement. A whitespace-only value
            // such as " " is not caught here. It reaches TryParse and is rejected as an invalid
            // container. TryParse accepts the GUID with or without hyphens.
            if (!string.IsNullOrEmpty(parameters.Container) &&
                !string.Equals(parameters.Container, "root", StringComparison.OrdinalIgnoreCase))
            {
                if (!Guid.TryParse(parameters.Container, out var parsedContainer))
                {
                    return OpalProblem.Create("Invalid container", "Container must be a valid GUID format (with or without hyphens).");
                }
                containerGuid = parsedContainer;
            }

            if (!string.IsNullOrWhiteSpace(parameters.Blueprint))
            {
                // The blueprint key must parse before the service is asked for a seed. "Received"
                // echoes the raw input so the caller can see what was wrong.
                if (!Guid.TryParse(parameters.Blueprint, out var blueprintGuid))
                {
                    return OpalProblem.Create("Invalid blueprint key", $"Blueprint must be a GUID. Received: '{parameters.Blueprint}'.");
                }

                // Validate and read everything BEFORE creating, so a bad blueprint never leaves an
                // orphan item behind.
                BlueprintSeedResult seedResult = await blueprintService.GetBlueprintSeedAsync(blueprintGuid, parameters.ContentType, context.CancellationToken);
                // A failed seed lookup returns here, so nothing has been created yet. A missing
                // title falls back to "Unknown error" and the detail is passed through unchanged.
                if (!seedResult.Success)
                {
                    return OpalProblem.Create(seedResult.ErrorTitle ?? "Unknown error", seedResult.ErrorDetail);
                }

                // A seed result can succeed with a null Seed. In that case seed stays null and no
                // merge happens further down.
                seed = seedResult.Seed;
            }

            // This is the first write. From here on, every failure path must tell the caller that
            // the item exists.
            var createResult = await contentService.CreateContentItemAsync(parameters.ContentType, parameters.DisplayName, containerGuid, parameters.RouteSegment, parameters.Locale);

            // A failed create returns a problem and leaves createdNew false, so the caller may
            // safely retry the create.
            if (!createResult.Success)
            {
                return OpalProblem.Create(createResult.ErrorTitle ?? "Unknown error", createResult.ErrorDetail);
            }

            // After a successful create, the key and version are read with null-forgiving
            // operators. The version arrives as a string and is parsed invariantly, so "42"
            // becomes 42. The update below then targets that fresh version.
            contentGuid = createResult.ContentGuid!.Value;
            version = int.Parse(createResult.ContentVersion!, CultureInfo.InvariantCulture);
            // This is set only after the create succeeded, so the "created" flags in responses
            // never refer to an item that was not made.
            createdNew = true;
        }
        else
        {
            // Update path: ContentKey provided
            if (!Guid.TryParse(parameters.ContentKey, out contentGuid))
            {
                return OpalProblem.Create("Invalid content key", "ContentKey must be a valid GUID format (with or without hyphens).");
            }

            // A null or negative version is rejected. Zero passes and is the published-version
            // value named in the message.
            if (parameters.ContentVersion == null || parameters.ContentVersion < 0)
            {
                return OpalProblem.Create("Missing parameter", "ContentVersion is required when updating an existing content item. Use 0 for the published version.");
            }

            // On the update path, the version is taken exactly as the caller sent it. It is not
            // looked up or checked against the item here.
            version = parameters.ContentVersion.Value;
        }

        // Collect the supplied properties; a JSON null becomes a null value
        var properties = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);

        // The target dictionary ignores case. If two supplied keys differ only in case, whichever
        // is enumerated later overwrites the earlier one.
        foreach (var (key, value) in parameters.Properties)
        {
            // Handle "composition" inside Properties - extract it to the Composition dictionary
            if (key.Equals("composition", StringComparison.OrdinalIgnoreCase))
            {
                // Only use Properties.composition if the dedicated Composition parameter wasn't provided
                if (parameters.Composition == null)
                {
                    // The key match is case-insensitive. Extraction happens only when the
                    // dedicated Composition parameter is absent, so an explicit parameter always
                    // wins and the embedded value is dropped unread. A JSON null here extracts to
                    // nothing and leaves Composition null.
                    var (extracted, parseError) = ExtractComposition(value);
                    if (parseError != null)
                    {
                        return OpalProblem.Create("Invalid composition", parseError);
                    }
                    // This writes back into the parameters object. Later checks, and any later key
                    // that differs only in case, therefore see the composition as already
                    // supplied.
                    parameters.Composition = extracted;
                }
                // This key is skipped whether or not it was used, so "composition" is never sent
                // to the update call as an ordinary property.
                continue;
            }
            // A JSON null becomes a C# null, which the tool documents as clearing the property. An
            // empty string or [] stays a JsonElement, so "" and [] are kept apart from null.
            properties[key] = value.ValueKind == JsonValueKind.Null ? null : value;
        }

        // This runs only after every caller property and any embedded composition have been
        // collected. The seed's TryAdd then sees all caller keys, and a composition given inside
        // Properties also stops the seed's composition from being used.
        BlueprintMerge? merge = seed is null ? null : ApplyBlueprintSeed(seed, properties, parameters.Composition is not null);

        // The caller's composition wins. The seeded composition is used only when the merge kept
        // it. When neither exists, null is passed and no composition is sent.
        JsonElement? compositionElement = null;
        if (parameters.Composition != null)
        {
            compositionElement = JsonSerializer.SerializeToElement(parameters.Composition);
        }
        else if (merge?.SeededComposition is { } seededComposition)
        {
            compositionElement = JsonSerializer.SerializeToElement(seededComposition);
        }

        // One update call applies properties, composition, node-removal permission and locale
        // together. The seeded names tell the service which entries came from the blueprint rather
        // than from the caller.
        var result = await contentService.UpdateContentItemAsync(contentGuid, version, properties, compositionElement, parameters.AllowNodeRemoval, parameters.Locale, merge?.SeededPropertyNames, context.CancellationToken);

        // The order matters. Per-property results mean the item was saved but some values did not
        // persist. Without them, a fresh item still gets a partial-failure payload rather than a
        // bare problem, because it already exists.
        if (!result.Success)
        {
            if (result.PropertyResults is not null)
            {
                return BuildPropertyFailureResult(result, createdNew);
            }
            if (createdNew)
            {
                // The reason is "title: detail" when a detail exists, for example "Save failed:
                // Version locked", and only the title otherwise. Either part falls back to
                // "Unknown error" when the title is missing.
                string reason = !string.IsNullOrWhiteSpace(result.ErrorDetail)
                    ? $"{result.ErrorTitle ?? "Unknown error"}: {result.ErrorDetail}"
                    : result.ErrorTitle ?? "Unknown error";
                // The version reported is the one the create returned, which is the version a
                // retry should target.
                return BuildUpsertPartialFailureResult(contentGuid, version.ToString(CultureInfo.InvariantCulture), reason);
            }
            // This is reached only on the update path with no per-property results. Nothing new
            // was created, so a plain problem is enough.
            return OpalProblem.Create(result.ErrorTitle ?? "Unknown error", result.ErrorDetail);
        }

        // On success, the merge is passed along so the payload can report what the blueprint
        // filled and what it could not.
        return BuildUpdateSuccessResult(result, createdNew, merge);
    }

    /// <summary>
    /// Spends a blueprint seed: copies its defaults into the properties the caller sent.
    /// A caller value always wins — this only fills properties the caller left out, so the merge
    /// direction is "start from the caller's request", never the reverse.
    /// </summary>
    private static BlueprintMerge ApplyBlueprintSeed(BlueprintSeed seed, Dictionary<string, object?> properties, bool compositionSupplied)
    {
        // This set holds only real property names. It ignores case to match the properties
        // dictionary, which it describes to the update call.
        var seededPropertyNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // This is the list reported to the caller. Unlike the name set, it can also end with the
        // label "Composition".
        var seeded = new List<string>();

        foreach ((string name, object? value) in seed.Properties)
        {
            // TryAdd uses the dictionary's case-insensitive comparer. A key the caller sent, even
            // with a null meaning "clear", blocks the default. For example, caller {Heading} and
            // seed {Heading, Summary} seed only Summary. A second seed name that differs only in
            // case is also refused.
            if (properties.TryAdd(name, NormalizeSeedValue(value)))
            {
                seededPropertyNames.Add(name);
                seeded.Add(name);
            }
        }

        // A seeded composition is used only when the caller supplied none, either directly or
        // inside Properties, and the seed actually has one.
        bool seedComposition = !compositionSupplied && seed.Composition is not null;
        if (seedComposition)
        {
            seeded.Add("Composition");
        }

        // Skipped defaults pass through from the seed unchanged. The composition is handed on only
        // when it was chosen above, so the caller can fall back to it.
        return new BlueprintMerge(seededPropertyNames, seeded, seed.SkippedProperties, seedComposition ? seed.Composition : null);
    }

    /// <summary>
    /// Blueprint values arrive as typed CLR objects. Scalars pass through unchanged; every other
    /// shape is serialized to a JsonElement, the same form a caller-supplied value takes.
    /// </summary>
    private static object? NormalizeSeedValue(object? value)
    {
        // Null, strings, bool, the common numeric types, DateTime and Guid pass through as CLR
        // values. Anything else, such as a list or dictionary, becomes a JsonElement, matching the
        // form of caller-supplied values.
        return value is null or string or bool or int or long or double or float or decimal or DateTime or Guid ? value
            : JsonSerializer.SerializeToElement(value);
    }

    /// <summary>
    /// This builds the success payload shared by both entry points. Optional keys appear only when
    /// they carry data: "created", "composition", "properties" and "blueprintSkipped".
    /// "blueprintSeeded" is present whenever a merge happened, even when the list is empty.
    /// </summary>
    private static Dictionary<string, object?> BuildUpdateSuccessResult(ContentUpdateResult result, bool createdNew, BlueprintMerge? merge = null)
    {
        var successPayload = new Dictionary<string, object?>
        {
            ["success"] = true
        };
        if (createdNew)
        {
            successPayload["created"] = true;
        }
        // The key and version are taken from the update result, not from the local values. The
        // version reported is therefore the one actually saved, which can differ from a 0 sent for
        // published content.
        successPayload["contentKey"] = result.ContentGuid!.ToString();
        successPayload["contentVersion"] = result.ContentVersion;
        successPayload["status"] = result.Status;
        // The counts are copied into a plain object so they serialize as lowercase added, removed
        // and retained.
        if (result.CompositionChanges is { } compositionChanges)
        {
            successPayload["composition"] = new
            {
                added = compositionChanges.Added,
                removed = compositionChanges.Removed,
                retained = compositionChanges.Retained
            };
        }
        if (result.PropertyResults is { } propertyResults)
        {
            successPayload["properties"] = BuildPropertyOutcomes(propertyResults);
        }
        if (merge is not null)
        {
            successPayload["blueprintSeeded"] = merge.Seeded;
            // Skipped defaults are listed only when there are some, so an absent key means
            // everything the seed carried was applied or overridden.
            if (merge.Skipped.Count > 0)
            {
                successPayload["blueprintSkipped"] = merge.Skipped;
            }
        }
        string message = createdNew ? "Content item created and updated successfully." : "Content item updated successfully.";
        // The sentence appended depends on the count. One skip gives the singular wording; three
        // gives " 3 blueprint defaults could not be seeded…", which tells the caller to set those
        // values explicitly.
        if (merge is not null && merge.Skipped is { Count: > 0 })
        {
            message += merge.Skipped.Count == 1
                ? " 1 blueprint default could not be seeded (reference/content-area type); set it explicitly."
                : $" {merge.Skipped.Count} blueprint defaults could not be seeded (reference/content-area types); set them explicitly.";
        }
        successPayload["message"] = message;
        return successPayload;
    }

    /// <summary>
    /// This turns service outcomes into the names documented in the tool description. The switch
    /// maps any value other than NotPersisted and Unverified to "written".
    /// </summary>
    private static object[] BuildPropertyOutcomes(IReadOnlyList<PropertyWriteResult> propertyResults)
    {
        return propertyResults.Select(p =>
        {
            var outcomeName = p.Outcome switch
            {
                PropertyWriteOutcome.NotPersisted => "notPersisted",
                PropertyWriteOutcome.Unverified => "unverified",
                _ => "written"
            };
            var entry = new Dictionary<string, object?>
            {
                ["name"] = p.Name,
                ["outcome"] = outcomeName
            };
            // A reason is emitted only when it is non-empty, so an entry with "written" and no
            // reason means a plain success.
            if (!string.IsNullOrEmpty(p.Reason))
            {
                entry["reason"] = p.Reason;
            }
            // Each entry is boxed to object so the result is a single object[] that serializes as
            // an array of objects.
            return (object)entry;
        }).ToArray();
    }

    /// <summary>
    /// This is used when the save happened but some properties did not persist, so "success" is
    /// false even though the item changed. The key and version come from the result and point at
    /// what was saved.
    /// </summary>
    private static Dictionary<string, object?> BuildPropertyFailureResult(ContentUpdateResult result, bool createdNew)
    {
        var failurePayload = new Dictionary<string, object?>
        {
            ["success"] = false,
            ["contentKey"] = result.ContentGuid!.ToString(),
            ["contentVersion"] = result.ContentVersion
        };
        if (createdNew)
        {
            failurePayload["created"] = true;
        }
        if (result.PropertyResults is { } propertyResults)
        {
            failurePayload["properties"] = BuildPropertyOutcomes(propertyResults);
        }

        // The message takes the detail first, then the title, then a default, so the service's
        // explanation reaches the caller when it has one.
        string message = result.ErrorDetail ?? result.ErrorTitle ?? "One or more properties did not persist.";
        // For a fresh item, the warning names its key so the caller fixes the properties there
        // instead of creating a duplicate.
        if (createdNew)
        {
            message += $" IMPORTANT: this call created the content item — do NOT create it again. " +
                       $"Address the properties on contentKey \"{result.ContentGuid}\".";
        }
        failurePayload["message"] = message;
        return failurePayload;
    }

    /// <summary>
    /// This builds the response for a create that succeeded followed by an update that failed
    /// without per-property results. "success" is false and "created" is true.
    /// </summary>
    private static object BuildUpsertPartialFailureResult(Guid contentKey, string contentVersion, string reason)
    {
        // Trailing whitespace, then trailing dots and spaces, are removed so the reason fits
        // before the sentence that follows. For example, "Save failed: Locked. " becomes "Save
        // failed: Locked".
        string detail = reason.TrimEnd().TrimEnd('.', ' ');

        // This is an anonymous object, so its member names, including the shorthand
        // contentVersion, become the serialized keys. The message repeats the key and version a
        // retry needs.
        return new
        {
            success = false,
            created = true,
            contentKey = contentKey.ToString(),
            contentVersion,
            message = $"The content item was created (contentKey: {contentKey}, contentVersion: {contentVersion}), " +
                      $"but applying the properties did not succeed: {detail}. IMPORTANT: the item already " +
                      $"exists — do NOT create it again. Retry {"paas_cms_update_content_item"} using ContentKey " +
                      $"\"{contentKey}\" and ContentVersion {contentVersion} to finish setting the properties."
        };
    }

    /// <summary>
    /// This is the MCP entry point. Properties and composition arrive as JSON text, the principal
    /// is passed in and impersonated directly, and every input or service error is thrown as
    /// McpException. Successes and saved-but-incomplete writes are returned as a serialized JSON
    /// string.
    /// </summary>
    [McpServerTool(Name = "paas_cms_update_content_item"), Description(ToolDescription)]
    public static async Task<string> Execute(
        ClaimsPrincipal user,
        IUserImpersonationService userImpersonationService,
        IContentService contentService,
        IBlueprintService blueprintService,
        [Description("""
            JSON object of properties to update (merge patch semantics). Only provided properties are changed.

            For ContentArea properties, send an array of items. Each item is either {"reference": "cms://content/{guid}"}
            for existing content, or {"contentType": "..."} to create a block inline in the area, optionally with
            "properties": {...} to set values on it.
            The array is MERGED into the area: items already there that you do not mention are kept, an item whose
            reference matches one already there replaces it in place, and anything else is appended. An explicit empty
            array [] is the only way to clear a ContentArea. "properties" sent alongside a "reference" is ignored — update
            that content item directly — and the response says so in the property's "reason".
            """)] string properties,
        [Description("The key (GUID) of the content item to update. Omit to create a new item.")] string? contentKey = null,
        [Description("The version (WorkID) to update. Required for updates. Use 0 for published content.")] int? contentVersion = null,
        [Description("Composition layout for Experience content types (JSON object with 'nodes' array). A node stored on the experience that this composition does not mention is detached from it; that is refused unless allowNodeRemoval is true.")] string? composition = null,
        [Description("Set true to permit a composition write that detaches nodes currently on the experience. Leave false unless you intend to remove nodes: the refusal names what would be lost, and re-listing those nodes is usually the right fix.")] bool allowNodeRemoval = false,
        [Description("Content type name. Required when creating (contentKey omitted).")] string? contentType = null,
        [Description("Display name. Required when creating (contentKey omitted).")] string? displayName = null,
        [Description("Parent container GUID. Omit for default placement.")] string? container = null,
        [Description("URL route segment for pages (e.g., 'about-us'). Only used when creating.")] string? routeSegment = null,
        [Description("Locale/language code (e.g., 'en', 'sv'). Required when creating.")] string? locale = null,
        [Description(BlueprintParameterDescription)] string? blueprint = null,
        CancellationToken cancellationToken = default)
    {
        // A missing or malformed properties value is rejected before impersonation or any service
        // call.
        Dictionary<string, JsonElement> parsedProperties;
        try
        {
            // The literal text "null" deserializes to null and becomes an empty dictionary. An
            // array, a bare value or an empty string makes the deserializer throw, and that is
            // reported as the error below.
            parsedProperties = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(properties) ?? new Dictionary<string, JsonElement>();
        }
        catch (JsonException)
        {
            throw new McpException("The 'properties' parameter must be a valid JSON object.");
        }

        // Whitespace-only composition text counts as absent. The text "null" parses to null and
        // also counts as absent, so a "composition" key inside properties can still fill it.
        Dictionary<string, JsonElement>? compositionDict = null;
        if (!string.IsNullOrWhiteSpace(composition))
        {
            try
            {
                compositionDict = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(composition);
            }
            catch (JsonException)
            {
                throw new McpException("The 'composition' parameter must be a valid JSON object.");
            }
        }

        // Impersonation comes after both JSON parses, so a malformed request is turned away first.
        userImpersonationService.Impersonate(user);

        // This applies the same rule as the Opal path, but it throws instead of returning. The
        // blueprint is refused before any creation.
        if (!string.IsNullOrWhiteSpace(blueprint) && !string.IsNullOrWhiteSpace(contentKey))
        {
            throw new McpException("Blueprint can only be used when creating a new content item.");
        }

        bool createdNew = false;
        BlueprintSeed? seed = null;

        Guid contentGuid;
        int version;

        // This is the same create-or-update split as ExecuteAsync. Required creation fields and
        // the container rules match, including the case-insensitive "root" and whitespace being
        // rejected by the GUID parse.
        if (string.IsNullOrWhiteSpace(contentKey))
        {
            // Creation path: contentType, displayName, locale are required
            if (string.IsNullOrWhiteSpace(contentType))
            {
                throw new McpException("ContentType is required when creating a new content item (contentKey omitted).");
            }
            if (string.IsNullOrWhiteSpace(displayName))
            {
                throw new McpException("DisplayName is required when creating a new content item (contentKey omitted).");
            }
            if (string.IsNullOrWhiteSpace(locale))
            {
                throw new McpException("Locale is required when creating a new content item (contentKey omitted).");
            }

            Guid? containerGuid = null;
            if (!string.IsNullOrEmpty(container) &&
                !string.Equals(container, "root", StringComparison.OrdinalIgnoreCase))
            {
                if (!Guid.TryParse(container, out var parsedContainer))
                {
                    throw new McpException("Container must be a valid GUID format (with or without hyphens).");
                }
                containerGuid = parsedContainer;
            }

            if (!string.IsNullOrWhiteSpace(blueprint))
            {
                if (!Guid.TryParse(blueprint, out var blueprintGuid))
                {
                    throw new McpException($"Blueprint must be a GUID. Received: '{blueprint}'.");
                }

                // The seed is fetched before the create, so a bad blueprint or a content type
                // mismatch throws with nothing created. This path passes the cancellation token to
                // both service calls.
                BlueprintSeedResult seedResult = await blueprintService.GetBlueprintSeedAsync(blueprintGuid, contentType, cancellationToken);
                if (!seedResult.Success)
                {
                    throw new McpException($"{seedResult.ErrorTitle}: {seedResult.ErrorDetail}");
                }

                seed = seedResult.Seed;
            }

            var createResult = await contentService.CreateContentItemAsync(contentType, displayName, containerGuid, routeSegment, locale, cancellationToken);

            if (!createResult.Success)
            {
                throw new McpException($"{createResult.ErrorTitle}: {createResult.ErrorDetail}");
            }

            // The version string returned by the create is parsed invariantly, as on the Opal
            // path, and becomes the version the update writes to.
            contentGuid = createResult.ContentGuid!.Value;
            version = int.Parse(createResult.ContentVersion!, CultureInfo.InvariantCulture);
            createdNew = true;
        }
        else
        {
            // Update path: contentKey provided
            if (!Guid.TryParse(contentKey, out contentGuid))
            {
                throw new McpException("ContentKey must be a valid GUID format (with or without hyphens).");
            }

            // Null or negative is rejected. Zero is accepted as the published version.
            if (contentVersion == null || contentVersion < 0)
            {
                throw new McpException("ContentVersion is required when updating an existing content item. Use 0 for the published version.");
            }

            version = contentVersion.Value;
        }

        // This dictionary ignores case, like the Opal path. Keys differing only in case collapse
        // to the one enumerated last, and the blueprint merge relies on the same comparer.
        var propertyValues = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);

        foreach (var (key, value) in parsedProperties)
        {
            // Handle "composition" inside properties - only used when the composition parameter wasn't provided
            if (key.Equals("composition", StringComparison.OrdinalIgnoreCase))
            {
                // An explicit composition parameter wins. Otherwise the embedded value is
                // extracted, and a JSON null there leaves composition unset.
                if (compositionDict == null)
                {
                    var (extracted, parseError) = ExtractComposition(value);
                    if (parseError != null)
                    {
                        throw new McpException($"Invalid composition: {parseError}");
                    }
                    compositionDict = extracted;
                }
                continue;
            }
            // A JSON null means clear. Any other value, including "" and [], is sent as the
            // JsonElement received.
            propertyValues[key] = value.ValueKind == JsonValueKind.Null ? null : value;
        }

        // The merge runs after the composition may have been taken from properties, so either
        // source of composition stops the seeded one.
        BlueprintMerge? merge = seed is null ? null : ApplyBlueprintSeed(seed, propertyValues, compositionDict is not null);

        JsonElement? compositionElement = null;
        if (compositionDict != null)
        {
            compositionElement = JsonSerializer.SerializeToElement(compositionDict);
        }
        else if (merge?.SeededComposition is { } seededComposition)
        {
            compositionElement = JsonSerializer.SerializeToElement(seededComposition);
        }

        // This is the same single update call as the Opal path, here with the MCP-supplied
        // cancellation token.
        var result = await contentService.UpdateContentItemAsync(contentGuid, version, propertyValues, compositionElement, allowNodeRemoval, locale, merge?.SeededPropertyNames, cancellationToken);

        if (!result.Success)
        {
            // When the item was saved and per-property results exist, a failure payload is
            // returned rather than thrown, so the caller still learns which properties were
            // written.
            if (result.PropertyResults is not null)
            {
                return JsonSerializer.Serialize(BuildPropertyFailureResult(result, createdNew));
            }
            if (createdNew)
            {
                // For a freshly created item, the error becomes a returned partial-failure
                // payload, because throwing would hide that the item now exists.
                return JsonSerializer.Serialize(BuildUpsertPartialFailureResult(contentGuid, version.ToString(CultureInfo.InvariantCulture), $"{result.ErrorTitle}: {result.ErrorDetail}"));
            }
            throw new McpException($"{result.ErrorTitle}: {result.ErrorDetail}");
        }

        // Success returns the same payload shape as the Opal path, serialized to a string.
        return JsonSerializer.Serialize(BuildUpdateSuccessResult(result, createdNew, merge));
    }

    /// <summary>
    /// This accepts a composition given as an object or as JSON text. It returns a value, or an
    /// error message, or neither when the value was JSON null. An empty string is neither an
    /// object, non-empty text nor null, so it ends in the "got String" error.
    /// </summary>
    private static (Dictionary<string, JsonElement>? composition, string? error) ExtractComposition(JsonElement value)
    {
        if (value.ValueKind == JsonValueKind.Object)
        {
            // The raw text of the object is re-read into a dictionary whose values are
            // JsonElements, the same form the dedicated composition parameter produces.
            return (JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(value.GetRawText()), null);
        }
        if (value.ValueKind == JsonValueKind.String)
        {
            string? jsonString = value.GetString();
            if (!string.IsNullOrEmpty(jsonString))
            {
                try
                {
                    // Text that parses to null, such as "null", yields no composition and no
                    // error. Malformed text yields the message below.
                    return (JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(jsonString), null);
                }
                catch (JsonException)
                {
                    return (null, "The 'composition' value in Properties is not valid JSON. Provide composition as a JSON object, not a string.");
                }
            }
        }
        // A JSON null means "no composition". It is not an error, so a caller who sends null
        // inside Properties is not refused.
        if (value.ValueKind == JsonValueKind.Null)
        {
            return (null, null);
        }

        // Numbers, booleans, arrays and empty strings all end here. The message names the JSON
        // kind received.
        return (null, $"The 'composition' value in Properties must be a JSON object, got {value.ValueKind}.");
    }

    /// <summary>
    /// What a blueprint seed contributed to the create request.
    /// <paramref name="Skipped"/> lists reference-bearing defaults the seed could not
    /// apply — surfacing them beats dropping them silently.
    /// </summary>
    private sealed record BlueprintMerge(
        IReadOnlySet<string> SeededPropertyNames,
        IReadOnlyList<string> Seeded,
        IReadOnlyList<string> Skipped,
        object? SeededComposition);
}
