// Stand-in for the CMS host's content model (EPiServer.Core, EPiServer.SpecializedProperties,
// EPiServer.Core.Transfer): content references, content items with their property collections,
// blocks, content areas, link items and the CMS exceptions. Items are plain in-memory objects;
// CreateWritableClone deep-copies them.
using System.Collections;
using System.Globalization;
using EPiServer.Data.Entity;
using EPiServer.DataAbstraction;
using EPiServer.SpecializedProperties;
using EPiServer.VisualBuilder.Compositions;

namespace EPiServer.Core
{
    public class ContentReference : IEquatable<ContentReference>
    {
        public static readonly ContentReference EmptyReference = new(0);
        public static readonly ContentReference RootPage = new(1);
        public static readonly ContentReference WasteBasket = new(2);

        public ContentReference(int id, int workId = 0, string? providerName = null)
        {
            ID = id;
            WorkID = workId;
            ProviderName = providerName;
        }

        public int ID { get; }
        public int WorkID { get; }
        public string? ProviderName { get; }

        public static bool IsNullOrEmpty(ContentReference? reference) => reference is null || reference.ID == 0;
        public bool CompareToIgnoreWorkID(ContentReference? other) => other is not null && other.ID == ID && other.ProviderName == ProviderName;
        public ContentReference ToReferenceWithoutVersion() => new(ID, 0, ProviderName);
        public bool Equals(ContentReference? other) => CompareToIgnoreWorkID(other) && other!.WorkID == WorkID;
        public override bool Equals(object? obj) => Equals(obj as ContentReference);
        public override int GetHashCode() => HashCode.Combine(ID, WorkID, ProviderName);
        /// <summary>
        /// The provider name is left out of the text in this stub, while the CMS appends it after
        /// an underscore.
        /// </summary>
        public override string ToString() => WorkID == 0 ? $"{ID}" : $"{ID}_{WorkID}";
    }

    /// <summary>A reference to a page.</summary>
    public class PageReference(ContentReference reference) : ContentReference(reference.ID, reference.WorkID, reference.ProviderName);

    public class SystemDefinition
    {
        public static SystemDefinition Current { get; } = new();
        public ContentReference GlobalAssetsRoot { get; } = new(3);
    }

    public enum VersionStatus { NotCreated, Rejected, CheckedOut, CheckedIn, Published, PreviouslyPublished, DelayedPublish, AwaitingApproval }

    public interface IContentData
    {
        PropertyDataCollection Property { get; }
    }

    public interface IContent : IContentData
    {
        string Name { get; set; }
        ContentReference ContentLink { get; set; }
        ContentReference ParentLink { get; set; }
        Guid ContentGuid { get; set; }
        int ContentTypeID { get; set; }
    }

    public interface IVersionable
    {
        VersionStatus Status { get; set; }
        DateTime? StartPublish { get; set; }
    }

    public interface ILocale
    {
        CultureInfo Language { get; }
    }

    public interface ILocalizable : ILocale
    {
        new CultureInfo Language { get; set; }
        IEnumerable<CultureInfo> ExistingLanguages { get; set; }
    }

    public interface IRoutable
    {
        string? RouteSegment { get; set; }
    }

    /// <summary>A content item or block: its properties, plus the item fields when it is stored on its own.</summary>
    public class ContentData : IContent, IVersionable, ILocalizable, IRoutable, IReadOnly
    {
        public PropertyDataCollection Property { get; private set; } = new();
        public string Name { get; set; } = "";
        public ContentReference ContentLink { get; set; } = ContentReference.EmptyReference;
        public ContentReference ParentLink { get; set; } = ContentReference.EmptyReference;
        public Guid ContentGuid { get; set; }
        public int ContentTypeID { get; set; }
        public VersionStatus Status { get; set; } = VersionStatus.NotCreated;
        public DateTime? StartPublish { get; set; }
        public CultureInfo Language { get; set; } = CultureInfo.InvariantCulture;
        CultureInfo ILocale.Language => Language;
        public IEnumerable<CultureInfo> ExistingLanguages { get; set; } = [];
        public string? RouteSegment { get; set; }
        /// <summary>The A/B variation this version belongs to; null on the default versions.</summary>
        public ContentVariation? Variation { get; set; }
        public bool IsReadOnly { get; private set; }

        public Type GetOriginalType() => GetType();

        /// <summary>
        /// Only the flag is set: setters keep working on a read-only copy in this stub, while the
        /// CMS throws when a read-only item is changed.
        /// </summary>
        public void MakeReadOnly() => IsReadOnly = true;

        object IReadOnly.CreateWritableClone() => CreateWritableClone();

        public virtual ContentData CreateWritableClone()
        {
            var clone = (ContentData)MemberwiseClone();
            clone.Property = Property.Copy();
            clone.ExistingLanguages = ExistingLanguages.ToList();
            clone.IsReadOnly = false;
            return clone;
        }
    }

    public record ContentVariation(string Key, string DisplayName);

    public class PageData : ContentData { }

    public class BlockData : ContentData
    {
        public new BlockData CreateWritableClone() => (BlockData)base.CreateWritableClone();
    }

    public class MediaData : ContentData
    {
        public Framework.Blobs.Blob? BinaryData { get; set; }
        /// <summary>Where this item's blobs are kept.</summary>
        public Uri BinaryDataContainer => new($"blob://media/{ContentGuid:N}/");
    }

    public class ContentFolder : ContentData { }

    public class PropertyDataCollection : IEnumerable<PropertyData>
    {
        private readonly List<PropertyData> _properties = new();

