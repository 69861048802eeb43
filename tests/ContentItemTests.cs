/*
 * Drives the content item tools end to end: pages are created over MCP, then read, updated,
 * published, deleted, branched and previewed through MCP or Opal calls. Several outcomes are
 * checked directly against the EPiServer repositories taken from the host's service provider.
 * CreatePage gives a test a fresh item of its own, so tests sharing the host leave each other's
 * data alone, while AboutUs points at a published start-data page. Errors arrive either as a 400
 * with a title in the body or as an MCP result flagged isError with the message in its text.
 */
using System.Text.Json;
using Dalnonix.Cms.Opal.Core.Services;
using EPiServer;
using EPiServer.Core;
using Microsoft.Extensions.DependencyInjection;

namespace DalnonixCmsOpal.Tests;

[Collection("host")]
public class ContentItemTests(HostFixture host)
{
    /// <summary>
    /// Key of a published start-data StandardPage; the error test also tries to write a property
    /// that does not exist on it.
    /// </summary>
    private const string AboutUs = "6f0c1a52-0d4e-4c1e-9a55-2b1f0c7d1a01";

    /// <summary>Creates a page of its own over MCP and returns its key and draft version.</summary>
    private async Task<(string Key, int Version)> CreatePage(string name, object properties)
    {
        // With no contentKey the update tool creates the item; properties travel as a JSON string,
        // and the route segment is the lowercased name, which the preview test relies on.
        var (text, isError) = await host.CallTool("paas_cms_update_content_item", new
        {
            contentType = "StandardPage", displayName = name, locale = "en", routeSegment = name.ToLowerInvariant(),
            properties = JsonSerializer.Serialize(properties)
        });
        Assert.False(isError, text);
        var created = JsonDocument.Parse(text).RootElement;
        // contentVersion comes back as a string, so it is parsed to an int for later version
        // arguments.
        return (created.GetProperty("contentKey").GetString()!, int.Parse(created.GetProperty("contentVersion").GetString()!));
    }

    private async Task<JsonElement> Get(object arguments)
    {
        // Fails the test on any error result, so Get is used only where the read must succeed.
        var (text, isError) = await host.CallTool("paas_cms_get_content_data", arguments);
        Assert.False(isError, text);
        return JsonDocument.Parse(text).RootElement;
    }

    [Fact]
    public async Task Get_StartDataPage_ReturnsStoredProperties()
    {
        var (status, body) = await host.Opal("paas_cms_get_content_data", new { ContentKey = AboutUs });

        Assert.Equal(200, status);
        Assert.Equal("StandardPage", body.GetProperty("contentType").GetString());
        Assert.Equal("published", body.GetProperty("status").GetString());
        Assert.Equal("<p>Who we are.</p>", body.GetProperty("properties").GetProperty("Body").GetString());
    }

    [Fact]
    public async Task Update_ThenGet_ShowsTheChange()
    {
        var (key, version) = await CreatePage("Careers", new { Title = "Jobs" });

        // ContentVersion 0 is sent with an existing key, and the assert below expects the reply to
        // name the same draft version that CreatePage returned; Name sits among the properties,
        // but the read below finds it in the item's top-level name.
        var (status, body) = await host.Opal("paas_cms_update_content_item", new { ContentKey = key, ContentVersion = 0, Properties = new Dictionary<string, string> { ["Title"] = "Open roles", ["Name"] = "Join us" } });

        Assert.Equal(200, status);
        Assert.Equal(version.ToString(), body.GetProperty("contentVersion").GetString());
        // Every property in the reply must report the outcome "written", so a single refused
        // property fails the test.
        Assert.All(body.GetProperty("properties").EnumerateArray(), p => Assert.Equal("written", p.GetProperty("outcome").GetString()));
        var item = await Get(new { contentKey = key });
        Assert.Equal("Join us", item.GetProperty("name").GetString());
        Assert.Equal("Open roles", item.GetProperty("properties").GetProperty("Title").GetString());
    }

