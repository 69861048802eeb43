/*
 * Publishes a content version at once or schedules it, through an Opal entry and an MCP entry that
 * share one core routine. The Opal entry authorizes from its token data and returns problem
 * results; the MCP entry takes the user directly, returns JSON and rethrows failures as MCP
 * exceptions. The core impersonates the user, checks the key, parses an optional ISO 8601 date and
 * hands key, version and date to the content service.
 */
using System.ComponentModel;
using System.Globalization;
using System.Security.Claims;
using System.Text.Json;
using ModelContextProtocol;
using ModelContextProtocol.Server;
using Dalnonix.Cms.Opal.Core;
using Dalnonix.Cms.Opal.Core.Services;
using Dalnonix.Opal.Tools;

namespace Dalnonix.Cms.Opal.Tools.Content.Items;

[McpServerToolType]
internal class PublishContentItemTool
{
	/// <summary>
	/// TryParseExact accepts input matching any of these: the round-trip 'O' form, seconds with an
	/// offset or a literal Z, or the same with up to seven fractional-second digits.
	/// </summary>
	private static readonly string[] Iso8601Formats =
	[
		"O",
		"yyyy-MM-dd'T'HH:mm:sszzz",
		"yyyy-MM-dd'T'HH:mm:ss'Z'",
		"yyyy-MM-dd'T'HH:mm:ss.FFFFFFFzzz",
		"yyyy-MM-dd'T'HH:mm:ss.FFFFFFF'Z'"
	];

	private const string ToolDescription = """
	                                       Publishes a content version immediately or schedules it for future publication.

	                                       IMMEDIATE PUBLISH:
	                                       Omit the DelayPublishUntil parameter to publish immediately. The content version will become the live/published version.

	                                       SCHEDULED PUBLISH:
	                                       Provide a DelayPublishUntil date in ISO 8601 format (e.g., "2025-06-15T09:00:00Z") to schedule the content for future publication. The date must be in the future.

	                                       WORKFLOW:
	                                       1. Create and update content with paas_cms_update_content_item (omit ContentKey; returns contentKey and contentVersion)
	                                       2. Publish with this tool using the same contentKey and contentVersion
	                                       """;

	private readonly ITalroRiaTokenHelper _talroRiaTokenHelper;
	private readonly IUserImpersonationService _userImpersonationService;
	private readonly IContentService _contentService;

	public PublishContentItemTool(ITalroRiaTokenHelper talroRiaTokenHelper,
		IUserImpersonationService userImpersonationService,
		IContentService contentService)
	{
		_talroRiaTokenHelper = talroRiaTokenHelper;
		_userImpersonationService = userImpersonationService;
		_contentService = contentService;
	}

	/// <summary>
	///     Publishes a content version immediately or schedules it for future publication.
	/// </summary>
	[OpalTool(Name = "paas_cms_publish_content_item")]
	[OpalAuthorization("TalroRia", "default", isRequired: true)]
	[Description(ToolDescription)]
	public async Task<object> ExecuteAsync(PublishContentItemParameters parameters, OpalToolContext context)
	{
		// Authorization must succeed first; on error no impersonation or publish takes place.
		var (claimsPrincipal, authError) = await _talroRiaTokenHelper.Authorize(context.AuthorizationData);
		if (authError != null)
		{
			return OpalProblem.AuthorizationFailed(authError);
		}

		try
		{
			return await ExecuteCore(claimsPrincipal!, _userImpersonationService, _contentService,
				parameters.ContentKey, parameters.ContentVersion, parameters.DelayPublishUntil, context.CancellationToken);
		}
		catch (ToolExecutionException ex)
		{
			// Only ToolExecutionException becomes a problem result; other exceptions propagate to
			// the caller.
			return OpalProblem.Create(ex.Title, ex.Detail);
		}
	}

	/// <summary>
	///     Publishes a content version immediately or schedules it for future publication.
	/// </summary>
	[McpServerTool(Name = "paas_cms_publish_content_item")]
	[Description(ToolDescription)]
	public static async Task<string> Execute(
		ClaimsPrincipal user,
		IUserImpersonationService userImpersonationService,
		IContentService contentService,
		[Description("The key (GUID) of the content item to publish.")]
		string contentKey,
		[Description("The version (WorkID) of the content to publish.")]
		int contentVersion,
		[Description("Optional ISO 8601 date/time for scheduled publishing (e.g., '2025-06-15T09:00:00Z'). " +
		             "Omit to publish immediately.")]
		string? delayPublishUntil = null,
		CancellationToken cancellationToken = default)
	{
		try
		{
			var result = await ExecuteCore(user, userImpersonationService, contentService,
				contentKey, contentVersion, delayPublishUntil, cancellationToken);
			return JsonSerializer.Serialize(result);
		}
		catch (ToolExecutionException ex)
		{
			throw new McpException(ex.Title + ": " + ex.Detail);
		}
	}

	private static async Task<object> ExecuteCore(
		ClaimsPrincipal user,
		IUserImpersonationService userImpersonationService,
		IContentService contentService,
		string contentKey, int contentVersion, string? delayPublishUntil,
		CancellationToken cancellationToken)
	{
		// The editor is impersonated before any parsing, so the publish call below is made after
		// impersonation.
		userImpersonationService.Impersonate(user);

		// Validate and parse parameters
		if (!Guid.TryParse(contentKey, out var contentGuid))
		{
			throw new ToolExecutionException("Invalid content key",
				"ContentKey must be a valid GUID format (with or without hyphens).");
		}

		// Parse optional delay publish date
		DateTimeOffset? parsedDelay = null;
		// Null, empty or whitespace-only input means publish now, leaving parsedDelay null.
		if (!string.IsNullOrWhiteSpace(delayPublishUntil))
		{
			// For '2025-06-15T09:00:00Z' the literal Z carries no offset of its own, so
			// AssumeUniversal makes the parsed value offset zero rather than the local offset.
			if (!DateTimeOffset.TryParseExact(delayPublishUntil, Iso8601Formats, CultureInfo.InvariantCulture,
				    DateTimeStyles.AssumeUniversal, out var parsed))
			{
				// A non-blank string that matches none of the formats, such as '15/06/2025', is
				// rejected before the service is called.
				throw new ToolExecutionException("Invalid date format",
					"DelayPublishUntil must be a valid ISO 8601 date/time string (e.g., '2025-06-15T09:00:00Z').");
			}

			parsedDelay = parsed;
		}

		// A null delay is passed for immediate publication; service failures come back in the
		// result object, not as exceptions.
		var result = await contentService.PublishContentItemAsync(contentGuid, contentVersion, parsedDelay, cancellationToken);

		if (!result.Success)
		{
			throw new ToolExecutionException(result.ErrorTitle, result.ErrorDetail);
		}

		// The message depends on the status string from the service: exactly 'scheduled' gives the
		// scheduling text with parsedDelay in round-trip form, such as
		// '2025-06-15T09:00:00.0000000+00:00'; any other status gives the published text.
		return new
		{
			success = true,
			contentKey = result.ContentGuid.ToString(),
			contentVersion = result.ContentVersion,
			status = result.Status,
			message = result.Status == "scheduled"
				? $"Content item scheduled for publication at {parsedDelay:O}."
				: "Content item published successfully."
		};
	}
}
