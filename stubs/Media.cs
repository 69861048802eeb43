// Stand-in for the CMS host's media storage (EPiServer.Framework.Blobs and the media type
// lookup): blobs kept in memory, and the media content type that a file extension maps to.
using EPiServer.DataAbstraction;

namespace EPiServer.Framework.Blobs
{
    /// <summary>Binary data addressed by a blob URI.</summary>
    public class Blob(Uri id)
    {
        private byte[] _bytes = [];

        public Uri ID { get; } = id;

        public Stream OpenRead() => new MemoryStream(_bytes, writable: false);

        public Stream OpenWrite() => new BlobWriteStream(this);

        private sealed class BlobWriteStream(Blob blob) : MemoryStream
        {
            protected override void Dispose(bool disposing)
            {
                if (disposing) blob._bytes = ToArray();
                base.Dispose(disposing);
            }
        }
    }

    public interface IBlobFactory
    {
        Blob CreateBlob(Uri container, string extension);
    }

    public class BlobFactory : IBlobFactory
    {
        public Blob CreateBlob(Uri container, string extension) => new(new Uri(container, Guid.NewGuid().ToString("N") + extension));
    }
}

namespace EPiServer.Web
{
    /// <summary>Finds the media content type for a file extension: images, videos, else any other media type.</summary>
    public class ContentMediaResolver(IContentTypeRepository contentTypeRepository)
    {
        private static readonly string[] ImageExtensions = [".png", ".jpg", ".jpeg", ".gif", ".webp", ".svg", ".bmp"];
        private static readonly string[] VideoExtensions = [".mp4", ".webm", ".mov", ".avi"];

        public virtual ContentType? GetFirstMatchingContentType(string extension)
        {
            var wanted = ImageExtensions.Contains(extension, StringComparer.OrdinalIgnoreCase) ? ContentTypeBase.Image
                : VideoExtensions.Contains(extension, StringComparer.OrdinalIgnoreCase) ? ContentTypeBase.Video
                : ContentTypeBase.Media;
            return contentTypeRepository.List().FirstOrDefault(t => t.Base == wanted);
        }
    }
}