    [Fact]
    public async Task Update_Composition_KeepsBoundNodesAndRefusesRemoval()
    {
        var (text, isError) = await host.CallTool("paas_cms_update_content_item", new
        {
            contentType = "LandingExperience", displayName = "Summer", locale = "en", properties = "{}",
            composition = """{"nodes":[{"nodeType":"section","contentType":"HeroSection","displayName":"Hero"}]}"""
        });
        Assert.False(isError, text);
        var key = JsonDocument.Parse(text).RootElement.GetProperty("contentKey").GetString();
        // Creating an experience with a composition stores its nodes in a Layout property whose
        // value is itself a JSON string, hence the second parse.
        var layout = JsonDocument.Parse((await Get(new { contentKey = key })).GetProperty("properties").GetProperty("Layout").GetString()!).RootElement;
        // This binding is what ties the node sent in the next update to the existing node.
        var binding = layout.GetProperty("nodes")[0].GetProperty("propertyBinding").GetString();

        (text, isError) = await host.CallTool("paas_cms_update_content_item", new
        {
            contentKey = key, contentVersion = 0, properties = "{}",
            composition = JsonSerializer.Serialize(new { nodes = new[] { new { type = "section", name = "Hero, renamed", propertyBinding = binding } } })
        });
        Assert.False(isError, text);
        // retained = 1 shows that the node sent with the same binding was kept rather than
        // replaced, even though it uses type and name instead of nodeType and displayName.
        Assert.Equal(1, JsonDocument.Parse(text).RootElement.GetProperty("composition").GetProperty("retained").GetInt32());
        layout = JsonDocument.Parse((await Get(new { contentKey = key })).GetProperty("properties").GetProperty("Layout").GetString()!).RootElement;
        Assert.Equal("Hero, renamed", layout.GetProperty("nodes")[0].GetProperty("name").GetString());
        Assert.Equal(binding, layout.GetProperty("nodes")[0].GetProperty("propertyBinding").GetString());

        (text, isError) = await host.CallTool("paas_cms_update_content_item", new { contentKey = key, contentVersion = 0, properties = "{}", composition = """{"nodes":[]}""" });
        // An empty node list would drop the bound node; the tool refuses this, and its message
        // names AllowNodeRemoval.
        Assert.True(isError);
        Assert.Contains("AllowNodeRemoval", text);
    }

    [Fact]
    public async Task Publish_MakesTheDraftThePublishedVersion_AndSchedulesOnlyFutureDates()
    {
        var (key, version) = await CreatePage("Press", new { Title = "News" });
        // A new page starts as a draft, and the version repository shows exactly one version for
        // it, in the CheckedOut state.
        Assert.Equal("draft", (await Get(new { contentKey = key, contentVersion = version })).GetProperty("status").GetString());
        var repository = host.Services.GetRequiredService<IContentRepository>();
        var link = repository.Get<IContent>(Guid.Parse(key)).ContentLink;
        Assert.Equal(VersionStatus.CheckedOut, Assert.Single(host.Services.GetRequiredService<IContentVersionRepository>().List(link)).Status);

        var (status, body) = await host.Opal("paas_cms_publish_content_item", new { ContentKey = key, ContentVersion = version, DelayPublishUntil = "2001-01-01T00:00:00Z" });
        // A delay date in the past is refused with a 400, so the draft is neither scheduled nor
        // published.
        Assert.Equal(400, status);
        Assert.Equal("Invalid publish date", body.GetProperty("title").GetString());
        (status, body) = await host.Opal("paas_cms_publish_content_item", new { ContentKey = key, ContentVersion = version, DelayPublishUntil = "2099-01-01T00:00:00Z" });
        // A future date schedules instead of publishing; the version number in the reply is loaded
        // directly to confirm that it is in DelayedPublish.
        Assert.Equal("scheduled", body.GetProperty("status").GetString());
        Assert.Equal(VersionStatus.DelayedPublish, ((IVersionable)repository.Get<IContent>(new ContentReference(link.ID, int.Parse(body.GetProperty("contentVersion").GetString()!)))).Status);

        (status, body) = await host.Opal("paas_cms_publish_content_item", new { ContentKey = key, ContentVersion = version });
        // Without a delay the same draft version publishes at once, and a read with no version
        // then returns that version.
        Assert.Equal(200, status);
        Assert.Equal("published", body.GetProperty("status").GetString());
        var item = await Get(new { contentKey = key });
        Assert.Equal("published", item.GetProperty("status").GetString());
        Assert.Equal(body.GetProperty("contentVersion").GetString(), item.GetProperty("version").GetInt32().ToString());
    }

