// Stand-in for the identity (sign-in) service, which is not rebuilt here: a small HTTP endpoint on
// this machine that signs tokens with its own RSA key and serves what the tool server reads from
// the real one: the key set (GET {authority}/v1/keys) and the signed-in user's instance
// permissions (GET {authority}/v1/instance-permissions). POST {authority}/v1/token {"user": ...}
// issues a token for a configured user.
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using System.Security.Cryptography;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.IdentityModel.Tokens;

namespace EPiServer.DalnonixIdentity;

public sealed class IdentityServiceStandIn : IAsyncDisposable
{
    private readonly RsaSecurityKey _key = new(RSA.Create(2048)) { KeyId = Guid.NewGuid().ToString("N") };
    private readonly WebApplication _app;

    /// <summary>User name, then instance id, then the user's roles on that instance.</summary>
    public Dictionary<string, Dictionary<string, string[]>> Users { get; }

    public string Authority { get; private set; } = "";

    private IdentityServiceStandIn(string url, Dictionary<string, Dictionary<string, string[]>> users)
    {
        Users = users;
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.UseUrls(url);
        _app = builder.Build();
        var parameters = _key.Rsa.ExportParameters(false);
        _app.MapGet("/v1/keys", () => Results.Json(new
        {
            keys = new[] { new { kty = "RSA", use = "sig", alg = "RS256", kid = _key.KeyId, n = Base64UrlEncoder.Encode(parameters.Modulus), e = Base64UrlEncoder.Encode(parameters.Exponent) } }
        }));
        _app.MapPost("/v1/token", (TokenRequest request) =>
            Users.ContainsKey(request.User) ? Results.Json(new { access_token = IssueToken(request.User) }) : Results.Unauthorized());
        _app.MapGet("/v1/instance-permissions", (HttpContext http) =>
        {
            var user = ValidateBearer(http.Request.Headers.Authorization.ToString());
            if (user is null) return Results.Unauthorized();
            var grants = Users.GetValueOrDefault(user) ?? new();
            return Results.Json(new
            {
                items = grants.Select(g => new { InstanceId = g.Key, ProductName = "CMS", Roles = g.Value.Select(r => new { Id = r, Name = r }) })
            }, new System.Text.Json.JsonSerializerOptions());
        });
    }

    public static async Task<IdentityServiceStandIn> StartAsync(string url, Dictionary<string, Dictionary<string, string[]>> users)
    {
        var service = new IdentityServiceStandIn(url, users);
        await service._app.StartAsync();
        service.Authority = service._app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();
        return service;
    }

    /// <summary>A token for the user, signed with this service's key, or with another key when <paramref name="signingKey"/> is given.</summary>
    public string IssueToken(string user, SecurityKey? signingKey = null, TimeSpan? lifetime = null)
    {
        var token = new JwtSecurityToken(
            issuer: Authority,
            claims: [new Claim("sub", user), new Claim("instance_permissions", Authority + "/v1/instance-permissions")],
            notBefore: DateTime.UtcNow.AddMinutes(-1),
            expires: DateTime.UtcNow.Add(lifetime ?? TimeSpan.FromHours(1)),
            signingCredentials: new SigningCredentials(signingKey ?? _key, SecurityAlgorithms.RsaSha256));
        return new JwtSecurityTokenHandler().WriteToken(token);
    }

    private string? ValidateBearer(string header)
    {
        if (!header.StartsWith("Bearer ", StringComparison.Ordinal)) return null;
        try
        {
            var handler = new JwtSecurityTokenHandler { MapInboundClaims = false };
            var principal = handler.ValidateToken(header["Bearer ".Length..], new TokenValidationParameters
            {
                ValidIssuer = Authority, ValidateAudience = false, IssuerSigningKey = _key
            }, out _);
            return principal.FindFirst("sub")?.Value;
        }
        catch (SecurityTokenException)
        {
            return null;
        }
    }

    public async ValueTask DisposeAsync() => await _app.DisposeAsync();

    private sealed record TokenRequest(string User);
}
