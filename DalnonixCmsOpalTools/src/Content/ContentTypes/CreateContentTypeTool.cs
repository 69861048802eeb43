/*
 * Creates a new content type in the CMS for an administrator, exposed twice: as an Opal tool that
 * takes a parameters object and as an MCP tool that takes separate arguments. The Opal entry
 * authorizes the incoming token first and returns problem objects on failure. The MCP entry
 * receives a resolved user and turns failures into McpException. Both hand the same values to
 * ExecuteCore, which impersonates the user, requires the admin role and passes the key, names,
 * base type and raw properties JSON to the content types service. Nothing here checks BaseType
 * against its listed values or parses Properties; the service result decides success.
 */
using Microsoft.Extensions.Logging;
using ModelContextProtocol;
using ModelContextProtocol.Server;
using Dalnonix.Cms.Opal.Core;
using Dalnonix.Cms.Opal.Core.Services;
using Dalnonix.Opal.Tools;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Security.Claims;
using System.Text.Json;

namespace Dalnonix.Cms.Opal.Tools.Content.ContentTypes;

/// <summary>
/// Input parameters for the CreateContentTypeTool.
/// </summary>
internal class CreateContentTypeParameters
{
    /// <summary>
    /// The machine-readable key that must be unique in the CMS.
    /// </summary>
    [Required]
    [MaxLength(256)]
    [Description("A machine-readable key that must be unique in the CMS. For example, a News article could have the key 'NewsArticle'.")]
    public required string Key { get; set; }

    /// <summary>
    /// The human-readable name for the content type.
    /// </summary>
    [Required]
    [MaxLength(256)]
    [Description("The human-readable name of the content type. For example, 'News Article'.")]
    public required string DisplayName { get; set; }

    /// <summary>
    /// Optional description of the content type.
    /// </summary>
    [MaxLength(1024)]
    [Description("An optional description of the content type and its purpose.")]
    public string? Description { get; set; }

    /// <summary>
    /// The base type of the content type (e.g., "_page", "_block").
    /// </summary>
    [Required]
    [Description("The base type of the content type. Available values: '_page', '_experience', '_block', '_component', '_section', '_media', '_image', '_video', '_contract'.")]
    public required string BaseType { get; set; }

    /// <summary>
    /// Optional JSON string defining content type properties.
    /// </summary>
    [MaxLength(16384)]
    [Description("""
        Optional JSON string defining properties on the content type.
        Each key is the property name and each value is an object with:
        - Type: string, longstring, boolean, integer, float, number, url, datetime, date, xhtmlstring, richtext, contentreference, contentarea, linkcollection, linkitemcollection, stringlist, integerlist, dropdown, checkboxlist
        - DisplayName: human-readable name
        - Description: short description
        - IsRequired: boolean (default false)
        - LanguageSpecific: boolean (default false). When true, the property holds a separate value per language branch (e.g., a Swedish translation and an English translation). When false, the value is shared across all language branches.
        - SortOrder: integer for display order
        - IndexingType: disabled, queryable, searchable
        - AllowedTypes: array of content type names that are allowed to be referenced (for contentreference and contentarea types)
        - RestrictedTypes: array of content type names that cannot be referenced (for contentreference and contentarea types)
        - ReferenceType: name of a content type to set as the reference type (for contentreference type only, specifies which content type this reference points to)
        - UIHint: editor hint string that controls the editing UI for this property. Common values: 'image' (URL to image), 'mediafile' (URL to document), 'video' (URL to video), 'textarea' (multi-line text area)
          Example: {"Image": {"Type": "url", "UIHint": "image"}}
        - Options: JSON object mapping display labels to stored values (required for dropdown and checkboxlist types)
          Example: {"Color": {"Type": "dropdown", "DisplayName": "Favorite Color", "Options": {"Red": "red", "Blue": "blue", "Green": "green"}}}

        Example:
        {
            "Title": {
                "Type": "string",
                "DisplayName": "Title",
                "Description": "The page title",
                "IsRequired": true,
                "SortOrder": 10
            },
            "Body": {
                "Type": "longstring",
                "DisplayName": "Body Text",
                "Description": "The main body text",
                "SortOrder": 20
            }
        }
        """)]
    public string? Properties { get; set; }
}

