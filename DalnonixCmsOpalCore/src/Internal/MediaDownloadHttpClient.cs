/*
 * Registers a named HttpClient for media downloads with a two-minute timeout. Its primary handler
 * has automatic redirect following turned off, and connects only to public addresses.
 */
using System.Net;
using System.Net.Sockets;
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
            .ConfigurePrimaryHttpMessageHandler(() => new SocketsHttpHandler { AllowAutoRedirect = false, ConnectCallback = ConnectAsync });
        return services;
    }

    /// <summary>
    /// Connects to the address that is checked here, so a DNS answer that changes after
    /// DefaultMediaService checked the host cannot lead the download to an internal address.
    /// A connection to a proxy is not checked.
    /// </summary>
    private static async ValueTask<Stream> ConnectAsync(SocketsHttpConnectionContext context, CancellationToken cancellationToken)
    {
        string host = context.DnsEndPoint.Host;
        IPAddress[] addresses = await Dns.GetHostAddressesAsync(host, cancellationToken);
        if (host.Trim('[', ']') == context.InitialRequestMessage.RequestUri?.IdnHost && addresses.Any(DefaultMediaService.IsPrivateOrReservedIp))
        {
            throw new HttpRequestException($"The host '{host}' resolves to a private or reserved address.");
        }

        Socket socket = new(SocketType.Stream, ProtocolType.Tcp) { NoDelay = true };
        try
        {
            await socket.ConnectAsync(addresses, context.DnsEndPoint.Port, cancellationToken);
            return new NetworkStream(socket, ownsSocket: true);
        }
        catch
        {
            socket.Dispose();
            throw;
        }
    }
}
