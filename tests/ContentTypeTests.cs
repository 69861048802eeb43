using System.Text.Json;
using EPiServer.DataAbstraction;
using Microsoft.Extensions.DependencyInjection;

namespace DalnonixCmsOpal.Tests;

[Collection("host")]
public class ContentTypeTests(HostFixture host)
{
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
}
