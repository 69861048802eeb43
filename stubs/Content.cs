// Stand-in for the CMS host's content store (EPiServer.IContentRepository and its relatives:
// versions, permanent links, block instances, access rights, URLs): content items kept in memory,
// each with its versions per language.
using System.Globalization;
using System.Security.Principal;
using EPiServer.Core;
using EPiServer.DataAbstraction;
using EPiServer.DataAccess;
using EPiServer.Security;
using EPiServer.VisualBuilder;
using EPiServer.Web;

namespace EPiServer
{
    public interface IContentRepository
    {
        T Get<T>(ContentReference contentLink) where T : IContentData;
        T Get<T>(ContentReference contentLink, CultureInfo? language) where T : IContentData;
        bool TryGet<T>(ContentReference contentLink, out T content) where T : IContentData;
        bool TryGet(Guid contentGuid, out IContent? content);
        T Get<T>(Guid contentGuid) where T : IContentData;
        T GetDefault<T>(ContentReference parentLink, int contentTypeID, CultureInfo? language = null) where T : IContentData;
        IEnumerable<T> GetLanguageBranches<T>(ContentReference contentLink) where T : IContentData;
        T CreateLanguageBranch<T>(ContentReference contentLink, CultureInfo language) where T : IContentData;
        ContentReference Save(IContent content, SaveAction action);
        void MoveToWastebasket(ContentReference contentLink);
    }

    public interface IContentVersionRepository
    {
        /// <summary>Every version of the item, oldest first.</summary>
        IEnumerable<ContentData> List(ContentReference contentLink);
    }

