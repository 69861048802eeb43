/*
 * Checks the paas_cms_upload_media tool end to end through the shared host fixture, calling it
 * both as an MCP tool and through the Opal endpoint. A successful upload is verified by loading
 * the created media from the CMS content repository and comparing its bytes with the fixture file
 * server's logo. Rejected inputs are checked by the 400 status and the error title each one
 * produces.
 */
using System.Text.Json;
using EPiServer;
using EPiServer.Core;
using Microsoft.Extensions.DependencyInjection;

namespace DalnonixCmsOpal.Tests;

[Collection("host")]
public class MediaTests(HostFixture host)
{
    [Fact]
    public async Task UploadMedia_StoresTheDownloadedFile_OverMcpAndOpal()
    {
        var (text, isError) = await host.CallTool("paas_cms_upload_media", new { fileUrl = "http://media.test/logo.png", fileName = "logo.png" });
        Assert.False(isError, text);
        // The MCP result text is JSON whose contentKey holds the new item's Guid; a missing
        // property or a non-Guid value makes the test throw here.
        var key = Guid.Parse(JsonDocument.Parse(text).RootElement.GetProperty("contentKey").GetString()!);
        var media = host.Services.GetRequiredService<IContentRepository>().Get<MediaData>(key);
        Assert.Equal("logo.png", media.Name);
        Assert.Equal(VersionStatus.Published, media.Status);
        using var stored = new MemoryStream();
        media.BinaryData!.OpenRead().CopyTo(stored);
        // Byte-for-byte equality shows the stored blob is the file the fixture served, not just an
        // item with the right name.
        Assert.Equal(HostFixture.FileServer.Logo, stored.ToArray());

        var (status, body) = await host.Opal("paas_cms_upload_media", new { fileUrl = "http://media.test/logo.png", fileName = "logo.png", displayName = "Company logo" });
        Assert.Equal(200, status);
        Assert.Equal("Company logo", body.GetProperty("displayName").GetString());

        (status, body) = await host.Opal("paas_cms_upload_media", new { fileUrl = "http://media.test/hop.png", fileName = "logo.png" });
        // A different URL on the same test host also succeeds, even though it reuses the file name
        // logo.png.
        Assert.Equal(200, status);
    }

    [Theory]
    [InlineData("http://media.test/missing.png", "missing.png", "Failed to download file")]
    [InlineData("http://media.test/moved.png", "moved.png", "Invalid redirect")]
    [InlineData("http://localhost/logo.png", "logo.png", "Invalid file URL")]
    [InlineData("http://media.test/logo.png", "logo", "Invalid file name")]
    public async Task UploadMedia_CheckedMistakes_GiveTheirErrors(string fileUrl, string fileName, string title)
    {
        var (status, body) = await host.Opal("paas_cms_upload_media", new { fileUrl, fileName });
        Assert.Equal(400, status);
        Assert.Equal(title, body.GetProperty("title").GetString());
    }
}
