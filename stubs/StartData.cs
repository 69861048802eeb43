// Stand-in for the content a CMS host already holds when it starts: content types, items (an
// experience may carry sections) and blueprints read from configuration into the in-memory stores.
using System.Globalization;
using EPiServer.Core;
using EPiServer.DataAbstraction;
using EPiServer.DataAccess;
using EPiServer.VisualBuilder;
using EPiServer.VisualBuilder.Compositions;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace EPiServer.ServiceLocation;

public static class CmsStartData
{
    /// <summary>
    /// Types: { Name: { Base, Behaviors: [composition behavior], Properties: { name: type } } }. Content: [{ Guid, Type, Name, Language,
    /// Published, Properties: { name: text }, Sections: [{ Type, Name, Key, Properties }], Blueprint }].
    /// </summary>
    public static void SeedCmsStartData(this IServiceProvider services, IConfigurationSection section)
    {
        var types = services.GetRequiredService<IContentTypeRepository>();
        var repository = services.GetRequiredService<IContentRepository>();
        var blocks = services.GetRequiredService<IBlockPropertyFactory>();
        var bases = new[] { ContentTypeBase.Page, ContentTypeBase.Block, ContentTypeBase.Media, ContentTypeBase.Image, ContentTypeBase.Video,
            VisualBuilderContentTypeBase.Experience, VisualBuilderContentTypeBase.Section }.ToDictionary(b => b.Name, StringComparer.OrdinalIgnoreCase);

        foreach (var type in section.GetSection("Types").GetChildren())
        {
            types.Save(new ContentType
            {
                Name = type.Key,
                Base = bases[type["Base"] ?? "Page"],
                CompositionBehaviors = type.GetSection("Behaviors").Get<List<CompositionBehavior>>() ?? new(),
                PropertyDefinitions = type.GetSection("Properties").GetChildren().Select(p => new PropertyDefinition { Name = p.Key, TypeName = p.Value ?? "String" }).ToList()
            });
        }

        foreach (var item in section.GetSection("Content").GetChildren())
        {
            var content = repository.GetDefault<ContentData>(ContentReference.RootPage, types.Load(item["Type"]!)!.ID, CultureInfo.GetCultureInfo(item["Language"] ?? "en"));
            content.Name = item["Name"] ?? "";
            if (Guid.TryParse(item["Guid"], out var guid)) content.ContentGuid = guid;
            SetValues(content, item.GetSection("Properties"));
            if (content is ExperienceData experience)
            {
                var composition = new Composition();
                foreach (var sectionItem in item.GetSection("Sections").GetChildren())
                {
                    var data = (SectionData)blocks.Create(types.Load(sectionItem["Type"]!)!.ID);
                    SetValues(data, sectionItem.GetSection("Properties"));
                    composition.Nodes.Add(new SectionNode { Name = sectionItem["Name"], Key = sectionItem["Key"] ?? Guid.NewGuid().ToString(), SectionData = data });
                }
                services.GetRequiredService<ICompositionMapper>().Populate(experience, composition);
            }
            var link = repository.Save(content, item.GetValue<bool>("Published") ? SaveAction.Publish : SaveAction.CheckOut);
            if (item["Blueprint"] is { Length: > 0 } blueprintName)
                services.GetRequiredService<IBlueprintRepository>().CreateAsync(link, new CreateBlueprintOptions { Name = blueprintName }).GetAwaiter().GetResult();
        }
    }

    private static void SetValues(ContentData content, IConfigurationSection values)
    {
        foreach (var value in values.GetChildren())
            (content.Property[value.Key] ?? throw new InvalidOperationException($"'{value.Key}' is no property of the start data's type.")).Value = value.Value;
    }
}
