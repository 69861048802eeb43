/*
 * Registers the MCP server with a stateless HTTP transport and adds twenty-one tool classes. They
 * cover content types, property groups, content items, previews, media upload, display templates
 * and blueprints. It returns the server builder, so callers can chain further setup such as
 * WithClientSecretAuthentication.
 */
using System.Text.Json;
using ModelContextProtocol.AspNetCore;
using Microsoft.Extensions.DependencyInjection;
using Dalnonix.Cms.Opal.Tools.Content;
using Dalnonix.Cms.Opal.Tools.Content.Blueprints;
using Dalnonix.Cms.Opal.Tools.Content.ContentTypes;
using Dalnonix.Cms.Opal.Tools.Content.Items;
using Dalnonix.Cms.Opal.Tools.Content.Styles;

namespace Dalnonix.Cms.Opal.Tools;

public static class CmsMcpExtensions
{
    public static IMcpServerBuilder AddCmsMcpServer(this IServiceCollection services)
    {
        // The same twenty-one classes are registered in AddCmsOpalTools in a slightly different order,
        // so a tool added or removed here must be changed there too to keep both protocols in
        // step.
        return services.AddMcpServer()
            .WithHttpTransport(o => o.Stateless = true)
            .WithTools<ListContentTypeTool>()
            .WithTools<GetContentTypeDetailsTool>()
            .WithTools<CreateContentTypeTool>()
            .WithTools<UpdateContentTypeTool>()
            .WithTools<DeleteContentTypeTool>()
            .WithTools<ListPropertyGroupsTool>()
            .WithTools<CreatePropertyGroupTool>()
            .WithTools<GetContentItemTool>()
            .WithTools<UpdateContentItemTool>()
            .WithTools<DeleteContentItemTool>()
            .WithTools<PublishContentItemTool>()
            .WithTools<CreateContentVariationTool>()
            .WithTools<GetContentPreviewUrlTool>()
            .WithTools<UploadMediaTool>()
            .WithTools<ListDisplayTemplatesTool>()
            .WithTools<GetDisplayTemplateTool>()
            .WithTools<CreateDisplayTemplateTool>()
            .WithTools<UpdateDisplayTemplateTool>()
            .WithTools<ListBlueprintsTool>()
            .WithTools<GetBlueprintTool>()
            .WithTools<SaveBlueprintTool>();
    }
}
