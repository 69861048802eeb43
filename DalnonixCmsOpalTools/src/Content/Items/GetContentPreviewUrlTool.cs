/*
 * Builds preview URLs for one version of a content item through two entry points that share one
 * core routine. The Opal entry resolves the editor from its authorization data and turns failures
 * into problem results. The MCP entry receives the user directly, serializes the result to JSON
 * and rethrows failures as MCP exceptions. The core impersonates the user, checks the key, asks
 * the content service for previews and shapes an anonymous result.
 */
using System.ComponentModel;
using System.Security.Claims;
using System.Text.Json;
using ModelContextProtocol;
using ModelContextProtocol.Server;
using Dalnonix.Cms.Opal.Core;
using Dalnonix.Cms.Opal.Core.Services;
using Dalnonix.Opal.Tools;

namespace Dalnonix.Cms.Opal.Tools.Content.Items;

[McpServerToolType]
internal class GetContentPreviewUrlTool
{
	/// <summary>
	/// Shared by both tool attributes so the Opal and MCP tools advertise the same text.
	/// </summary>
	private const string ToolDescription = """
	                                       Generates an absolute preview URL for viewing draft or published content on the default website.

	                                       IMPORTANT: The contentKey must be a GUID format (with or without hyphens).
	                                       IMPORTANT: The contentVersion is a positive number identifying the specific content version to preview (e.g., 1, 2, 3).
	                                       IMPORTANT: Preview URLs are intended for content editors to preview changes before publishing.

	                                       The tool returns a list of previews, where each preview includes:
	                                       - application: The name of the website (always "Website")
	                                       - url: The absolute preview URL
	                                       """;

	private readonly ITalroRiaTokenHelper _talroRiaTokenHelper;
	private readonly IUserImpersonationService _userImpersonationService;
	private readonly IContentService _contentService;

	public GetContentPreviewUrlTool(ITalroRiaTokenHelper talroRiaTokenHelper,
		IUserImpersonationService userImpersonationService,
		IContentService contentService)
	{
		_talroRiaTokenHelper = talroRiaTokenHelper;
		_userImpersonationService = userImpersonationService;
		_contentService = contentService;
	}

	/// <summary>
	///     Generates an absolute preview URL for viewing draft or published content on the default website.
	/// </summary>
	[OpalTool(Name = "paas_cms_get_content_preview_url")]
	[OpalAuthorization("TalroRia", "default", isRequired: true)]
	[Description(ToolDescription)]
	public async Task<object> ExecuteAsync(GetContentPreviewUrlParameters parameters, OpalToolContext context)
	{
		// When authError is set, no impersonation or content call happens; otherwise the principal
		// is taken as non-null below.
		var (claimsPrincipal, authError) = await _talroRiaTokenHelper.Authorize(context.AuthorizationData);
		if (authError != null)
		{
			return OpalProblem.AuthorizationFailed(authError);
		}

		try
		{
			return await ExecuteCore(claimsPrincipal!, _userImpersonationService, _contentService,
				parameters.ContentKey, parameters.ContentVersion, context.CancellationToken);
		}
		catch (ToolExecutionException ex)
		{
			// Only validation and service failures raised as ToolExecutionException become problem
			// results; any other exception propagates.
			return OpalProblem.Create(ex.Title, ex.Detail);
		}
	}

	[McpServerTool(Name = "paas_cms_get_content_preview_url")]
	[Description(ToolDescription)]
	public static async Task<string> Execute(
		ClaimsPrincipal user,
		IUserImpersonationService userImpersonationService,
		IContentService contentService,
		[Description("The key (GUID) of the content item to preview.")]
		string contentKey,
		[Description("The version (WorkID) of the content to preview.")]
		int contentVersion,
		CancellationToken cancellationToken = default)
	{
		try
		{
			var result = await ExecuteCore(user, userImpersonationService, contentService,
				contentKey, contentVersion, cancellationToken);
			return JsonSerializer.Serialize(result);
		}
		catch (ToolExecutionException ex)
		{
			// MCP callers see title and detail joined by a colon, for example 'Invalid content
			// key: ContentKey must be a valid GUID format (with or without hyphens).'.
			throw new McpException(ex.Title + ": " + ex.Detail);
		}
	}

	private static async Task<object> ExecuteCore(
		ClaimsPrincipal user,
		IUserImpersonationService userImpersonationService,
		IContentService contentService,
		string contentKey, int contentVersion, CancellationToken cancellationToken)
	{
		// Impersonation comes before validation and before the content service call below, so that
		// call is made after the editor has been impersonated.
		userImpersonationService.Impersonate(user);

		// Validate parameters
		if (!Guid.TryParse(contentKey, out var contentGuid))
		{
			throw new ToolExecutionException("Invalid content key",
				"ContentKey must be a valid GUID format (with or without hyphens).");
		}

		// Service failures come back as a result object rather than an exception and are converted
		// into ToolExecutionException just below.
		var result = await contentService.GetContentPreviewUrlAsync(contentGuid, contentVersion, cancellationToken);

		if (!result.Success)
		{
			throw new ToolExecutionException(result.ErrorTitle, result.ErrorDetail);
		}

		var previews = result.Previews;

		// ContentGuid is read with the null-forgiving operator on success. An empty preview list
		// still yields success, only with a message saying the content may not be routable; with
		// two previews the message reads 'Generated 2 preview URL(s).'.
		return new
		{
			success = true,
			contentKey = result.ContentGuid!.Value.ToString(),
			contentVersion = result.ContentVersion,
			previews = previews.Select(p => new { application = p.Application, url = p.Url }),
			message = previews.Count > 0
				? $"Generated {previews.Count} preview URL(s)."
				: "No preview URLs available. The content may not be routable."
		};
	}
}
