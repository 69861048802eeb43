/*
 * Lists CMS content types for an administrator through two entry points that share ExecuteCore.
 * ExecuteAsync serves the Opal protocol: it checks the TalroRia token first and turns access and
 * tool errors into OpalProblem results. Execute serves MCP: it receives the authenticated
 * principal, serializes the result to JSON and rethrows errors as McpException. ExecuteCore
 * impersonates the user, checks the admin role and then asks the content types service for the
 * filtered list.
 */
using System.ComponentModel;
using Dalnonix.Cms.Opal.Core;
using Dalnonix.Cms.Opal.Core.Services;
using Dalnonix.Opal.Tools;
using ModelContextProtocol;
using ModelContextProtocol.Server;

namespace Dalnonix.Cms.Opal.Tools.Content;

/// <summary>
/// Parameters for the ListContentType tool.
/// </summary>
internal sealed class ListContentTypeParameters
{
    /// <summary>
    /// Passed unchanged to ListContentTypesAsync, and this class does not check it against the
    /// listed types.
    /// </summary>
    [Description("Can be of types '_page', '_experience', '_component', '_section', '_media', '_image', '_video', '_contract'. Leave empty to return all content types.")]
    public string? BaseType { get; set; }

    /// <summary>
    /// Also passed through as one string, and the comma-separated values are not split here.
    /// </summary>
    [Description("Filter by composition behavior. Supports comma-separated values (e.g., 'section,element'). Available values: 'section' (sectionEnabled), 'element' (elementEnabled).")]
    public string? CompositionBehavior { get; set; }
}

/// <summary>
/// Only ExecuteAsync uses the constructor dependencies, because the static Execute gets its
/// services as parameters for each call.
/// </summary>
[McpServerToolType]
internal class ListContentTypeTool(ITalroRiaTokenHelper talroRiaTokenHelper, IUserImpersonationService userImpersonationService, IContentTypesService contentTypesService)
{
	[OpalTool(Name = "paas_cms_list_content_types")]
	[OpalAuthorization("TalroRia", "default", true)]
	[Description(ToolDescription)]
    public async Task<object> ExecuteAsync(ListContentTypeParameters parameters, OpalToolContext context)
	{
        // On success error is null and user is set, which the null-forgiving operator below relies
        // on.
        var (user, error) = await talroRiaTokenHelper.Authorize(context.AuthorizationData);
        if (error is not null) return OpalProblem.AuthorizationFailed(error);
        // Only these two exception types become problem results, and any other exception
        // propagates to the caller.
        try { return await ExecuteCore(userImpersonationService, contentTypesService, user!, parameters.BaseType, parameters.CompositionBehavior, context.CancellationToken); }
        catch (UnauthorizedAccessException ex) { return OpalProblem.AccessDenied(ex.Message); }
        catch (ToolExecutionException ex) { return OpalProblem.Create(ex.Title, ex.Detail); }
    }

	[McpServerTool(Name = "paas_cms_list_content_types"), Description(ToolDescription)]
    public static async Task<string> Execute(
        System.Security.Claims.ClaimsPrincipal user,
        IUserImpersonationService userImpersonationService,
        IContentTypesService contentTypesService,
		[Description("Can be of types '_page', '_experience', '_component', '_section', '_media', '_image', '_video', '_contract'. Leave empty to return all content types.")]
		string? baseType = null,
        [Description("Filter by composition behavior. Supports comma-separated values (e.g., 'section,element'). Available values: 'section' (sectionEnabled), 'element' (elementEnabled).")]
        string? compositionBehavior = null,
        CancellationToken cancellationToken = default)
    {
        // Errors are rethrown as McpException so the MCP client gets the text. A title "T" and
        // detail "D" arrive as "T: D".
        try { return System.Text.Json.JsonSerializer.Serialize(await ExecuteCore(userImpersonationService, contentTypesService, user, baseType, compositionBehavior, cancellationToken)); }
        catch (UnauthorizedAccessException ex) { throw new McpException(ex.Message); }
        catch (ToolExecutionException ex) { throw new McpException(ex.Title + ": " + ex.Detail); }
    }

    private static async Task<object> ExecuteCore(IUserImpersonationService userImpersonationService, IContentTypesService contentTypesService, System.Security.Claims.ClaimsPrincipal user, string? baseType, string? compositionBehavior, CancellationToken cancellationToken)
    {
        // Impersonation runs before the admin check, and a non-admin is rejected before any
        // content type is read.
        userImpersonationService.Impersonate(user);
        if (!userImpersonationService.IsAdmin(user))
        {
            throw new UnauthorizedAccessException("This operation requires the CmsAdmin role.");
        }

        ContentTypeListResult result = await contentTypesService.ListContentTypesAsync(baseType, compositionBehavior, cancellationToken);
        // This assumes the service sets both ErrorTitle and ErrorDetail whenever Success is false.
        if (!result.Success) throw new ToolExecutionException(result.ErrorTitle!, result.ErrorDetail!);
        // Both protocols return this same five-field shape with camelCase names, and Execute
        // serializes it as is.
        var response = new
        {
            contentTypes = result.ContentTypes.Select(ct => new
            {
                key = ct.Key,
                displayName = ct.DisplayName,
                description = ct.Description,
                baseType = ct.BaseType,
                compositionBehaviors = ct.CompositionBehaviors
            })
        };
        return response;
    }

    /// <summary>
    /// The same text is used by both tool attributes, so the two protocols describe the tool
    /// identically. The listed types and the example are guidance and are not enforced here.
    /// </summary>
    private const string ToolDescription = """
        Gets a list of all content types, excluding properties, from CMS.
        
        # Parameters:
        - baseType (string): optional base type to filter on. The possible baseTypes are:
          - _page - Pages are used for defining content types that have a fixed position in the hierarchical site structure and can be requested by a user at a specific URL
          - _experience - Experiences are an extension of the Page content type. Experiences also have a fixed position in the hierarchical site structure and can have properties defined. The main difference is that Experiences also contain a dynamic area where editors can add Components and Sections.
          - _component - Components (blocks) are reusable content elements that can be used within pages or other content areas
          - _section - Sections are an extension of the Component content type. The main difference is that Sections also contain a dynamic area where editors can add Components in a grid structure made up of rows and columns. Sections can only be used in the dynamic area of Experiences.
          - _media - Media is a content type that is associated with binary data.
          - _image - Images are an extension of the Media Content type that represents an image.
          - _video - Videos are an extension of the Media Content type that represents a video.
          - _contract - Contracts define a set of properties that other content types can implement. They act like interfaces and cannot have content instances created directly.
        - compositionBehavior (string): optional filter for composition behaviors. Supports comma-separated values (e.g., 'section,element'). Available values: 'section' (sectionEnabled), 'element' (elementEnabled).

        Example response:
        {
           "contentTypes": [
              {
                 "key":"Article",
                 "displayName":"Article",
                 "description":"Content type for articles with a heading, body, and image.",
                 "baseType":"_page"
              },
              {
                 "key":"TeaserComponent",
                 "displayName":"Teaser",
                 "description":"A reusable component.",
                 "baseType":"_component",
                 "compositionBehaviors":["sectionEnabled","elementEnabled"]
              }
           ]
        }
        """;
}
