// Stand-in for the CMS host's content model API (EPiServer.DataAbstraction, EPiServer.VisualBuilder
// base types): content types with their property definitions, property groups (tabs) and language
// branches, each kept in memory by its repository.
namespace EPiServer.DataAbstraction
{
    public sealed record ContentTypeBase(string Name)
    {
        public static readonly ContentTypeBase Undefined = new("Undefined");
        public static readonly ContentTypeBase Page = new("Page");
        public static readonly ContentTypeBase Block = new("Block");
        public static readonly ContentTypeBase Media = new("Media");
        public static readonly ContentTypeBase Image = new("Image");
        public static readonly ContentTypeBase Video = new("Video");
        public static readonly ContentTypeBase Contract = new("Contract");
        public override string ToString() => Name;
    }

    public enum CompositionBehavior { SectionEnabled, ElementEnabled }

    public class PropertyDefinition
    {
        public int ID { get; set; }
        public string Name { get; set; } = "";
        /// <summary>The value's type name, such as String, Int32 or ContentArea.</summary>
        public string TypeName { get; set; } = "String";
        public string? EditCaption { get; set; }
        public string? HelpText { get; set; }
        public bool Required { get; set; }
        public bool Searchable { get; set; }
        public bool LanguageSpecific { get; set; }
        public int FieldOrder { get; set; }
        public string? Tab { get; set; }
        public string? UIHint { get; set; }
        public List<string> AllowedTypes { get; set; } = new();
        public List<string> RestrictedTypes { get; set; } = new();
        public Dictionary<string, string>? Options { get; set; }
        /// <summary>The content type that a reference or block property points to.</summary>
        public ContentType? ItemTypeReference { get; set; }

        internal PropertyDefinition Copy()
        {
            var copy = (PropertyDefinition)MemberwiseClone();
            copy.AllowedTypes = new(AllowedTypes);
            copy.RestrictedTypes = new(RestrictedTypes);
            copy.Options = Options is null ? null : new(Options);
            return copy;
        }
    }

    public class ContentType
    {
        public int ID { get; set; }
        public Guid GUID { get; set; } = Guid.NewGuid();
        public string Name { get; set; } = "";
        public string? DisplayName { get; set; }
        public string? Description { get; set; }
        public ContentTypeBase Base { get; set; } = ContentTypeBase.Undefined;
        public List<CompositionBehavior> CompositionBehaviors { get; set; } = new();
        public List<PropertyDefinition> PropertyDefinitions { get; set; } = new();
        /// <summary>The class whose instances hold content of this type.</summary>
        public Type? ModelType { get; set; }

        public ContentType CreateWritableClone()
        {
            var clone = (ContentType)MemberwiseClone();
            clone.CompositionBehaviors = new(CompositionBehaviors);
            clone.PropertyDefinitions = PropertyDefinitions.Select(p => p.Copy()).ToList();
            return clone;
        }
    }

    public interface IContentTypeRepository
    {
        ContentType? Load(string name);
        ContentType? Load(int id);
        ContentType? Load(Guid guid);
        ContentType? Load(Type modelType);
        IEnumerable<ContentType> List();
        void Save(ContentType contentType);
        void Delete(ContentType contentType);
    }

    /// <summary>Content types by name, id and GUID; saving assigns ids to new types and definitions.</summary>
    public class ContentTypeRepository : IContentTypeRepository
    {
        private readonly List<ContentType> _types = new();
        private int _nextId = 1;

        public ContentType? Load(string name) => Find(t => string.Equals(t.Name, name, StringComparison.OrdinalIgnoreCase));
        public ContentType? Load(int id) => Find(t => t.ID == id);
        public ContentType? Load(Guid guid) => Find(t => t.GUID == guid);
        public ContentType? Load(Type modelType) => Find(t => t.ModelType == modelType);

        public IEnumerable<ContentType> List()
        {
            lock (_types) return _types.Select(t => t.CreateWritableClone()).ToList();
        }

        public void Save(ContentType contentType)
        {
            lock (_types)
            {
                if (contentType.ID == 0) contentType.ID = _nextId++;
                foreach (var definition in contentType.PropertyDefinitions.Where(d => d.ID == 0)) definition.ID = _nextId++;
                _types.RemoveAll(t => t.ID == contentType.ID);
                _types.Add(contentType.CreateWritableClone());
            }
        }

        public void Delete(ContentType contentType)
        {
            lock (_types) _types.RemoveAll(t => t.ID == contentType.ID);
        }

        /// <summary>
        /// Each load hands back a fresh writable copy, so a change needs no CreateWritableClone and
        /// is kept only after Save; the CMS returns a shared read-only instance instead.
        /// </summary>
        private ContentType? Find(Func<ContentType, bool> match)
        {
            lock (_types) return _types.FirstOrDefault(match)?.CreateWritableClone();
        }
    }

    public class TabDefinition
    {
        public string Name { get; set; } = "";
        public string? DisplayName { get; set; }
        public int SortIndex { get; set; }
        public bool IsSystemTab { get; set; }
    }

    public interface ITabDefinitionRepository
    {
        IEnumerable<TabDefinition> List();
        void Save(TabDefinition tabDefinition);
    }

    public class TabDefinitionRepository : ITabDefinitionRepository
    {
        private readonly List<TabDefinition> _tabs = new();

        public IEnumerable<TabDefinition> List()
        {
            lock (_tabs) return _tabs.OrderBy(t => t.SortIndex).ToList();
        }

        public void Save(TabDefinition tabDefinition)
        {
            lock (_tabs)
            {
                _tabs.RemoveAll(t => string.Equals(t.Name, tabDefinition.Name, StringComparison.OrdinalIgnoreCase));
                _tabs.Add(tabDefinition);
            }
        }
    }

    public class LanguageBranch
    {
        public string LanguageID { get; set; } = "";
        public bool Enabled { get; set; } = true;
    }

    public interface ILanguageBranchRepository
    {
        IList<LanguageBranch> ListEnabled();
    }

    public class LanguageBranchRepository(IEnumerable<LanguageBranch> branches) : ILanguageBranchRepository
    {
        /// <summary>
        /// The branches are fixed when the repository is built, and nothing here adds or enables
        /// one.
        /// </summary>
        public IList<LanguageBranch> ListEnabled() => branches.Where(b => b.Enabled).ToList();
    }

    /// <summary>Tells whether any content item is of a content type.</summary>
    public interface IContentModelUsage
    {
        bool IsContentTypeUsed(ContentType contentType);
    }
}

namespace EPiServer.VisualBuilder
{
    using EPiServer.DataAbstraction;

    public static class VisualBuilderContentTypeBase
    {
        public static readonly ContentTypeBase Experience = new("Experience");
        public static readonly ContentTypeBase Section = new("Section");
    }
}
