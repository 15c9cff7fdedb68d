using System.IO;
using System.Windows.Media.Imaging;
using DocumentFormat.OpenXml.Packaging;

namespace Zenmetix.App.Modules.Presentation.Render;

public sealed partial class ImageCache
{
    /// <summary>
    /// The picture that r:embed <paramref name="id"/> names from <paramref name="owner"/>, decoded
    /// once per part; EMF/WMF go through the metafile rasteriser. Null when the relationship is
    /// missing or the bytes can't be decoded.
    /// </summary>
    public BitmapSource? Load(OpenXmlPart owner, string? id)
    {
        if (string.IsNullOrEmpty(id) || !owner.TryGetPartById(id, out var part)) return null;
        if (_images.TryGetValue(part.Uri, out var cached)) return cached;
        try
        {
            var bytes = new MemoryStream();
            using (var stream = part.GetStream(FileMode.Open, FileAccess.Read)) stream.CopyTo(bytes);
            bytes.Position = 0;
            var type = part.ContentType;
            var ext = Path.GetExtension(part.Uri.OriginalString).ToLowerInvariant();
            var image = type is "image/x-emf" or "image/x-wmf" or "image/emf" or "image/wmf" || ext is ".emf" or ".wmf"
                ? Metafile(bytes) : Decode(bytes);
            _images[part.Uri] = image;
            return image;
        }
        catch (Exception ex) when (ex is NotSupportedException or FileFormatException or ArgumentException
                                       or InvalidOperationException or IOException or System.Runtime.InteropServices.ExternalException
                                       or OutOfMemoryException)
        {
            return null;
        }
    }
}