/// <summary>
/// As in the other tools, McpServerToolType registers the class for MCP discovery, while the
/// OpalTool attribute on ExecuteAsync registers the same operation for Opal.
/// </summary>
[McpServerToolType]
internal class CreateContentTypeTool
{
    /// <summary>
    /// Both Description attributes use this text. Its example response mirrors the anonymous object
    /// ExecuteCore builds (success, key, message), so a change to one should be matched in the
    /// other.
    /// </summary>
    private const string ToolDescription =
        """
        Creates a new content type in CMS.
        ⚠️IMPORTANT: New content types should follow the same conventions (for example naming conventions) as existing content types.
        Use `paas_cms_list_content_types` to get existing content types and `paas_cms_get_content_type_details` tool to get details, including all properties for a specific content type.
        The baseType field of a content type specifies the characteristics of the content type. The possible baseTypes are:
        - _page - Pages are used for defining content types that have a fixed position in the hierarchical site structure and can be requested by a user at a specific URL
        - _experience - Experiences are an extension of the Page content type, meaning they support all the features a Page does. Experiences also contain a dynamic area where editors can add Components and Sections.
        - _block - Blocks are reusable content structures that can be embedded within pages or other content. They are not positioned in the site structure and cannot be requested individually.
        - _component - Components are used to define smaller, reusable content structures. They are not positioned in the site structure and cannot be requested individually.
        - _section - Sections are an extension of the Component content type, meaning they support all the features a Component does. Sections also contain a dynamic area where editors can add Components in a grid structure. Sections can only be used in the dynamic area of Experiences.
        - _media - Media items are a content type associated with binary data.
        - _image - Images are an extension of the Media content type that represents an image.
        - _video - Videos are an extension of the Media content type that represents a video.
        - _contract - Contracts define a set of properties that other content types can implement. They act like interfaces and cannot have content instances created directly.

        Example response:
        {
            "success": true,
            "key": "NewsArticle",
            "message": "Content type 'NewsArticle' created successfully."
        }
        """;
    /// <summary>
    /// Only the Opal path uses these injected services; the static MCP path receives its own
    /// instances as method parameters.
    /// </summary>
    private readonly ITalroRiaTokenHelper _talroRiaTokenHelper;
    private readonly IUserImpersonationService _userImpersonationService;
    private readonly IContentTypesService _contentTypesService;

    public CreateContentTypeTool(ITalroRiaTokenHelper talroRiaTokenHelper, IUserImpersonationService userImpersonationService, IContentTypesService contentTypesService)
    {
        _talroRiaTokenHelper = talroRiaTokenHelper;
        _userImpersonationService = userImpersonationService;
        _contentTypesService = contentTypesService;
    }

    /// <summary>
    /// Creates a new content type in CMS.
    /// </summary>
    /// <param name="parameters">The parameters for creating the content type.</param>
    /// <param name="context">The Opal tool context containing request metadata.</param>
    /// <returns>A result indicating whether the content type was created successfully.</returns>
    [OpalTool(Name = "paas_cms_create_content_type")]
    [OpalAuthorization("TalroRia", "default", true)]
    [Description(ToolDescription)]
    public async Task<object> ExecuteAsync(CreateContentTypeParameters parameters, OpalToolContext context)
    {
        // Authorization runs before the try block, so a rejected token yields AuthorizationFailed
        // and never reaches the impersonation or admin check.
        var (principal, failure) = await _talroRiaTokenHelper.Authorize(context.AuthorizationData);
        if (failure is not null)
        {
            return OpalProblem.AuthorizationFailed(failure);
        }

        try
        {
            // ExecuteCore takes five string arguments in a row (key, displayName, description,
            // baseType, properties). They are passed by position, so a swap would still compile
            // while sending values to the wrong fields.
            return await ExecuteCore(_userImpersonationService, _contentTypesService, principal!, parameters.Key, parameters.DisplayName, parameters.Description, parameters.BaseType, parameters.Properties, context.CancellationToken);
        }
        catch (UnauthorizedAccessException x)
        {
            // The role check surfaces as AccessDenied, and a service failure as a generic problem
            // carrying its title and detail. Any other exception is not caught here.
            return OpalProblem.AccessDenied(x.Message);
        }
        catch (ToolExecutionException x)
        {
            return OpalProblem.Create(x.Title, x.Detail);
        }
    }

