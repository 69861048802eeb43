/*
 * Covers the content type and property group tools over MCP and Opal. ContentTypeTests seeds types
 * directly into IContentTypeRepository, then checks that listing filters by base type and that
 * details with related types group display templates under each type. ContentTypeJobTests runs a
 * create, update, read and delete cycle and checks the 400 titles for a bad base type or a
 * duplicate key. It also creates and lists a property group and shows that a non-admin user is
 * refused. Both classes share the host, so stored types and templates outlive the test that made
 * them.
 */
using System.Text.Json;
using EPiServer.DataAbstraction;
using Microsoft.Extensions.DependencyInjection;

namespace DalnonixCmsOpal.Tests;

[Collection("host")]
public class ContentTypeTests(HostFixture host)
{
    /// <summary>
    /// Saves a bare content type only when none of that name exists, so repeated calls on the
    /// shared host add no duplicate.
    /// </summary>
    private void Store(string name, ContentTypeBase contentTypeBase)
    {
        var repository = host.Services.GetRequiredService<IContentTypeRepository>();
        if (repository.Load(name) is null) repository.Save(new ContentType { Name = name, DisplayName = name, Base = contentTypeBase });
    }

    [Fact]
    public async Task ListContentTypes_FiltersByBaseType_OverMcpAndOpal()
    {
        Store("ListPage", ContentTypeBase.Page);
        Store("ListTeaser", ContentTypeBase.Block);

        // The tools name base types with a leading underscore: _component holds block types such
        // as ListTeaser, and _page holds page types.
        var (text, isError) = await host.CallTool("paas_cms_list_content_types", new { baseType = "_component" });
        Assert.False(isError, text);
        var keys = JsonDocument.Parse(text).RootElement.GetProperty("contentTypes").EnumerateArray().Select(t => t.GetProperty("key").GetString()).ToList();
        Assert.Contains("ListTeaser", keys);
        Assert.DoesNotContain("ListPage", keys);

        var (status, body) = await host.Opal("paas_cms_list_content_types", new { baseType = "_page" });
        Assert.Equal(200, status);
        var page = body.GetProperty("contentTypes").EnumerateArray().Single(t => t.GetProperty("key").GetString() == "ListPage");
        Assert.Equal("_page", page.GetProperty("baseType").GetString());
    }

    [Fact]
    public async Task ContentTypeDetails_WithRelatedTypes_MatchesDisplayTemplatesByTypeAndBase()
    {
        // One template is tied to HeroSection by content type and the other only to the Experience
        // base type; settings arrive as a JSON string.
        var (text, isError) = await host.CallTool("paas_cms_create_display_template", new
        {
            displayName = "Hero related", contentType = "HeroSection",
            settings = """{"width":{"displayName":"Width","choices":{"narrow":"Narrow","wide":"Wide"}}}"""
        });
        Assert.False(isError, text);
        (text, isError) = await host.CallTool("paas_cms_create_display_template", new { displayName = "Experience related", baseType = "Experience" });
        Assert.False(isError, text);

        // With includeRelatedTypes, displayTemplates is keyed by content type and covers both the
        // experience and the HeroSection type it relates to.
        var (status, body) = await host.Opal("paas_cms_get_content_type_details", new { contentTypeKey = "LandingExperience", includeRelatedTypes = true });
        Assert.Equal(200, status);
        var templates = body.GetProperty("displayTemplates");
        var hero = templates.GetProperty("HeroSection").EnumerateArray().Single(t => t.GetProperty("displayName").GetString() == "Hero related");
        Assert.Equal("HeroSection", hero.GetProperty("contentType").GetString());
        // The width setting is reported as its count of choices, 2 for narrow and wide, not as the
        // list of choices itself.
        Assert.Equal(2, hero.GetProperty("settings").GetProperty("width").GetInt32());
        var experience = templates.GetProperty("LandingExperience").EnumerateArray().Single(t => t.GetProperty("displayName").GetString() == "Experience related");
        // A template tied only to a base type has a null contentType and is listed under
        // LandingExperience through its Experience base, but not under HeroSection.
        Assert.Equal(JsonValueKind.Null, experience.GetProperty("contentType").ValueKind);
        Assert.Equal("Experience", experience.GetProperty("baseType").GetString());
        Assert.DoesNotContain(templates.GetProperty("HeroSection").EnumerateArray(), t => t.GetProperty("displayName").GetString() == "Experience related");
    }
}