    /// <summary>
    /// Items by id, each holding its versions. A reference without a version number reads the
    /// published version of the language, else its newest one.
    /// </summary>
    public class ContentRepository(IContentTypeRepository contentTypeRepository)
        : IContentRepository, IContentVersionRepository, IPermanentLinkMapper, IBlockPropertyFactory, IContentModelUsage
    {
        private readonly Dictionary<int, List<ContentData>> _items = new();
        private int _nextId = 10;
        private int _nextWorkId = 1;

        public T Get<T>(ContentReference contentLink) where T : IContentData => Get<T>(contentLink, null);

        public T Get<T>(ContentReference contentLink, CultureInfo? language) where T : IContentData
        {
            lock (_items)
            {
                var version = Find(contentLink, language) ?? throw new ContentNotFoundException($"Content with id '{contentLink}' was not found.");
                if (Copy(version) is not T typed) throw new EPiServerException($"Content '{contentLink}' is not of type {typeof(T).Name}.");
                return typed;
            }
        }

        public bool TryGet<T>(ContentReference contentLink, out T content) where T : IContentData
        {
            lock (_items)
            {
                var found = Find(contentLink, null) is { } version ? Copy(version) : null;
                content = found is T typed ? typed : default!;
                return found is T;
            }
        }

        public bool TryGet(Guid contentGuid, out IContent? content)
        {
            lock (_items)
            {
                var id = _items.FirstOrDefault(i => i.Value[0].ContentGuid == contentGuid).Key;
                content = id == 0 ? null : Copy(Find(new ContentReference(id), null)!);
                return content is not null;
            }
        }

        public T Get<T>(Guid contentGuid) where T : IContentData =>
            Find(contentGuid) is { } map ? Get<T>(map.ContentReference) : throw new ContentNotFoundException($"Content with key '{contentGuid}' was not found.");

        /// <summary>
        /// A missing language falls back to a fixed "en" in this stub, where the CMS takes the
        /// current content language.
        /// </summary>
        public T GetDefault<T>(ContentReference parentLink, int contentTypeID, CultureInfo? language = null) where T : IContentData
        {
            var content = CreateInstance(contentTypeID);
            content.ParentLink = parentLink;
            content.Language = language ?? CultureInfo.GetCultureInfo("en");
            content.ContentGuid = Guid.NewGuid();
            return (T)(object)content;
        }

        public IEnumerable<T> GetLanguageBranches<T>(ContentReference contentLink) where T : IContentData
        {
            lock (_items)
            {
                if (!_items.TryGetValue(contentLink.ID, out var versions)) return [];
                return versions.Select(v => v.Language).Distinct().Select(l => Copy(Find(contentLink.ToReferenceWithoutVersion(), l)!)).OfType<T>().ToList();
            }
        }

        /// <summary>A writable, not yet saved copy of the master language version in the new language.</summary>
        public T CreateLanguageBranch<T>(ContentReference contentLink, CultureInfo language) where T : IContentData
        {
            lock (_items)
            {
                var branch = (Find(contentLink.ToReferenceWithoutVersion(), null) ?? throw new ContentNotFoundException($"Content with id '{contentLink}' was not found.")).CreateWritableClone();
                branch.ContentLink = contentLink.ToReferenceWithoutVersion();
                branch.Language = language;
                branch.Status = VersionStatus.NotCreated;
                return (T)(object)branch;
            }
        }

        /// <summary>
        /// No access check or validation runs in this stub, so SkipValidation changes nothing; the
        /// CMS validates the item and checks the caller's rights before it stores a version.
        /// </summary>
        public ContentReference Save(IContent content, SaveAction action)
        {
            var data = (ContentData)content;
            lock (_items)
            {
                if (ContentReference.IsNullOrEmpty(data.ContentLink)) data.ContentLink = new ContentReference(_nextId++);
                if (data.ContentGuid == Guid.Empty) data.ContentGuid = Guid.NewGuid();
                var versions = _items.TryGetValue(data.ContentLink.ID, out var list) ? list : _items[data.ContentLink.ID] = new();
                var current = versions.FirstOrDefault(v => v.ContentLink.WorkID == data.ContentLink.WorkID && data.ContentLink.WorkID != 0);
                var overwrite = current is not null && !action.HasFlag(SaveAction.ForceNewVersion)
                    && (action.HasFlag(SaveAction.ForceCurrentVersion) || current.Status is not (VersionStatus.Published or VersionStatus.PreviouslyPublished));
                var workId = overwrite ? current!.ContentLink.WorkID : _nextWorkId++;

                var stored = data.CreateWritableClone();
                stored.ContentLink = new ContentReference(data.ContentLink.ID, workId, data.ContentLink.ProviderName);
                // A plain CheckIn ends as CheckedOut in this stub, unlike the CMS, which marks
                // such a version CheckedIn.
                stored.Status = action.HasFlag(SaveAction.Publish) ? VersionStatus.Published
                    : (action & (SaveAction.Schedule | SaveAction.DelayedPublish)) != 0 ? VersionStatus.DelayedPublish
                    : action.HasFlag(SaveAction.RequestApproval) ? VersionStatus.AwaitingApproval
                    : VersionStatus.CheckedOut;
                if (stored.Status == VersionStatus.Published)
                {
                    foreach (var old in versions.Where(v => v.Status == VersionStatus.Published && Equals(v.Language, stored.Language) && v.Variation?.Key == stored.Variation?.Key))
                        old.Status = VersionStatus.PreviouslyPublished;
                }
                versions.RemoveAll(v => v.ContentLink.WorkID == workId);
                versions.Add(stored);
                data.ContentLink = stored.ContentLink;
                return stored.ContentLink;
            }
        }

        public void MoveToWastebasket(ContentReference contentLink)
        {
            lock (_items)
            {
                if (!_items.TryGetValue(contentLink.ID, out var versions)) throw new ContentNotFoundException($"Content with id '{contentLink}' was not found.");
                foreach (var version in versions) version.ParentLink = ContentReference.WasteBasket;
            }
        }

        public IEnumerable<ContentData> List(ContentReference contentLink)
        {
            lock (_items) return _items.TryGetValue(contentLink.ID, out var versions) ? versions.Select(Copy).ToList() : [];
        }

        public PermanentLinkMap? Find(Guid contentGuid)
        {
            lock (_items) return _items.Values.Select(v => v[0]).Where(v => v.ContentGuid == contentGuid).Select(Map).FirstOrDefault();
        }

        public PermanentLinkMap? Find(ContentReference contentLink)
        {
            lock (_items) return _items.TryGetValue(contentLink.ID, out var versions) ? Map(versions[0]) : null;
        }

        public BlockData Create(int contentTypeId) => (BlockData)CreateInstance(contentTypeId, block: true);

        public bool IsContentTypeUsed(ContentType contentType)
        {
            lock (_items) return _items.Values.SelectMany(v => v).Any(v => v.ContentTypeID == contentType.ID);
        }

        /// <summary>An empty instance of the type, with one empty property for each of its definitions.</summary>
        private ContentData CreateInstance(int contentTypeId, bool block = false)
        {
            var type = contentTypeRepository.Load(contentTypeId) ?? throw new EPiServerException($"Content type '{contentTypeId}' does not exist.");
            ContentData content = type.ModelType is { } model && typeof(ContentData).IsAssignableFrom(model) ? (ContentData)Activator.CreateInstance(model)!
                : type.Base == VisualBuilderContentTypeBase.Experience ? new ExperienceData()
                : type.Base == VisualBuilderContentTypeBase.Section ? new SectionData()
                : type.Base == ContentTypeBase.Page ? new PageData()
                : type.Base == ContentTypeBase.Media || type.Base == ContentTypeBase.Image || type.Base == ContentTypeBase.Video ? new MediaData()
                : block || type.Base == ContentTypeBase.Block ? new BlockData()
                : new ContentFolder();
            content.ContentTypeID = type.ID;
            foreach (var definition in type.PropertyDefinitions.OrderBy(d => d.FieldOrder))
                content.Property.Add(PropertyData.Create(definition, name => contentTypeRepository.Load(name) is { } t && (t.Base == ContentTypeBase.Block || t.Base == VisualBuilderContentTypeBase.Section) ? t : null, id => Create(id)));
            return content;
        }

        /// <summary>
        /// Without a language this reads the language of the item's first stored version, where the
        /// CMS uses the current content language and its fallback rules.
        /// </summary>
        private ContentData? Find(ContentReference contentLink, CultureInfo? language)
        {
            if (!_items.TryGetValue(contentLink.ID, out var versions)) return null;
            if (contentLink.WorkID != 0) return versions.FirstOrDefault(v => v.ContentLink.WorkID == contentLink.WorkID);
            var branch = versions.Where(v => Equals(v.Language, language ?? versions[0].Language) && v.Variation is null).ToList();
            return branch.LastOrDefault(v => v.Status == VersionStatus.Published) ?? branch.LastOrDefault();
        }

        private ContentData Copy(ContentData version)
        {
            var copy = version.CreateWritableClone();
            copy.ExistingLanguages = _items[version.ContentLink.ID].Select(v => v.Language).Distinct().ToList();
            copy.MakeReadOnly();
            return copy;
        }

        private static PermanentLinkMap Map(ContentData content) => new(content.ContentLink.ToReferenceWithoutVersion(), content.ContentGuid);
    }
}

