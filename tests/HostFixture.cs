/*
 * Starts one identity service and one in-memory instance of the web app for every test in the
 * "host" collection, and offers three ways into the app. Mcp posts JSON-RPC to /mcp, CallTool
 * wraps it for tools/call, and Opal posts to /tools/{name} with credentials carrying a token that
 * the identity service issues. WithSecret points the app at that identity service, sets the MCP
 * secret and replaces the media download client's handler with FileServer, so downloads stay
 * inside the process. InitializeAsync must run before any call, since Identity and Factory are
 * null until then.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using EPiServer.DalnonixIdentity;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.DependencyInjection;

namespace DalnonixCmsOpal.Tests;

/// <summary>The example host under test, with the stand-in identity service beside it on this machine.</summary>
public sealed class HostFixture : IAsyncLifetime
{
    public const string Secret = "test-secret";
    public const string Instance = "test-instance";
    public IdentityServiceStandIn Identity { get; private set; } = null!;
    public WebApplicationFactory<Program> Factory { get; private set; } = null!;
    public IServiceProvider Services => Factory.Services;

    public async Task InitializeAsync()
    {
        // Port 0 lets the operating system pick a free port; admin is in CmsAdmins and editor in
        // CmsEditors for the test instance.
        Identity = await IdentityServiceStandIn.StartAsync("http://127.0.0.1:0", new()
        {
            ["admin"] = new() { [Instance] = ["CmsAdmins"] },
            ["editor"] = new() { [Instance] = ["CmsEditors"] },
        });
        Factory = WithSecret(new WebApplicationFactory<Program>(), Secret);
        // Reading Server forces the app to start now rather than on the first request.
        _ = Factory.Server;
    }

    /// <summary>
    /// Takes the factory as a parameter, so a second app with another secret can be built and
    /// passed to Mcp's factory argument.
    /// </summary>
    public WebApplicationFactory<Program> WithSecret(WebApplicationFactory<Program> factory, string secret) =>
        factory.WithWebHostBuilder(b => b
            .UseSetting("Dalnonix:IdentityStandIn:Url", "")
            .UseSetting("Dalnonix:Identity:Authority", Identity.Authority)
            .UseSetting("Dalnonix:Cms:Mcp:Secret", secret)
            .ConfigureTestServices(s => s.AddHttpClient("OpalMediaDownload").ConfigurePrimaryHttpMessageHandler(() => new FileServer())));

    /// <summary>Serves the media tests' files under http://media.test/ inside this process.</summary>
    public sealed class FileServer : HttpMessageHandler
    {
        public static readonly byte[] Logo = [0x89, 0x50, 0x4E, 0x47, 1, 2, 3];

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // Routes by path alone, except the last case, which also checks the host. The
            // redirects cover an absolute redirect, a hop to another host and a relative Location
            // that resolves against /files/; any other path gives 404.
            var response = request.RequestUri!.AbsolutePath switch
            {
                "/logo.png" => new HttpResponseMessage(System.Net.HttpStatusCode.OK) { Content = new ByteArrayContent(Logo) },
                "/moved.png" => new HttpResponseMessage(System.Net.HttpStatusCode.Redirect) { Headers = { Location = new Uri("http://localhost/logo.png") } },
                "/hop.png" => new HttpResponseMessage(System.Net.HttpStatusCode.Redirect) { Headers = { Location = new Uri("http://cdn.test/files/start.png") } },
                "/files/start.png" => new HttpResponseMessage(System.Net.HttpStatusCode.Redirect) { Headers = { Location = new Uri("cdn-logo.png", UriKind.Relative) } },
                "/files/cdn-logo.png" when request.RequestUri.Host == "cdn.test" => new HttpResponseMessage(System.Net.HttpStatusCode.OK) { Content = new ByteArrayContent(Logo) },
                _ => new HttpResponseMessage(System.Net.HttpStatusCode.NotFound)
            };
            return Task.FromResult(response);
        }
    }

    /// <summary>Sends a JSON-RPC request to /mcp and returns the response's message.</summary>
    public async Task<(HttpResponseMessage Response, JsonElement Message)> Mcp(string method, object parameters, string? secret = Secret, WebApplicationFactory<Program>? factory = null)
    {
        var request = new HttpRequestMessage(HttpMethod.Post, "/mcp")
        {
            Content = JsonContent.Create(new { jsonrpc = "2.0", id = 1, method, @params = parameters })
        };
        request.Headers.Accept.ParseAdd("application/json");
        request.Headers.Accept.ParseAdd("text/event-stream");
        // The secret goes into Authorization as it is, with no scheme, and a null secret sends no
        // header at all.
        if (secret is not null) request.Headers.TryAddWithoutValidation("Authorization", secret);
        var response = await (factory ?? Factory).CreateClient().SendAsync(request);
        var body = await response.Content.ReadAsStringAsync();
        // The reply may be an event stream, so the first line starting with "data:" is taken and
        // the prefix cut off; without such a line, Message is default.
        var data = body.Split('\n').FirstOrDefault(l => l.StartsWith("data:"))?[5..];
        // Clone keeps the returned element usable apart from the parsed document.
        return (response, data is null ? default : JsonDocument.Parse(data).RootElement.Clone());
    }

    /// <summary>Calls an MCP tool and returns its text, with IsError set when the tool failed.</summary>
    public async Task<(string Text, bool IsError)> CallTool(string name, object arguments)
    {
        var (_, message) = await Mcp("tools/call", new { name, arguments });
        var result = message.GetProperty("result");
        // Only the first content item's text is returned, and isError counts only when it is
        // present and true.
        return (result.GetProperty("content")[0].GetProperty("text").GetString()!,
            result.TryGetProperty("isError", out var isError) && isError.GetBoolean());
    }

    /// <summary>Calls a tool's Opal endpoint as the user and returns the status and JSON body.</summary>
    public async Task<(int Status, JsonElement Body)> Opal(string name, object parameters, string user = "admin", string instance = Instance, string? token = null)
    {
        // Each call builds a new client from Factory; a token argument replaces the issued token,
        // and instance sets the instance_id that the credentials carry.
        var response = await Factory.CreateClient().PostAsJsonAsync("/tools/" + name, new
        {
            parameters,
            auth = new { provider = "TalroRia", credentials = new Dictionary<string, string> { ["instance_id"] = instance, ["access_token"] = token ?? Identity.IssueToken(user) } }
        });
        return ((int)response.StatusCode, JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement.Clone());
    }

    public async Task DisposeAsync()
    {
        // The app is disposed before the identity service it points at.
        await Factory.DisposeAsync();
        await Identity.DisposeAsync();
    }
}

/// <summary>
/// Binds the fixture to the "host" collection, so every class marked with it shares one instance,
/// and those classes do not run in parallel with each other.
/// </summary>
[CollectionDefinition("host")]
public class HostCollection : ICollectionFixture<HostFixture>;