    [Fact]
    public async Task Delete_MovesTheItemToTheWastebasket()
    {
        var (key, _) = await CreatePage("Old offers", new { Title = "Gone" });

        var (status, _) = await host.Opal("paas_cms_delete_content_item", new { ContentKey = key });

        Assert.Equal(200, status);
        var stored = host.Services.GetRequiredService<IContentRepository>().Get<IContent>(Guid.Parse(key));
        // Deleting does not remove the item: it can still be loaded by key, now parented under the
        // wastebasket.
        Assert.Equal(ContentReference.WasteBasket, stored.ParentLink);
    }

    [Fact]
    public async Task LanguageBranchAndVariation_AreNewVersionsBesideTheDefault()
    {
        var (key, version) = await CreatePage("Contact", new { Title = "Contact" });
        await host.Opal("paas_cms_publish_content_item", new { ContentKey = key, ContentVersion = version });

        // Updating the existing key with Locale "sv" adds a Swedish language branch; the en title
        // read later stays "Contact".
        var (status, branch) = await host.Opal("paas_cms_update_content_item", new { ContentKey = key, ContentVersion = 0, Locale = "sv", Properties = new { Title = "Kontakt" } });
        Assert.Equal(200, status);
        Assert.Equal("Kontakt", (await Get(new { contentKey = key, locale = "sv" })).GetProperty("properties").GetProperty("Title").GetString());

        var (text, isError) = await host.CallTool("paas_cms_create_content_variation", new { contentKey = key, variation = "VariantA" });
        Assert.False(isError, text);
        // The variation gets its own version number; reading that version reports the variation,
        // while a read with no version has no variation property.
        var variationVersion = int.Parse(JsonDocument.Parse(text).RootElement.GetProperty("contentVersion").GetString()!);
        Assert.Equal("VariantA", (await Get(new { contentKey = key, contentVersion = variationVersion })).GetProperty("variation").GetString());
        var master = await Get(new { contentKey = key });
        Assert.Equal("Contact", master.GetProperty("properties").GetProperty("Title").GetString());
        Assert.False(master.TryGetProperty("variation", out _));

        (text, isError) = await host.CallTool("paas_cms_create_content_variation", new { contentKey = key, variation = "VariantA" });
        // Creating the same variation a second time is an error, and asking for a missing locale
        // lists the existing branches, en then sv.
        Assert.True(isError);
        Assert.Contains("Variation already exists", text);
        (text, isError) = await host.CallTool("paas_cms_get_content_data", new { contentKey = key, locale = "de" });
        Assert.True(isError);
        Assert.Contains("Available language branches: en, sv", text);
    }

    [Fact]
    public async Task PreviewUrl_PointsAtTheVersionOnTheSite()
    {
        var (key, version) = await CreatePage("Team", new { Title = "Team" });

        var (status, body) = await host.Opal("paas_cms_get_content_preview_url", new { ContentKey = key, ContentVersion = version });

        Assert.Equal(200, status);
        // The URL is built from the site address, the locale, the route segment CreatePage derived
        // from the name, and a version query.
        Assert.Equal($"http://127.0.0.1:5080/en/team/?version={version}", body.GetProperty("previews")[0].GetProperty("url").GetString());
    }

    [Fact]
    public async Task UnknownContentPropertyOrLocale_GivesItsError()
    {
        var (status, body) = await host.Opal("paas_cms_get_content_data", new { ContentKey = Guid.NewGuid().ToString() });
        Assert.Equal(400, status);
        Assert.Equal("Content not found", body.GetProperty("title").GetString());

        var (text, isError) = await host.CallTool("paas_cms_update_content_item", new { contentKey = AboutUs, contentVersion = 0, properties = """{"Subtitle":"x"}""" });
        Assert.True(isError);
        // Unknown property names are refused rather than ignored, and the message names both the
        // property and the content type.
        Assert.Contains("Invalid property: Property 'Subtitle' does not exist on content type 'StandardPage'", text);

        using var scope = host.Services.CreateScope();
        // IContentService is resolved in its own scope and called directly with a null locale; the
        // failure comes back as ErrorTitle on the result rather than as an exception.
        var created = await scope.ServiceProvider.GetRequiredService<IContentService>().CreateContentItemAsync("StandardPage", "No locale", null, null, null);
        Assert.Equal("Invalid locale", created.ErrorTitle);
    }
}
