/*
 * Changes an existing content type's display name, description and property definitions for an
 * administrator, through two entry points that share one core routine. The Opal entry point
 * authorizes the request token and turns failures into problem objects, while the MCP entry point
 * receives an already resolved user and turns failures into McpException; both pass the same
 * arguments to ExecuteCore. ExecuteCore impersonates the user, rejects non-admins and hands the
 * raw inputs to the content type service. A failed service result becomes a
 * ToolExecutionException, which each entry point maps to its own error form.
 */
using System.ComponentModel;
using System.Security.Claims;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using ModelContextProtocol;
using ModelContextProtocol.Protocol;
using ModelContextProtocol.Server;
using Dalnonix.Cms.Opal.Core;
using Dalnonix.Cms.Opal.Core.Services;
using Dalnonix.Opal.Tools;

namespace Dalnonix.Cms.Opal.Tools.Content.ContentTypes;

/// <summary>
/// Tool for updating existing content types in Dalnonix CMS using JSON merge patch semantics.
/// </summary>
/// <remarks>
/// Content types define the structure of content items including their properties.
/// Only the provided fields will be updated; all other fields remain unchanged.
/// </remarks>
[McpServerToolType]
internal class UpdateContentTypeTool(ITalroRiaTokenHelper talroRiaTokenHelper, IUserImpersonationService userImpersonationService, IContentTypesService contentTypesService)
{
    /// <summary>
    /// The tool description sent to the MCP client (Opal AI), explaining when and how to use this tool.
    /// </summary>
    private const string ToolDescription =
        """
        Updates an existing content type in CMS using JSON merge patch semantics.
        Only properties that are provided in the request will be updated; all other properties remain unchanged.

        Use `paas_cms_list_content_types` to find available content types and their keys.

        Parameters:
        - key (required): The unique key of the content type to update.
        - displayName (optional): New human-readable display name.
        - description (optional): New description of the content type.
        - properties (optional): JSON object describing properties to add, update, or remove.

        Properties JSON format example - updating an existing property's display name:
        {
            "Title": {
                "DisplayName": "Page Title"
            }
        }

        Properties JSON format example - adding a new property:
        {
            "Subtitle": {
                "Type": "string",
                "DisplayName": "Subtitle",
                "Description": "A subtitle for the page",
                "IsRequired": false
            }
        }

        Properties JSON format example - removing a property (set value to null):
        {
            "ObsoleteProperty": null
        }

        Properties JSON format example - mixed operations (add, update, and remove in one call):
        {
            "NewField": { "Type": "string", "DisplayName": "New Field" },
            "ExistingField": { "DisplayName": "Updated Name" },
            "OldField": null
        }

        Supported property types: string, longstring, boolean, integer, number, float, datetime, date, url, xhtmlstring, richtext, contentreference, contentarea, linkcollection, linkitemcollection, stringlist, integerlist, dropdown, checkboxlist.

        For contentreference and contentarea types, you can also specify AllowedTypes and RestrictedTypes as arrays of content type names.
        Example: {"Image": {"Type": "contentreference", "AllowedTypes": ["ImageFile", "SvgImage"], "RestrictedTypes": ["VideoFile"]}}

        For contentreference types, you can also specify ReferenceType as the name of a content type to set as the reference type (specifies which content type this reference points to).
        Example: {"Hero": {"Type": "contentreference", "ReferenceType": "HeroBlock"}}

        For url properties, you can specify UIHint to control the link type: 'image' (URL to image), 'mediafile' (URL to document), 'video' (URL to video), 'textarea' (multi-line text area).
        Example: {"Image": {"Type": "url", "UIHint": "image"}}

        Any property can be marked as LanguageSpecific (boolean). When true, the property holds a separate value per language branch; when false (the default), the value is shared across all language branches. Set this when translators need to edit the value per locale.
        Example: {"Headline": {"Type": "string", "LanguageSpecific": true}}

        For dropdown and checkboxlist types, you must also specify Options as a JSON object mapping display labels to stored values.
        Example: {"Color": {"Type": "dropdown", "DisplayName": "Favorite Color", "Options": {"Red": "red", "Blue": "blue", "Green": "green"}}}
        """;

    /// <summary>
    /// Opal entry point; it registers the same tool name and description as the MCP method below,
    /// so both protocols expose one tool backed by ExecuteCore.
    /// </summary>
    [Dalnonix.Opal.Tools.OpalToolAttribute(Name = "paas_cms_update_content_type")]
    [OpalAuthorization]
    [Description(ToolDescription)]
    public async Task<object> ExecuteAsync(
        UpdateContentTypeParameters parameters,
        OpalToolContext context
    )
    {
        // Authorize yields either a user or a failure reason, and the reason is checked first; the
        // user is used only when no reason came back, which the null-forgiving operator below
        // relies on.
        var (user, authorizationFailureReason) = await talroRiaTokenHelper.Authorize(context.AuthorizationData);
        if (authorizationFailureReason != null)
        {
            return OpalProblem.AuthorizationFailed(authorizationFailureReason);
        }

        try
        {
            // Only two exception types become Opal problem results: UnauthorizedAccessException,
            // thrown for non-admins, becomes AccessDenied, and ToolExecutionException, thrown when
            // the service reports failure, keeps its title and detail; any other exception
            // propagates out of this method.
            return await ExecuteCore(userImpersonationService, contentTypesService, user!, parameters.Key, parameters.DisplayName, parameters.Description, parameters.Properties, context.CancellationToken);
        }
        catch (UnauthorizedAccessException ex)
        {
            return OpalProblem.AccessDenied(ex.Message);
        }
        catch (ToolExecutionException ex)
        {
            return OpalProblem.Create(ex.Title, ex.Detail);
        }
    }