        /// <summary>The property of that name, or null when the item has none.</summary>
        public PropertyData? this[string name] => _properties.FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));

        public void Add(PropertyData property) => _properties.Add(property);
        public IEnumerator<PropertyData> GetEnumerator() => _properties.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        internal PropertyDataCollection Copy()
        {
            var copy = new PropertyDataCollection();
            foreach (var property in _properties) copy.Add(property.Copy());
            return copy;
        }
    }

    public abstract class PropertyData
    {
        public string Name { get; set; } = "";
        public int PropertyDefinitionID { get; set; }
        public bool IsMetaData { get; set; }
        public virtual object? Value { get; set; }
        /// <summary>The type of value this property holds.</summary>
        public virtual Type PropertyValueType => typeof(object);

        internal PropertyData Copy()
        {
            var copy = (PropertyData)MemberwiseClone();
            copy.Value = CopyValue(Value);
            return copy;
        }

        private static object? CopyValue(object? value) => value switch
        {
            ContentData data => data.CreateWritableClone(),
            ContentArea area => area.CreateWritableClone(),
            LinkItemCollection links => new LinkItemCollection(links.Select(l => l.Copy())),
            LinkItem link => link.Copy(),
            StructureNode node => node.Copy(),
            string => value,
            IList list => CopyList(list),
            _ => value
        };

        private static IList CopyList(IList list)
        {
            var copy = (IList)Activator.CreateInstance(list.GetType())!;
            foreach (var item in list) copy.Add(CopyValue(item));
            return copy;
        }

        /// <summary>Creates the empty property that a definition describes, as the CMS does when it builds an item.</summary>
        public static PropertyData Create(PropertyDefinition definition, Func<string, ContentType?> loadType, Func<int, BlockData> createBlock)
        {
            PropertyData property = definition.TypeName switch
            {
                "Url" => new PropertyUrl(),
                "XhtmlString" => new PropertyXhtmlString(),
                "ContentReference" => new PropertyContentReference(),
                "ContentArea" => new PropertyContentArea(),
                "LinkItem" => new PropertyLinkItem(),
                "LinkItemCollection" => new PropertyLinkCollection(),
                "IList<ContentReference>" => new PropertyContentReferenceList(),
                "IList<String>" => new PropertyList(typeof(IList<string>)),
                "IList<Int32>" => new PropertyList(typeof(IList<int>)),
                _ when loadType(definition.TypeName) is { } blockType => new PropertyBlock { Value = createBlock(blockType.ID) },
                _ => new PropertyValue()
            };
            property.Name = definition.Name;
            property.PropertyDefinitionID = definition.ID;
            return property;
        }
    }

    /// <summary>A plain value: text, number, boolean or date.</summary>
    public class PropertyValue : PropertyData { }

    public class PropertyUrl : PropertyData { }

    public class PropertyXhtmlString : PropertyData { }

    public class PropertyContentReference : PropertyData { }

    public class PropertyContentReferenceList : PropertyData { }

    public class PropertyContentArea : PropertyData { }

    public class PropertyContentAreaItem : PropertyData { }

    public class PropertyList(Type valueType) : PropertyData
    {
        public override Type PropertyValueType => valueType;
    }

    public class PropertyCollection : PropertyData { }

    public interface IPropertyBlock
    {
        BlockData? Block { get; }
    }

    public class PropertyBlock : PropertyData, IPropertyBlock
    {
        public BlockData? Block => Value as BlockData;
    }

    public class XhtmlString(string? text)
    {
        public override string ToString() => text ?? "";
    }

    public class ContentAreaItem
    {
        public ContentReference ContentLink { get; set; } = ContentReference.EmptyReference;
        public Guid ContentGuid { get; set; }
        public BlockData? InlineBlock { get; set; }
        public Dictionary<string, string> RenderSettings { get; set; } = new();

        internal ContentAreaItem Copy() => new()
        {
            ContentLink = ContentLink,
            ContentGuid = ContentGuid,
            InlineBlock = InlineBlock?.CreateWritableClone(),
            RenderSettings = new(RenderSettings)
        };
    }

    public class ContentArea
    {
        public IList<ContentAreaItem> Items { get; private set; } = new List<ContentAreaItem>();

        public ContentArea CreateWritableClone() => new() { Items = Items.Select(i => i.Copy()).ToList() };
    }

    public class EPiServerException(string message) : Exception(message);

    public class ContentNotFoundException(string message) : EPiServerException(message);

    public class AccessDeniedException(string message) : EPiServerException(message);
}

namespace EPiServer.Data.Entity
{
    public interface IReadOnly
    {
        bool IsReadOnly { get; }
        object CreateWritableClone();
    }
}

namespace EPiServer.Core.Transfer
{
    /// <summary>A property whose value points at other content, so it is remapped on import.</summary>
    public interface IReferenceMap;
}

namespace EPiServer.SpecializedProperties
{
    using EPiServer.Core;

    public class LinkItem
    {
        public string? Href { get; set; }
        public string? Text { get; set; }
        public string? Title { get; set; }
        public string? Target { get; set; }

        internal LinkItem Copy() => (LinkItem)MemberwiseClone();
    }

    public class LinkItemCollection : List<LinkItem>
    {
        public LinkItemCollection() { }
        public LinkItemCollection(IEnumerable<LinkItem> items) : base(items) { }
    }

    public class PropertyLinkItem : PropertyData { }

    public class PropertyLinkCollection : PropertyData { }
}
