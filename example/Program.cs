// The example host: the shortest program that loads the tool server the way a CMS host does,
// over the stand-in CMS services of stubs/.
using Dalnonix.Cms.Opal.Core;
using Dalnonix.Cms.Opal.Tools;
using Dalnonix.Opal.Tools;
using EPiServer.DalnonixIdentity;
using EPiServer.ServiceLocation;

var builder = WebApplication.CreateBuilder(args);
builder.Services.AddCmsStandIns(builder.Configuration["Dalnonix:SiteUrl"] ?? "", builder.Configuration.GetSection("Dalnonix:Languages").Get<string[]>() ?? ["en"]);
builder.Services.AddServiceConfigurations(typeof(ITalroRiaTokenHelper).Assembly);
builder.Services.AddMemoryCache();
builder.Services.Configure<DalnonixIdentityOptions>(builder.Configuration.GetSection("Dalnonix:Identity"));
builder.Services.AddCmsMcpServer().WithClientSecretAuthentication();
builder.Services.AddCmsOpalTools();

var app = builder.Build();
app.UseAuthentication();
app.UseAuthorization();
app.MapMcp("/mcp").RequireClientSecretAuthorization();
app.MapOpalTools();
app.Services.SeedCmsStartData(app.Configuration.GetSection("Dalnonix:StartData"));

// The stand-in identity service starts beside the host when its address is configured.
await using var identity = app.Configuration["Dalnonix:IdentityStandIn:Url"] is { Length: > 0 } url
    ? await IdentityServiceStandIn.StartAsync(url, app.Configuration.GetSection("Dalnonix:IdentityStandIn:Users").Get<Dictionary<string, Dictionary<string, string[]>>>() ?? new())
    : null;
await app.RunAsync();

public partial class Program;