    /// <summary>
    /// The MCP signature lists baseType before description and properties because those two are
    /// optional and must come last. The call below puts them back into ExecuteCore's order.
    /// </summary>
    [McpServerTool(Name = "paas_cms_create_content_type"), Description(ToolDescription)]
    public static async Task<string> Execute(
        ClaimsPrincipal user,
        IUserImpersonationService userImpersonationService,
        IContentTypesService contentTypesService,
        [Description("A machine-readable key that must be unique in the CMS.")] string key,
        [Description("The human-readable name of the content type.")] string displayName,
        [Description("The base type of the content type. Available values: '_page', '_experience', '_block', '_component', '_section', '_media', '_image', '_video', '_contract'.")] string baseType,
        [Description("An optional description of the content type and its purpose.")] string? description = null,
        [Description("Optional JSON string defining properties on the content type. Each key is the property name and each value is an object with Type, DisplayName, Description, IsRequired, LanguageSpecific, SortOrder, IndexingType, AllowedTypes, RestrictedTypes, ReferenceType, UIHint, and Options fields.")] string? properties = null,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var result = await ExecuteCore(userImpersonationService, contentTypesService, user, key, displayName, description, baseType, properties, cancellationToken);
            // Serialized to a string because this entry point returns text, not an object.
            return JsonSerializer.Serialize(result);
        }
        catch (UnauthorizedAccessException x)
        {
            throw new McpException(x.Message);
        }
        catch (ToolExecutionException x)
        {
            // Title and detail are joined with ": " into one McpException message.
            throw new McpException(x.Title + ": " + x.Detail);
        }
    }

    /// <summary>
    /// Throws instead of returning problem objects, so each entry point can choose its own error
    /// form.
    /// </summary>
    private static async Task<object> ExecuteCore(IUserImpersonationService userImpersonationService, IContentTypesService contentTypesService, ClaimsPrincipal user, string key, string displayName, string? description, string baseType, string? properties, CancellationToken cancellationToken)
    {
        // Impersonate runs before IsAdmin, so impersonation happens even for a caller that is then
        // refused.
        userImpersonationService.Impersonate(user);
        if (!userImpersonationService.IsAdmin(user))
        {
            throw new UnauthorizedAccessException("This operation requires the CmsAdmin role.");
        }

        // properties is forwarded as an unparsed JSON string, or null when omitted, and baseType
        // is forwarded exactly as given. Neither is checked before this call.
        var result = await contentTypesService.CreateContentTypeAsync(key, displayName, description, baseType, properties, cancellationToken);
        if (!result.Success)
        {
            // A failed result becomes a ToolExecutionException carrying the service's title and
            // detail, which both entry points catch.
            throw new ToolExecutionException(result.ErrorTitle, result.ErrorDetail);
        }

        // The message names result.Key, the key the service reports, not the key argument. For
        // example, if the service returns "NewsArticle", the message reads "Content type
        // 'NewsArticle' created successfully."
        return new
        {
            success = true,
            key = result.Key,
            message = $"Content type '{result.Key}' created successfully."
        };
    }
}
