/*
 * Registers the same tool classes with the Opal tool service, the second protocol through which
 * they are served. It first adds the HTTP client for media downloads.
 */
using Dalnonix.Opal.Tools;
using Microsoft.Extensions.DependencyInjection;
using Dalnonix.Cms.Opal.Core.Internal;
using Dalnonix.Cms.Opal.Tools.Content;
using Dalnonix.Cms.Opal.Tools.Content.Blueprints;
using Dalnonix.Cms.Opal.Tools.Content.ContentTypes;
using Dalnonix.Cms.Opal.Tools.Content.Items;
using Dalnonix.Cms.Opal.Tools.Content.Styles;

namespace Dalnonix.Cms.Opal.Tools;

public static class CmsOpalToolsExtensions
{
    public static IServiceCollection AddCmsOpalTools(this IServiceCollection services)
    {
        services.AddMediaDownloadHttpClient();
        // The attributes on each tool's ExecuteAsync supply its name and access check, as
        // ListContentTypeTool shows with OpalTool and OpalAuthorization.
        services.AddOpalToolService()
            .AddOpalTool<ListContentTypeTool>()
            .AddOpalTool<GetContentTypeDetailsTool>()
            .AddOpalTool<CreateContentTypeTool>()
            .AddOpalTool<UpdateContentTypeTool>()
            .AddOpalTool<DeleteContentTypeTool>()
            .AddOpalTool<ListPropertyGroupsTool>()
            .AddOpalTool<CreatePropertyGroupTool>()
            .AddOpalTool<GetContentItemTool>()
            .AddOpalTool<UpdateContentItemTool>()
            .AddOpalTool<DeleteContentItemTool>()
            .AddOpalTool<PublishContentItemTool>()
            .AddOpalTool<CreateContentVariationTool>()
            .AddOpalTool<GetContentPreviewUrlTool>()
            .AddOpalTool<ListDisplayTemplatesTool>()
            .AddOpalTool<GetDisplayTemplateTool>()
            .AddOpalTool<CreateDisplayTemplateTool>()
            .AddOpalTool<UpdateDisplayTemplateTool>()
            .AddOpalTool<UploadMediaTool>()
            .AddOpalTool<ListBlueprintsTool>()
            .AddOpalTool<GetBlueprintTool>()
            .AddOpalTool<SaveBlueprintTool>();
        // Returns the service collection rather than the tool builder, so callers go on with
        // ordinary service registrations.
        return services;
    }
}
