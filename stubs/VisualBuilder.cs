// Stand-in for the CMS host's visual builder (EPiServer.VisualBuilder and its Compositions and
// blueprint API): experiences and sections, whose layout is a tree of composition nodes kept in a
// layout property, the mapper that reads and writes that tree, and blueprints kept in memory.
using EPiServer.Core;

namespace EPiServer.VisualBuilder
{
    using EPiServer.VisualBuilder.Compositions;

    /// <summary>A page whose body is a visual-builder layout.</summary>
    public class ExperienceData : PageData
    {
        public ExperienceData() => Property.Add(new PropertyLayout { Name = "Layout", Value = new Composition() });
    }

    /// <summary>A section: a block that carries its own rows and columns.</summary>
    public class SectionData : BlockData
    {
        public SectionData() => Property.Add(new PropertyLayout { Name = "Layout", Value = new Composition() });
        public new SectionData CreateWritableClone() => (SectionData)base.CreateWritableClone();
    }

    /// <summary>The property that holds a layout tree.</summary>
    public class PropertyLayout : PropertyData;

    public interface ICompositionMapper
    {
        Composition ToComposition(ExperienceData experience, bool includeData = true);
        SectionNode ToSectionComposition(SectionData section);
        void Populate(ExperienceData experience, Composition composition);
    }

    /// <summary>Reads and writes the layout property; the tree is copied both ways, so callers never share it.</summary>
    public class CompositionMapper : ICompositionMapper
    {
        public Composition ToComposition(ExperienceData experience, bool includeData = true) =>
            (Composition)(Layout(experience).Value as Composition ?? new Composition()).Copy();

        public SectionNode ToSectionComposition(SectionData section)
        {
            var node = new SectionNode { SectionData = section, Name = section.Name };
            foreach (var child in (Layout(section).Value as Composition)?.Nodes ?? []) node.Nodes.Add(child.Copy());
            return node;
        }

        public void Populate(ExperienceData experience, Composition composition) => Layout(experience).Value = composition.Copy();

        private static PropertyData Layout(ContentData content) => content.Property.First(p => p is PropertyLayout);
    }

    /// <summary>The node types of the rows and columns inside a section.</summary>
    public static class LayoutStructureType
    {
        public const string Row = "row";
        public const string Column = "column";
    }

    public class ListBlueprintOptions
    {
        public static ListBlueprintOptions Default { get; } = new();
    }

    public class GetBlueprintOptions
    {
        public static GetBlueprintOptions Default { get; } = new();
    }

    public class CreateBlueprintOptions
    {
        public string? Name { get; set; }
        public System.Globalization.CultureInfo? LanguageBranch { get; set; }
    }

    /// <summary>Stored content (an experience, a section or a block) that new content can start from.</summary>
    public class Blueprint
    {
        public Guid ID { get; init; }
        public string DisplayName { get; init; } = "";
        public IContent Content { get; init; } = null!;
    }

    public interface IBlueprintRepository
    {
        Task<IEnumerable<Blueprint>> ListAsync(ListBlueprintOptions options, CancellationToken cancellationToken = default);
        Task<Blueprint?> GetAsync(Guid id, GetBlueprintOptions options, CancellationToken cancellationToken = default);
        Task<Blueprint> CreateAsync(ContentReference contentLink, CreateBlueprintOptions options, CancellationToken cancellationToken = default);
        Task<Blueprint> CreateAsync(SectionData section, CreateBlueprintOptions options, CancellationToken cancellationToken = default);
    }

    /// <summary>Blueprints in memory; each holds its own copy of the content it was made from.</summary>
    public class BlueprintRepository(IContentRepository contentRepository) : IBlueprintRepository
    {
        private readonly List<Blueprint> _blueprints = new();

        public Task<IEnumerable<Blueprint>> ListAsync(ListBlueprintOptions options, CancellationToken cancellationToken = default)
        {
            lock (_blueprints) return Task.FromResult<IEnumerable<Blueprint>>(_blueprints.ToList());
        }

