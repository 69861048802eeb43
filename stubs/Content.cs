// Stand-in for the CMS host's content store (EPiServer.IContentRepository and its relatives):
// content items kept in memory.
using EPiServer.DataAbstraction;

namespace EPiServer
{
    public class ContentRepository : IContentModelUsage
    {
        private readonly List<(int ContentTypeId, object Content)> _items = new();

        public bool IsContentTypeUsed(ContentType contentType)
        {
            lock (_items) return _items.Any(i => i.ContentTypeId == contentType.ID);
        }
    }
}
