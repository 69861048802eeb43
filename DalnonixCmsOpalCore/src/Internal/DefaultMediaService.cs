/*
 * Downloads a file from a caller-supplied HTTP or HTTPS address and stores it as published media
 * content in a chosen folder or the global assets root. UploadMediaAsync checks the file name, URL
 * scheme and host first, then resolves the media content type and parent container. It then
 * downloads through the named no-redirect client, following up to five redirects by hand and
 * checking each target with IsPrivateOrReservedHostAsync. GetAsync builds every request and
 * attaches the access token only for one fixed domain. The bytes go into a new blob on a default
 * MediaData item, which is saved and published. Caught validation, download and CMS errors become
 * MediaUploadResult.Failed values, while cancellation by the caller propagates.
 */
using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using EPiServer.Core;
using EPiServer.DataAbstraction;
using EPiServer.DataAccess;
using EPiServer.Framework.Blobs;
using EPiServer.Security;
using EPiServer.ServiceLocation;
using EPiServer.Web;
using Microsoft.Extensions.Logging;
using Dalnonix.Cms.Opal.Core.Services;
using EpiIContentRepository = EPiServer.IContentRepository;

namespace Dalnonix.Cms.Opal.Core.Internal;

/// <summary>
/// Registered as transient, so each resolution gets a new instance; the class keeps no state
/// between calls beyond the injected services.
/// </summary>
[ServiceConfiguration(typeof(IMediaService), Lifecycle = ServiceInstanceScope.Transient)]
internal class DefaultMediaService(
    EpiIContentRepository contentRepository,
    IContentTypeRepository contentTypeRepository,
    ContentMediaResolver contentMediaResolver,
    IBlobFactory blobFactory,
    IHttpClientFactory httpClientFactory,
    ILogger<DefaultMediaService> logger) : IMediaService
{
    /// <summary>
    /// Checks run before any network traffic: name, URL shape, host addresses, content type and
    /// container are all settled first, so a rejected request never fetches bytes.
    /// </summary>
    public async Task<MediaUploadResult> UploadMediaAsync(
        string fileUrl,
        string fileName,
        string? displayName = null,
        string? contentTypeName = null,
        Guid? containerGuid = null,
        string? accessToken = null,
        CancellationToken cancellationToken = default)
    {
        // Cancellation is checked once here, and afterwards only through the HTTP calls and the
        // body read; a cancelled token throws instead of returning a failure result.
        cancellationToken.ThrowIfCancellationRequested();

        // Validate and sanitize the file name before it's used as part of the blob path.
        string safeFileName = Path.GetFileName(fileName.Replace('\\', '/'));
        // safeFileName is the last path segment after backslashes become slashes, so ..\docs\a.pdf
        // gives a.pdf on any OS; the extension keeps its dot (.pdf) and is reused for the type
        // lookup and the blob.
        string extension = Path.GetExtension(safeFileName);
        // A name such as report has an empty extension and fails here; so does a name ending in a
        // dot, because GetExtension returns empty for it.
        if (string.IsNullOrEmpty(extension))
        {
            return MediaUploadResult.Failed(
                "Invalid file name",
                "The fileName must include a file extension (e.g., 'photo.jpg', 'document.pdf').");
        }

        // Only absolute HTTP/HTTPS URLs are accepted.
        if (!Uri.TryCreate(fileUrl, UriKind.Absolute, out Uri? fileUri)
            || (fileUri.Scheme != Uri.UriSchemeHttp && fileUri.Scheme != Uri.UriSchemeHttps))
        {
            return MediaUploadResult.Failed(
                "Invalid file URL",
                "The fileUrl must be a valid absolute HTTP or HTTPS URL.");
        }

        // URLs that point at loopback, private, link-local or other reserved addresses are rejected.
        if (await IsPrivateOrReservedHostAsync(fileUri))
        {
            return MediaUploadResult.Failed(
                "Invalid file URL",
                "The fileUrl must not point to internal or private network addresses.");
        }

        // Resolve content type
        ContentType? contentType;
        if (!string.IsNullOrEmpty(contentTypeName))
        {
            // An explicit type name takes priority over the extension; an unknown name fails
            // rather than falling back to extension matching.
            contentType = contentTypeRepository.Load(contentTypeName);
            if (contentType is null)
            {
                return MediaUploadResult.Failed(
                    "Invalid media content type",
                    $"The content type '{contentTypeName}' is not registered.");
            }
        }
        else
        {
            // Without a name, the first media type that the resolver matches for the extension is
            // used.
            contentType = contentMediaResolver.GetFirstMatchingContentType(extension);
            if (contentType is null)
            {
                return MediaUploadResult.Failed(
                    "Unrecognized file extension",
                    $"No media content type is registered for the extension '{extension}'. Specify a ContentType explicitly.");
            }
        }

        // Resolve parent container
        ContentReference? parentRef = containerGuid is not null
            ? ResolveContentReference(containerGuid.Value)
            : SystemDefinition.Current.GlobalAssetsRoot;

        // Null here only means a supplied GUID could not be resolved; with no GUID the global
        // assets root is used.
        if (parentRef is null)
        {
            return MediaUploadResult.Failed(
                "Container not found",
                "The specified container GUID does not exist.");
        }

        // Download the file
        byte[] fileBytes;
        try
        {
            // The named client is the one registered by AddMediaDownloadHttpClient, with automatic
            // redirects off and a two-minute timeout.
            var httpClient = httpClientFactory.CreateClient(MediaDownloadHttpClient.Name);

            HttpResponseMessage response = await GetAsync(httpClient, fileUri, accessToken, cancellationToken);

            // The HttpClient is configured not to follow redirects on its own. Each hop is followed
            // by hand, checking every destination, until a non-redirect response comes back. Relative
            // redirect targets are resolved against the URL of the current hop.
            if (WasServedFromSomewhereElse(response, fileUri))
            {
                response.Dispose();
                // A request URI that differs from fileUri means a redirect was followed below this
                // code, so the unchecked target is refused.
                return RedirectFollowedByTheClient;
            }

            // With at most five hops, a sixth redirect response leaves the loop still a 3xx;
            // EnsureSuccessStatusCode then throws, and the error is reported as a download
            // failure.
            int redirectsFollowed = 0;
            const int maxRedirects = 5;
            Uri currentUri = fileUri;
            // Only 301, 302, 307 and 308 are followed; other 3xx codes such as 303 go straight to
            // the status check and fail.
            while (redirectsFollowed < maxRedirects
                && response.StatusCode is HttpStatusCode.MovedPermanently or HttpStatusCode.Redirect
                    or HttpStatusCode.TemporaryRedirect or HttpStatusCode.PermanentRedirect)
            {
                Uri? location = response.Headers.Location;
                if (location is null)
                {
                    // A redirect without a Location header stops the loop and fails at the status
                    // check below.
                    break;
                }

                // A relative Location such as /b/x keeps the scheme and host of the current hop and
                // replaces its path.
                Uri redirectUri = location.IsAbsoluteUri ? location : new Uri(currentUri, location);
                // An absolute Location can name any scheme, so the scheme is checked again on
                // every hop.
                if (redirectUri.Scheme != Uri.UriSchemeHttp && redirectUri.Scheme != Uri.UriSchemeHttps)
                {
                    response.Dispose();
                    return MediaUploadResult.Failed(
                        "Invalid redirect",
                        "Redirect target uses an unsupported scheme.");
                }

                if (await IsPrivateOrReservedHostAsync(redirectUri))
                {
                    response.Dispose();
                    return MediaUploadResult.Failed(
                        "Invalid redirect",
                        "Redirect target points to a private or reserved address.");
                }

                // The previous response is disposed before the variable is reassigned, so its
                // connection is released.
                response.Dispose();
                response = await GetAsync(httpClient, redirectUri, accessToken, cancellationToken);

                // Re-checked after each hop.
                if (WasServedFromSomewhereElse(response, redirectUri))
                {
                    response.Dispose();
                    return RedirectFollowedByTheClient;
                }

                currentUri = redirectUri;
                redirectsFollowed++;
            }

            using HttpResponseMessage finalResponse = response;

            // Any final status outside 2xx throws HttpRequestException, which is caught below as a
            // download failure.
            response.EnsureSuccessStatusCode();
            // The whole body is buffered in memory before any blob is written.
            fileBytes = await response.Content.ReadAsByteArrayAsync(cancellationToken);
        }
        catch (HttpRequestException ex)
        {
            // The log names the original fileUrl, not the last redirect target.
            logger.LogWarning(ex, "Failed to download file from {Url}", fileUrl);
            return MediaUploadResult.Failed(
                "Failed to download file",
                "Could not download the file from the provided URL.");
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            // The filter separates the client timeout from caller cancellation: a cancelled caller
            // token lets the exception propagate, otherwise the timeout is reported.
            return MediaUploadResult.Failed(
                "Failed to download file",
                "The file download timed out.");
        }

        // Create the media content
        try
        {
            // GetDefault creates an unsaved MediaData item of the resolved type under the parent;
            // nothing is stored until Save.
            MediaData mediaContent = contentRepository.GetDefault<MediaData>(parentRef, contentType.ID);
            // Only null falls back to the file name; an empty displayName is kept as an empty
            // name.
            mediaContent.Name = displayName ?? safeFileName;

            // The blob lives in the item's own binary data container and takes the file's
            // extension.
            Blob blob = blobFactory.CreateBlob(mediaContent.BinaryDataContainer, extension);
            using (Stream blobStream = blob.OpenWrite())
            {
                blobStream.Write(fileBytes, 0, fileBytes.Length);
                blobStream.Flush();
            }
            // The blob is attached only after its stream is closed, so the item refers to fully
            // written data.
            mediaContent.BinaryData = blob;

            // SaveAction.Publish saves and publishes in one step; the WorkID of the returned
            // reference is the version reported back.
            ContentReference savedRef = contentRepository.Save(mediaContent, SaveAction.Publish);

            logger.LogInformation("Uploaded media '{FileName}' as content type '{ContentType}'", safeFileName, contentType.Name);

            return MediaUploadResult.Succeeded(
                mediaContent.ContentGuid,
                savedRef.WorkID.ToString(CultureInfo.InvariantCulture),
                mediaContent.Name);
        }
        catch (AccessDeniedException)
        {
            // Raised when the current principal may not create content under the parent.
            return MediaUploadResult.Failed(
                "Access denied",
                "You do not have permission to create media content in the specified container.");
        }
        catch (EPiServerException ex)
        {
            // The CMS message is passed through to the caller; exceptions of other types are not
            // caught here and propagate.
            logger.LogError(ex, "Failed to create media content");
            return MediaUploadResult.Failed(
                "Media upload failed",
                ex.Message);
        }
    }

    /// <summary>
    /// Any exception from the lookup, such as one for an unknown GUID, becomes null, which the
    /// caller reports as container not found.
    /// </summary>
    private ContentReference? ResolveContentReference(Guid guid)
    {
        try
        {
            return contentRepository.Get<IContent>(guid)?.ContentLink;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// A new request message is built on each call, because a message cannot be sent twice and each
    /// hop needs its own token decision.
    /// </summary>
    private static Task<HttpResponseMessage> GetAsync(
        System.Net.Http.HttpClient httpClient, Uri uri, string? accessToken, CancellationToken cancellationToken)
    {
        HttpRequestMessage request = new(HttpMethod.Get, uri);

        // The access token is sent only to the vendor's own hosts and never to any other server.
        if (!string.IsNullOrEmpty(accessToken) && IsTrustedDalnonixHost(uri))
        {
            request.Headers.Authorization = new AuthenticationHeaderValue(scheme: "Bearer", accessToken);
        }

        return httpClient.SendAsync(request, cancellationToken);
    }

    /// <summary>
    /// Returned when the host followed a redirect the per-hop check could not see.
    /// </summary>
    private static MediaUploadResult RedirectFollowedByTheClient => MediaUploadResult.Failed(
        "Invalid redirect",
        "The file was served from an address that could not be checked before the request was made.");

    /// <summary>
    /// True when <paramref name="response"/> is for a URL other than the one requested, because
    /// the HTTP client has already followed a redirect.
    /// </summary>
    private static bool WasServedFromSomewhereElse(HttpResponseMessage response, Uri requested)
    {
        // A response with no request message counts as served from the requested address.
        Uri? actual = response.RequestMessage?.RequestUri;
        // Uri equality is used, so differences that Uri comparison ignores, such as a fragment, do
        // not count as a redirect.
        return actual is not null && actual != requested;
    }

    private static bool IsTrustedDalnonixHost(Uri uri)
    {
        // The host must be the fixed domain itself or a subdomain; the leading dot keeps out hosts
        // that only end in the same letters without a dot boundary.
        string host = uri.Host;
        return host.EndsWith(".vendor.example", StringComparison.OrdinalIgnoreCase)
            || host.Equals("vendor.example", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// True when the host is loopback or resolves to an address in a private, link-local,
    /// multicast or other reserved range. A hostname that cannot be resolved is not rejected here.
    /// </summary>
    private static async Task<bool> IsPrivateOrReservedHostAsync(Uri uri)
    {
        // IsLoopback covers localhost and loopback literals before any parsing or DNS lookup.
        if (uri.IsLoopback)
        {
            return true;
        }

        string host = uri.Host;
        // A literal IP address is classified directly, without DNS.
        if (IPAddress.TryParse(host, out IPAddress? literalAddress))
        {
            return IsPrivateOrReservedIp(literalAddress);
        }

        try
        {
            // A single private or reserved address among those resolved is enough to reject the
            // host.
            IPAddress[] addresses = await Dns.GetHostAddressesAsync(host);
            foreach (IPAddress address in addresses)
            {
                if (IsPrivateOrReservedIp(address))
                {
                    return true;
                }
            }
        }
        catch
        {
            return false;
        }

        return false;
    }

    internal static bool IsPrivateOrReservedIp(IPAddress ip)
    {
        // Unwrap IPv4-mapped IPv6 (e.g. ::ffff:127.0.0.1) so the IPv4 checks apply.
        if (ip.IsIPv4MappedToIPv6)
        {
            ip = ip.MapToIPv4();
        }

        if (ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
        {
            byte[] b = ip.GetAddressBytes();
            // This covers the first-octet ranges 10.x, 127.x and 0.x.
            if (b.Length > 0 && (b[0] == 10 || b[0] == 127 || b[0] == 0))
            {
                return true;
            }

            if (b.Length > 1 && b[0] == 172 && b[1] >= 16 && b[1] <= 31)
            {
                return true;
            }

            if (b.Length > 1 && b[0] == 192 && b[1] == 168)
            {
                return true;
            }

            // 100.64.0.0/10 carrier-grade NAT
            if (b.Length > 1 && b[0] == 100 && b[1] >= 64 && b[1] <= 127)
            {
                return true;
            }

            // 169.254.0.0/16 link-local (includes cloud metadata 169.254.169.254)
            if (b.Length > 1 && b[0] == 169 && b[1] == 254)
            {
                return true;
            }

            // 198.18.0.0/15 benchmarking
            if (b.Length > 1 && b[0] == 198 && (b[1] == 18 || b[1] == 19))
            {
                return true;
            }

            // 224.0.0.0/4 multicast, 240.0.0.0/4 reserved, 255.255.255.255 broadcast
            return b[0] >= 224;
        }

        if (ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6)
        {
            byte[] b6 = ip.GetAddressBytes();

            // IPv6None is the unspecified address ::, and it is rejected along with loopback,
            // link-local, site-local and multicast.
            if (IPAddress.IPv6None.Equals(ip)
                || IPAddress.IPv6Loopback.Equals(ip)
                || ip.IsIPv6LinkLocal
                || ip.IsIPv6SiteLocal
                || ip.IsIPv6Multicast)
            {
                return true;
            }

            // fc00::/7 unique-local addresses
            if (b6[0] == 0xFC || b6[0] == 0xFD)
            {
                return true;
            }

            // Other IPv6 addresses, including global unicast ones, are not rejected.
            return false;
        }

        // Addresses of any other family are not rejected.
        return false;
    }
}
