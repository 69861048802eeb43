/*
 * Tests the display template tools across MCP and Opal: one test creates a row template, finds it
 * in the list, replaces its settings and reads them back, and a theory checks the 400 title that
 * each rejected call gives.
 */
using System.Text.Json;

namespace DalnonixCmsOpal.Tests;

[Collection("host")]
public class DisplayTemplateTests(HostFixture host)
{
    [Fact]
    public async Task CreateListGetUpdate_DisplayTemplate_OverMcpAndOpal()
    {
        var (text, isError) = await host.CallTool("paas_cms_create_display_template", new
        {
            displayName = "Hero Banner", nodeType = "row",
            settings = """{"align":{"displayName":"Alignment","choices":{"left":"Left","right":"Right"}}}"""
        });
        Assert.False(isError, text);
        var key = JsonDocument.Parse(text).RootElement.GetProperty("key").GetString();
        // The key is derived from the display name with the space dropped, and only its start is
        // checked, so a suffix is allowed.
        Assert.StartsWith("HeroBanner", key);

        var (status, body) = await host.Opal("paas_cms_list_display_templates", new { });
        Assert.Equal(200, status);
        Assert.Contains(body.GetProperty("templates").EnumerateArray(), t => t.GetProperty("key").GetString() == key);

        (status, body) = await host.Opal("paas_cms_update_display_template", new
        {
            key, settings = new { size = new { displayName = "Size", choices = new { s = "Small" } } }
        });
        Assert.Equal(200, status);

        (text, isError) = await host.CallTool("paas_cms_get_display_template", new { key });
        Assert.False(isError, text);
        // The update replaced the align setting rather than adding to it, leaving one setting
        // named by its display name, while the node type stays row.
        var setting = Assert.Single(JsonDocument.Parse(text).RootElement.GetProperty("settings").EnumerateArray());
        Assert.Equal("Size", setting.GetProperty("name").GetString());
        Assert.Equal("Small", setting.GetProperty("choices")[0].GetProperty("name").GetString());
        Assert.Equal("row", JsonDocument.Parse(text).RootElement.GetProperty("nodeType").GetString());
    }

    [Theory]
    [InlineData("paas_cms_get_display_template", """{"key":"NoSuchTemplate"}""", 400, "Display template not found")]
    [InlineData("paas_cms_create_display_template", """{"displayName":"Typed","contentType":"NoSuchType"}""", 400, "Content type not found")]
    [InlineData("paas_cms_create_display_template", """{"displayName":"Odd","nodeType":"cell"}""", 400, "Invalid node type")]
    [InlineData("paas_cms_create_display_template", """{"key":"NoName"}""", 400, "Invalid parameters")]
    public async Task DisplayTemplate_CheckedMistakes_GiveTheirErrors(string tool, string parameters, int expectedStatus, string title)
    {
        // The parameters are a parsed JsonElement, so each case can send a raw object, including
        // one with no displayName.
        var (status, body) = await host.Opal(tool, JsonDocument.Parse(parameters).RootElement);
        Assert.Equal(expectedStatus, status);
        Assert.Equal(title, body.GetProperty("title").GetString());
    }
}
