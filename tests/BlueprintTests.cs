/*
 * Exercises the blueprint tools through both ways into the shared host: CallTool returns an MCP
 * reply as JSON text plus an error flag, and Opal returns an HTTP status with a parsed body. The
 * tests read the start data's launch experience and save a whole-item blueprint and a section-only
 * blueprint from it. They then list and read both back, and check the 400 error bodies for an
 * unknown section or key. Every class in the "host" collection shares one host, so blueprints
 * saved here stay for later tests.
 */
using System.Text.Json;

namespace DalnonixCmsOpal.Tests;

[Collection("host")]
public class BlueprintTests(HostFixture host)
{
    /// <summary>
    /// Key of the start-data experience that both save tests copy from; the error test expects its
    /// Hero section to be the only one listed.
    /// </summary>
    private const string SpringLaunch = "6f0c1a52-0d4e-4c1e-9a55-2b1f0c7d1a02";

    [Fact]
    public async Task ListAndGet_StartDataBlueprint_OverMcpAndOpal()
    {
        var (text, isError) = await host.CallTool("paas_cms_list_blueprints", new { nameFilter = "launch", kind = "experience" });
        Assert.False(isError, text);
        // Assert.Single fails unless the name filter and kind together leave exactly one
        // blueprint, so any other experience blueprint whose name matches "launch" breaks this
        // test.
        var listed = Assert.Single(JsonDocument.Parse(text).RootElement.GetProperty("blueprints").EnumerateArray());
        Assert.Equal("LandingExperience", listed.GetProperty("contentType").GetString());

        var (status, body) = await host.Opal("paas_cms_get_blueprint", new { key = listed.GetProperty("key").GetString() });
        Assert.Equal(200, status);
        Assert.Equal("Spring is here", body.GetProperty("properties").GetProperty("Title").GetString());
        var node = body.GetProperty("composition").GetProperty("nodes")[0];
        Assert.Equal("section", node.GetProperty("nodeType").GetString());
        Assert.Equal("New season", node.GetProperty("properties").GetProperty("Heading").GetString());
    }

    [Fact]
    public async Task SaveBlueprint_WholeItemAndSection_AreListedAndRead()
    {
        var (text, isError) = await host.CallTool("paas_cms_save_blueprint", new { contentKey = SpringLaunch, displayName = "Saved copy" });
        Assert.False(isError, text);
        // Passing sectionName saves only that section, so the result's content type is the
        // section's rather than the experience's.
        var (status, section) = await host.Opal("paas_cms_save_blueprint", new { contentKey = SpringLaunch, displayName = "Saved hero", sectionName = "hero" });
        Assert.Equal(200, status);
        Assert.Equal("HeroSection", section.GetProperty("contentType").GetString());

        (text, _) = await host.CallTool("paas_cms_list_blueprints", new { nameFilter = "saved" });
        var listed = JsonDocument.Parse(text).RootElement.GetProperty("blueprints").EnumerateArray().ToList();
        // Order() sorts the kinds so the check holds whatever order the listing returns; the
        // "saved" filter must match only the two saves above.
        Assert.Equal(["experience", "section"], listed.Select(b => b.GetProperty("kind").GetString()).Order());

        (_, var body) = await host.Opal("paas_cms_get_blueprint", new { key = section.GetProperty("key").GetString() });
        Assert.Equal("New season", body.GetProperty("properties").GetProperty("Heading").GetString());
        var key = listed.Single(b => b.GetProperty("kind").GetString() == "experience").GetProperty("key").GetString();
        (text, _) = await host.CallTool("paas_cms_get_blueprint", new { key });
        // The whole-item blueprint keeps the experience's composition, so its first node still
        // carries the start data's node key.
        Assert.Equal("hero-1", JsonDocument.Parse(text).RootElement.GetProperty("composition").GetProperty("nodes")[0].GetProperty("key").GetString());
    }

    [Fact]
    public async Task SaveBlueprint_UnknownSection_NamesTheAvailableOnes()
    {
        var (status, body) = await host.Opal("paas_cms_save_blueprint", new { contentKey = SpringLaunch, displayName = "x", sectionName = "Footer" });
        Assert.Equal(400, status);
        Assert.Equal("Section not found", body.GetProperty("title").GetString());
        Assert.EndsWith("Available sections: Hero.", body.GetProperty("detail").GetString());
    }

    [Fact]
    public async Task GetBlueprint_UnknownKey_IsNotFound()
    {
        var (status, body) = await host.Opal("paas_cms_get_blueprint", new { key = Guid.NewGuid().ToString() });
        Assert.Equal(400, status);
        Assert.Equal("Blueprint not found", body.GetProperty("title").GetString());
    }
}