[Collection("host")]
public class ContentTypeJobTests(HostFixture host)
{
    [Fact]
    public async Task CreateGetUpdateDelete_ContentType_OverMcp()
    {
        var (text, isError) = await host.CallTool("paas_cms_create_content_type", new
        {
            key = "JobArticle", displayName = "Article", baseType = "_page",
            properties = """{"Title":{"Type":"string","DisplayName":"Title","IsRequired":true}}"""
        });
        Assert.False(isError, text);

        (text, isError) = await host.CallTool("paas_cms_update_content_type", new { key = "JobArticle", properties = """{"Body":{"Type":"xhtmlstring"},"Title":{"DisplayName":"Heading"}}""" });
        // The update names only what changes: Body is added, and Title gets just a new
        // DisplayName.
        Assert.False(isError, text);

        var (_, details) = await host.Opal("paas_cms_get_content_type_details", new { contentTypeKey = "JobArticle" });
        var properties = details.GetProperty("properties");
        Assert.Equal("Heading", properties.GetProperty("Title").GetProperty("displayName").GetString());
        // The lowercase xhtmlstring sent in the update is reported back as XhtmlString.
        Assert.Equal("XhtmlString", properties.GetProperty("Body").GetProperty("type").GetString());

        (text, isError) = await host.CallTool("paas_cms_delete_content_type", new { contentTypeKey = "JobArticle" });
        Assert.False(isError, text);
        (text, isError) = await host.CallTool("paas_cms_get_content_type_details", new { contentTypeKey = "JobArticle" });
        Assert.True(isError);
        Assert.Contains("not found", text);
    }

    [Theory]
    [InlineData("Bad2", "Bad", "_nope", "Invalid base type")]
    [InlineData("ListTeaserDup", "Dup", "_component", "Content type already exists")]
    public async Task CreateContentType_RejectsCheckedMistakes(string key, string displayName, string baseType, string title)
    {
        // Each theory case first makes sure ListTeaserDup exists; the result is ignored because
        // this call fails once the type is already there, and the duplicate case then expects its
        // 400 title.
        await host.CallTool("paas_cms_create_content_type", new { key = "ListTeaserDup", displayName = "Dup", baseType = "_component" });
        var (status, body) = await host.Opal("paas_cms_create_content_type", new { key, displayName, baseType });
        Assert.Equal(400, status);
        Assert.Equal(title, body.GetProperty("title").GetString());
    }

    [Fact]
    public async Task PropertyGroups_CreateThenList_OverOpal()
    {
        var (status, body) = await host.Opal("paas_cms_create_property_group", new { key = "SEO", displayName = "Search" });
        Assert.Equal(200, status);
        (status, body) = await host.Opal("paas_cms_list_property_groups", new { });
        Assert.Equal(200, status);
        // Only the raw body is searched for the key, so the shape of the list reply is left open.
        Assert.Contains("SEO", body.GetRawText());
    }

    [Fact]
    public async Task NonAdmin_IsDenied()
    {
        // In the host fixture the editor's token maps to CmsEditors rather than CmsAdmins, and the
        // denial comes back as a 400 with a title.
        var (status, body) = await host.Opal("paas_cms_list_content_types", new { }, user: "editor");
        Assert.Equal(400, status);
        Assert.Equal("Access denied", body.GetProperty("title").GetString());
    }
}