    /// <summary>
    /// MCP entry point: the user arrives as a ClaimsPrincipal parameter and no token authorization
    /// runs here, so the admin check inside ExecuteCore is the only access check this method
    /// applies.
    /// </summary>
    [McpServerTool(Name = "paas_cms_update_content_type"), Description(ToolDescription)]
    public static async Task<string> Execute(
        ClaimsPrincipal user,
        IUserImpersonationService userImpersonationService,
        IContentTypesService contentTypesService,
        [Description("The unique key of the content type to update.")]
        string key,
        [Description("Optional new human-readable display name for the content type.")]
        string? displayName = null,
        [Description("Optional new description of the content type's purpose.")]
        string? description = null,
        [Description("Optional JSON object describing properties to add, update, or remove. Set a property to null to remove it.")]
        string? properties = null,
        CancellationToken cancellationToken = default
    )
    {
        try
        {
            var result = await ExecuteCore(userImpersonationService, contentTypesService, user, key, displayName, description, properties, cancellationToken);
            // The anonymous success object is serialized with its member names as written, giving
            // for example {"success":true,"key":"ArticlePage","message":"Content type updated
            // successfully."}.
            return JsonSerializer.Serialize(result);
        }
        catch (UnauthorizedAccessException ex)
        {
            throw new McpException(ex.Message);
        }
        catch (ToolExecutionException ex)
        {
            // Service failures reach the MCP client as one message joining title and detail, so a
            // title "Invalid property" with detail "Unknown type" becomes "Invalid property:
            // Unknown type".
            throw new McpException($"{ex.Title}: {ex.Detail}");
        }
    }

    /// <summary>
    /// Core execution logic shared between MCP and Opal tool invocations.
    /// </summary>
    private static async Task<object> ExecuteCore(
        IUserImpersonationService userImpersonationService,
        IContentTypesService contentTypesService,
        ClaimsPrincipal user,
        string key,
        string? displayName,
        string? description,
        string? properties,
        CancellationToken cancellationToken
    )
    {
        // The user is impersonated before the role check, and a non-admin is rejected before the
        // service is called, so no update is attempted for them.
        userImpersonationService.Impersonate(user);

        bool isAdmin = userImpersonationService.IsAdmin(user);
        if (!isAdmin)
            throw new UnauthorizedAccessException("This operation requires the CmsAdmin role.");
        
        // Key, display name, description and the properties JSON go to the service exactly as
        // received; nothing here parses or validates the properties string, so any problem with
        // its content is left for the service to detect.
        ContentTypeUpdateResult result = await contentTypesService.UpdateContentTypeAsync(key, displayName, description, properties, cancellationToken);

        if (!result.Success)
        {
            // A failed result is expected to carry both ErrorTitle and ErrorDetail, which are read
            // with the null-forgiving operator; the exception unwinds to whichever entry point
            // called ExecuteCore.
            throw new ToolExecutionException(result.ErrorTitle!, result.ErrorDetail!);
        }

        // The reported key comes from the service result rather than from the key parameter.
        return new
        {
            success = true,
            key = result.Key,
            message = "Content type updated successfully."
        };
    }
}

/// <summary>
/// Parameters for the UpdateContentType tool.
/// </summary>
internal class UpdateContentTypeParameters
{
    /// <summary>
    /// Key is the only required member; the 256-character limits here and on DisplayName and the
    /// 1024-character limit on Description are DataAnnotations on this Opal parameter object, and
    /// the MCP method's string parameters carry no such attributes.
    /// </summary>
    [System.ComponentModel.DataAnnotations.Required]
    [System.ComponentModel.DataAnnotations.MaxLength(256)]
    [Description("The unique key (name) of the content type to update. Use `paas_cms_list_content_types` to find available content types.")]
    public required string Key { get; set; }

    [System.ComponentModel.DataAnnotations.MaxLength(256)]
    [Description("Optional new human-readable display name for the content type.")]
    public string? DisplayName { get; set; }

    [System.ComponentModel.DataAnnotations.MaxLength(1024)]
    [Description("Optional new description of the content type's purpose.")]
    public string? Description { get; set; }

    /// <summary>
    /// Properties has no length limit and, like the other members, is forwarded unchanged to
    /// ExecuteCore as a raw JSON string.
    /// </summary>
    [Description("""
        Optional JSON object describing properties to add, update, or remove on the content type.
        Only properties included in this object will be modified; existing properties not mentioned are left unchanged.

        For new properties, a 'Type' field is required. Supported types: string, longstring, boolean, integer, number, float, datetime, date, url, xhtmlstring, richtext, contentreference, contentarea, linkcollection, linkitemcollection, stringlist, integerlist, dropdown, checkboxlist.

        For dropdown and checkboxlist types, an 'Options' field is required: a JSON object mapping display labels to stored values (e.g. {"Red": "red", "Blue": "blue"}).

        For existing properties, only the provided fields (DisplayName, Description, IsRequired, LanguageSpecific, SortOrder, Group, AllowedTypes, RestrictedTypes, ReferenceType, UIHint) will be updated.

        The group of a property must reference an existing property group. Use tool `paas_cms_list_property_groups` to list existing property groups and `paas_cms_create_property_group` to create a new property group.

        To remove a property, set its value to null (e.g. {"PropertyToRemove": null}).

        Example:
        {
            "Heading": {
                "Type": "string",
                "DisplayName": "Page Heading",
                "Description": "The main heading",
                "IsRequired": true,
                "SortOrder": 10
            },
            "ObsoleteField": null
        }
        """)]
    public string? Properties { get; set; }
}
