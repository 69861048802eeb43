// Registers the stand-ins of the CMS host's services, as the host itself would at start.
using EPiServer.Core;
using EPiServer.DataAbstraction;
using EPiServer.Framework.Blobs;
using EPiServer.Security;
using EPiServer.Security.Internal;
using EPiServer.VisualBuilder;
using EPiServer.VisualBuilder.Compositions;
using EPiServer.Web;
using EPiServer.Web.Routing;
using Microsoft.Extensions.DependencyInjection;

namespace EPiServer.ServiceLocation;

public static class CmsStandInServices
{
    public static IServiceCollection AddCmsStandIns(this IServiceCollection services, string siteUrl, params string[] languages)
    {
        services.AddSingleton<IContentTypeRepository, ContentTypeRepository>();
        services.AddSingleton<ITabDefinitionRepository, TabDefinitionRepository>();
        services.AddSingleton<ILanguageBranchRepository>(new LanguageBranchRepository(languages.Select(l => new LanguageBranch { LanguageID = l })));
        services.AddSingleton<IDisplayTemplateRepository, DisplayTemplateRepository>();
        services.AddSingleton<ContentRepository>();
        services.AddSingleton<IContentRepository>(sp => sp.GetRequiredService<ContentRepository>());
        services.AddSingleton<IContentVersionRepository>(sp => sp.GetRequiredService<ContentRepository>());
        services.AddSingleton<IPermanentLinkMapper>(sp => sp.GetRequiredService<ContentRepository>());
        services.AddSingleton<IBlockPropertyFactory>(sp => sp.GetRequiredService<ContentRepository>());
        services.AddSingleton<IContentModelUsage>(sp => sp.GetRequiredService<ContentRepository>());
        services.AddSingleton<IUrlResolver>(sp => new UrlResolver(sp.GetRequiredService<IContentRepository>(), siteUrl));
        services.AddSingleton<IContentAccessEvaluator, ContentAccessEvaluator>();
        services.AddSingleton<ICompositionMapper, CompositionMapper>();
        services.AddSingleton<IBlueprintRepository, BlueprintRepository>();
        services.AddSingleton<IBlobFactory, BlobFactory>();
        services.AddSingleton<ContentMediaResolver>();
        services.AddScoped<IPrincipalAccessor, PrincipalAccessor>();
        services.AddSingleton<IVirtualRoleRepository, VirtualRoleRepository>();
        services.AddSingleton<ISynchronizedApplicationsRepository, SynchronizedApplicationsRepository>();
        return services;
    }
}
