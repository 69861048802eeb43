/*
 * Registers a named HttpClient for media downloads with a two-minute timeout. Its primary handler
 * has automatic redirect following turned off.
 */
using Microsoft.Extensions.DependencyInjection;

namespace Dalnonix.Cms.Opal.Core.Internal;

/// <summary>
/// Registration for the named HTTP client used to download media. Redirects are not followed
/// automatically, so each hop can be checked by the caller.
/// </summary>
internal static class MediaDownloadHttpClient
{
    internal const string Name = "OpalMediaDownload";

    internal static readonly TimeSpan Timeout = TimeSpan.FromMinutes(2);

    internal static IServiceCollection AddMediaDownloadHttpClient(this IServiceCollection services)
    {
        // DefaultMediaService reports an expired timeout as a download that timed out.
        services.AddHttpClient(Name, client => { client.Timeout = Timeout; })
            .ConfigurePrimaryHttpMessageHandler(() => new HttpClientHandler { AllowAutoRedirect = false });
        return services;
    }
}
