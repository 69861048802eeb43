using System.Text.Json;

namespace DalnonixCmsOpal.Tests;

[Collection("host")]
public class BlueprintTests(HostFixture host)
{
    [Fact]
    public async Task ListAndGet_StartDataBlueprint_OverMcpAndOpal()
    {
        var (text, isError) = await host.CallTool("paas_cms_list_blueprints", new { nameFilter = "launch", kind = "experience" });
        Assert.False(isError, text);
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
    public async Task GetBlueprint_UnknownKey_IsNotFound()
    {
        var (status, body) = await host.Opal("paas_cms_get_blueprint", new { key = Guid.NewGuid().ToString() });
        Assert.Equal(400, status);
        Assert.Equal("Blueprint not found", body.GetProperty("title").GetString());
    }
}
