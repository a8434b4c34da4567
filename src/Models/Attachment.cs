/*
 * Describes one message attachment and decides from its MIME type or filename whether it is an
 * image; equality and hashing use only the id.
 */
namespace EvveVex.Models;

public class Attachment
{
    public long Id { get; set; }
    public string Filename { get; set; } = string.Empty;
    public string? MimeType { get; set; }
    public string FilePath { get; set; } = string.Empty;
    public bool IsImage
    {
        get
        {
            // A non-empty MIME type alone decides: "image/PNG" is an image, and "application/pdf"
            // is not, even for a file named x.png.
            if (!string.IsNullOrEmpty(MimeType))
                return MimeType.StartsWith("image/", StringComparison.OrdinalIgnoreCase);
            
            // Fallback to extension check
            var extension = Path.GetExtension(Filename).ToLowerInvariant().TrimStart('.');
            // The fallback compares the lower-cased extension without its dot, so "photo.JPG"
            // matches "jpg"; a name with no extension matches nothing and is not an image.
            var imageExtensions = new[] { "jpg", "jpeg", "png", "gif", "heic", "heif", "webp", "bmp" };
            return imageExtensions.Contains(extension);
        }
    }
    
    public Attachment(long id, string filename, string? mimeType, string filePath)
    {
        Id = id;
        Filename = filename;
        MimeType = mimeType;
        FilePath = filePath;
    }

    public override bool Equals(object? obj)
    {
        return obj is Attachment attachment && Id == attachment.Id;
    }

    public override int GetHashCode()
    {
        return Id.GetHashCode();
    }
}