        public Task<Blueprint?> GetAsync(Guid id, GetBlueprintOptions options, CancellationToken cancellationToken = default)
        {
            lock (_blueprints) return Task.FromResult(_blueprints.FirstOrDefault(b => b.ID == id));
        }

        public Task<Blueprint> CreateAsync(ContentReference contentLink, CreateBlueprintOptions options, CancellationToken cancellationToken = default)
        {
            var content = options.LanguageBranch is null
                ? contentRepository.Get<ContentData>(contentLink)
                : contentRepository.Get<ContentData>(contentLink, options.LanguageBranch);
            return Task.FromResult(Add(content.CreateWritableClone(), options.Name ?? content.Name));
        }

        public Task<Blueprint> CreateAsync(SectionData section, CreateBlueprintOptions options, CancellationToken cancellationToken = default) =>
            Task.FromResult(Add(section.CreateWritableClone(), options.Name ?? section.Name));

        private Blueprint Add(ContentData content, string name)
        {
            var blueprint = new Blueprint { ID = Guid.NewGuid(), DisplayName = name, Content = content };
            lock (_blueprints) _blueprints.Add(blueprint);
            return blueprint;
        }
    }
}

namespace EPiServer.VisualBuilder.Compositions
{
    public class CompositionNode
    {
        public string NodeType { get; set; } = "";
        public string? Name { get; set; }
        public string? Key { get; set; }
        /// <summary>The name of the content type the node holds, where the host has set it.</summary>
        public string? Type { get; set; }
        public string? DisplayTemplateKey { get; set; }
        public IDictionary<string, string> DisplaySettings { get; set; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>A deep copy, with writable copies of the section and component data.</summary>
        public virtual CompositionNode Copy()
        {
            var copy = (CompositionNode)MemberwiseClone();
            copy.DisplaySettings = new Dictionary<string, string>(DisplaySettings, StringComparer.OrdinalIgnoreCase);
            return copy;
        }
    }

    /// <summary>A node with children: a row, a column, a section or the whole layout.</summary>
    public class StructureNode : CompositionNode
    {
        public IList<CompositionNode> Nodes { get; private set; } = new List<CompositionNode>();

        public override CompositionNode Copy()
        {
            var copy = (StructureNode)base.Copy();
            copy.Nodes = Nodes.Select(n => n.Copy()).ToList();
            return copy;
        }
    }

    public class Composition : StructureNode
    {
        public Composition() => NodeType = "experience";

        /// <summary>The layout as JSON, the form in which a layout property hands its value out.</summary>
        public override string ToString() => System.Text.Json.JsonSerializer.Serialize(Outline(this));

        private static Dictionary<string, object?> Outline(CompositionNode node)
        {
            var outline = new Dictionary<string, object?>
            {
                ["type"] = node is Composition ? "outline" : node.NodeType,
                ["name"] = node.Name,
                ["propertyBinding"] = node.Key is null ? null : $"UnstructuredData[{node.Key}]",
                ["displaySettings"] = node.DisplaySettings
            };
            if (node is StructureNode structure) outline["nodes"] = structure.Nodes.Select(Outline).ToList();
            return outline;
        }
    }

    public class SectionNode : StructureNode
    {
        public SectionNode() => NodeType = "section";
        public SectionData SectionData { get; set; } = null!;

        public override CompositionNode Copy()
        {
            var copy = (SectionNode)base.Copy();
            copy.SectionData = SectionData?.CreateWritableClone()!;
            return copy;
        }
    }

    public class ComponentNode : CompositionNode
    {
        public ComponentNode() => NodeType = "component";
        public BlockData Component { get; set; } = null!;

        public override CompositionNode Copy()
        {
            var copy = (ComponentNode)base.Copy();
            copy.Component = Component?.CreateWritableClone()!;
            return copy;
        }
    }
}

namespace EPiServer.Cms.Shell.UI.VisualBuilder.Services
{
    /// <summary>Renders a blueprint's thumbnail; the stand-in host registers none.</summary>
    public interface IGeneratedThumbnail
    {
        void GenerateThumbnail(IContent source, EPiServer.VisualBuilder.Blueprint blueprint, string? sectionId);
    }
}