namespace EPiServer.Core
{
    public interface IBlockPropertyFactory
    {
        BlockData Create(int contentTypeId);
    }
}

namespace EPiServer.DataAccess
{
    [Flags]
    public enum SaveAction
    {
        Default = 0, CheckIn = 1, Publish = 2, Schedule = 4, RequestApproval = 8, CheckOut = 16,
        ForceNewVersion = 32, ForceCurrentVersion = 64, SkipValidation = 128, DelayedPublish = 256
    }
}

namespace EPiServer.Web
{
    public record PermanentLinkMap(ContentReference ContentReference, Guid Guid);

    public interface IPermanentLinkMapper
    {
        PermanentLinkMap? Find(Guid contentGuid);
        PermanentLinkMap? Find(ContentReference contentLink);
    }

    public static class PermanentLinkUtility
    {
        public static string GetPermanentLinkVirtualPath(Guid contentGuid, string extension) => $"/link/{contentGuid:N}{extension}";
    }
}

namespace EPiServer.Web.Routing
{
    public interface IUrlResolver
    {
        /// <summary>The address of the item's version in the language, or null when it has none.</summary>
        string? GetUrl(ContentReference contentLink, string? language);
    }

    /// <summary>Builds addresses under the configured site URL from the route segments of the item and its parents.</summary>
    public class UrlResolver(IContentRepository contentRepository, string siteUrl) : IUrlResolver
    {
        public string? GetUrl(ContentReference contentLink, string? language)
        {
            var segments = new List<string>();
            for (var link = contentLink; !ContentReference.IsNullOrEmpty(link) && !link.CompareToIgnoreWorkID(ContentReference.RootPage);)
            {
                if (!contentRepository.TryGet<ContentData>(link.ToReferenceWithoutVersion(), out var content)) return null;
                // Media items get null here as blocks do, although the CMS gives media its own
                // addresses.
                if (link.CompareToIgnoreWorkID(ContentReference.WasteBasket) || content is not PageData) return null;
                segments.Insert(0, content.RouteSegment ?? Uri.EscapeDataString(content.Name.ToLowerInvariant().Replace(' ', '-')));
                link = content.ParentLink;
            }
            var url = $"{siteUrl.TrimEnd('/')}/{language ?? "en"}/{string.Join('/', segments)}/";
            return contentLink.WorkID == 0 ? url : $"{url}?version={contentLink.WorkID}";
        }
    }
}

namespace EPiServer
{
    public class Url(string url)
    {
        public override string ToString() => url;
    }
}

namespace EPiServer.Security
{
    public enum AccessLevel { NoAccess = 0, Read = 1, Create = 2, Edit = 4, Delete = 8, Publish = 16, Administer = 32 }

    public interface IContentAccessEvaluator
    {
        bool HasAccess(IContent content, IPrincipal principal, AccessLevel access);
    }

    /// <summary>Signed-in users read; editors and administrators may do the rest.</summary>
    public class ContentAccessEvaluator : IContentAccessEvaluator
    {
        /// <summary>
        /// The content argument is ignored: any signed-in user may read, and either role may do
        /// everything. The CMS instead checks the item's own access list.
        /// </summary>
        public bool HasAccess(IContent content, IPrincipal principal, AccessLevel access) =>
            principal.Identity?.IsAuthenticated == true
            && (access <= AccessLevel.Read || principal.IsInRole("CmsAdmins") || principal.IsInRole("CmsEditors"));
    }
}
