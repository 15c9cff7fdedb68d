using System.IO;
using System.Windows;
using System.Xml.Linq;
using DocumentFormat.OpenXml.Packaging;

namespace Zenmetix.App.Modules.Presentation.Model;

public sealed partial class PptxDocument
{
    public static readonly string[] VideoExtensions = [".mp4", ".m4v", ".mov", ".wmv", ".avi", ".mpg", ".mpeg"];
    public static readonly string[] AudioExtensions = [".mp3", ".m4a", ".wav", ".wma", ".aac"];

    /// <summary>Media extracted to temp files, by data part; deleted at document dispose.</summary>
    private readonly Dictionary<DataPart, string> _mediaFiles = [];

    /// <summary>Keeps the temp files of one open document apart from every other's.</summary>
    private readonly string _mediaId = Guid.NewGuid().ToString("N").Substring(0, 12);

    private void DeleteMediaFiles()
    {
        foreach (var file in _mediaFiles.Values)
        {
            try { File.Delete(file); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
        _mediaFiles.Clear();
    }

    private static string MediaContentType(string extension) => extension.ToLowerInvariant() switch
    {
        ".mp4" or ".m4v" => "video/mp4",
        ".mov" => "video/quicktime",
        ".wmv" => "video/x-ms-wmv",
        ".avi" => "video/x-msvideo",
        ".mpg" or ".mpeg" => "video/mpeg",
        ".mp3" => "audio/mpeg",
        ".m4a" or ".aac" => "audio/mp4",
        ".wav" => "audio/wav",
        ".wma" => "audio/x-ms-wma",
        _ => "application/octet-stream",
    };

    /// <summary>
    /// Embeds an audio or video file and returns the picture shape that plays it: the file is linked both through the
    /// 2007 audioFile/videoFile element and the 2010 p14:media extension, and the caller's png is the poster.
    /// </summary>
    public XElement InsertMedia(SlidePart slide, string path, string? posterPng, Rect bounds)
    {
        var extension = Path.GetExtension(path);
        // The extension is compared in lower case; anything not listed as audio is embedded as
        // video.
        var audio = AudioExtensions.Contains(extension.ToLowerInvariant());
        var file = _package.CreateMediaDataPart(MediaContentType(extension), extension);
        using (var stream = File.OpenRead(path)) file.FeedData(stream);
        var media = audio ? slide.AddAudioReferenceRelationship(file).Id : slide.AddVideoReferenceRelationship(file).Id;
        // The same media part gets a second relationship for the p14 extension, so old and new
        // readers both find it.
        var media14 = slide.AddMediaReferenceRelationship(file).Id;
        // posterPng is not checked for null here; the caller must provide a poster.
        var image = ShapeOps.AddImage(slide, posterPng!).Item2;
        // The returned element is not added to the slide; the caller inserts it and records the
        // edit.
        var id = ShapeOps.NextId(SlideRoot(slide));
        var name = System.IO.Path.GetFileNameWithoutExtension(path);
        return new XElement(Ooxml.P + "pic",
            new XElement(Ooxml.P + "nvPicPr",
                new XElement(Ooxml.P + "cNvPr", new XAttribute("id", id), new XAttribute("name", name),
                    new XElement(Ooxml.A + "hlinkClick", new XAttribute(Ooxml.R + "id", ""), new XAttribute("action", "ppaction://media"))),
                new XElement(Ooxml.P + "cNvPicPr", new XElement(Ooxml.A + "picLocks", new XAttribute("noChangeAspect", 1))),
                new XElement(Ooxml.P + "nvPr", new XElement(Ooxml.A + (audio ? "audioFile" : "videoFile"), new XAttribute(Ooxml.R + "link", media)),
                    new XElement(Ooxml.P + "extLst", new XElement(Ooxml.P + "ext",
                        new XAttribute("uri", "{DAA4B4D4-6D71-4841-9C94-3DE7FCFB9230}"),
                        new XElement(Ooxml.P14 + "media", new XAttribute(XNamespace.Xmlns + "p14", Ooxml.P14.NamespaceName),
                            new XAttribute(Ooxml.R + "embed", media14)))))),
            new XElement(Ooxml.P + "blipFill", new XElement(Ooxml.A + "blip", new XAttribute(Ooxml.R + "embed", image)),
                new XElement(Ooxml.A + "stretch", new XElement(Ooxml.A + "fillRect"))),
            new XElement(Ooxml.P + "spPr", new XElement(Ooxml.A + "xfrm",
                new XElement(Ooxml.A + "off", new XAttribute("x", Ooxml.Emu(bounds.X)), new XAttribute("y", Ooxml.Emu(bounds.Y))),
                new XElement(Ooxml.A + "ext", new XAttribute("cx", Ooxml.Emu(bounds.Width)), new XAttribute("cy", Ooxml.Emu(bounds.Height)))),
                new XElement(Ooxml.A + "prstGeom", new XAttribute("prst", "rect"), new XElement(Ooxml.A + "avLst"))));
    }

    /// <summary>
    /// Whether a shape is a picture carrying media: audio through audioFile, wavAudioFile or audioCd, video through
    /// videoFile or a p14:media extension.
    /// </summary>
    public static bool IsMedia(XElement shape, out bool audio)
    {
        audio = false;
        if (shape.Name.LocalName != "pic") return false;
        var nv = Ooxml.Path(shape, "nvPicPr", "nvPr");
        if (nv is null) return false;
        // Audio forms are checked first; a shape with both audio and video elements is reported as
        // audio.
        if (Ooxml.Child(nv, "audioFile") is not null || Ooxml.Child(nv, "wavAudioFile") is not null || Ooxml.Child(nv, "audioCd") is not null) { audio = true; return true; }
        return Ooxml.Child(nv, "videoFile") is not null
               || nv.Descendants().Any(e => e.Name.LocalName == "media" && e.Name.Namespace == Ooxml.P14);
    }

    /// <summary>A playable file for a media shape: embedded media is extracted to a temp file (deleted at document
    /// dispose), a linked file is returned where it exists.</summary>
    public string? MediaFile(OpenXmlPart owner, XElement shape)
    {
        var nv = Ooxml.Path(shape, "nvPicPr", "nvPr");
        if (nv is null) return null;
        // The p14:media embed is tried first, then the audioFile/videoFile link.
        var embeds = nv.Descendants().Where(e => e.Name.LocalName == "media" && e.Name.Namespace == Ooxml.P14)
            .Select(e => (string?)e.Attribute(Ooxml.R + "embed")).Where(v => v is not null).ToList();
        foreach (var file in nv.Elements().Where(e => e.Name.LocalName is "videoFile" or "audioFile" or "wavAudioFile"))
            if ((file.Attribute(Ooxml.R + "link") ?? file.Attribute(Ooxml.R + "embed"))?.Value is { } rid) embeds.Add(rid);
        foreach (var id in embeds)
        {
            var data = owner.DataPartReferenceRelationships.FirstOrDefault(r => r.Id == id)?.DataPart;
            if (data is not null)
            {
                // A data part whose name carries no extension gets one from its content type.
                var extension = Path.GetExtension(data.Uri.OriginalString);
                if (string.IsNullOrEmpty(extension))
                    extension = data.ContentType switch
                    {
                        "video/mp4" => ".mp4", "audio/mpeg" => ".mp3", "audio/wav" or "audio/x-wav" => ".wav", "video/x-ms-wmv" => ".wmv", _ => ".bin",
                    };
                // A file extracted earlier is reused while it still exists on disk.
                if (_mediaFiles.TryGetValue(data, out var cached) && File.Exists(cached)) return cached;
                var extracted = Path.Combine(Path.GetTempPath(), "zenmetix-medya");
                Directory.CreateDirectory(extracted);
                // The document's own id in front keeps two open decks with equally named media
                // from overwriting each other.
                var file = Path.Combine(extracted, _mediaId + "-" + Path.GetFileNameWithoutExtension(data.Uri.OriginalString) + extension);
                var staging = file + ".yaziliyor";
                using (var stream = data.GetStream()) using (var output = File.Create(staging)) stream.CopyTo(output);
                // Writing to a staging name first means a half-written file never sits under the
                // final name.
                File.Move(staging, file, true);
                _mediaFiles[data] = file;
                return file;
            }
            // An id that is not embedded media is tried as an external link.
            var link = owner.ExternalRelationships.FirstOrDefault(r => r.Id == id);
            if (link is not null)
                try
                {
                    // A relative link resolves against the deck's folder, the way PowerPoint resolves it.
                    var localPath = link.Uri.IsAbsoluteUri
                        ? link.Uri.LocalPath
                        : Path.GetFullPath(Uri.UnescapeDataString(link.Uri.OriginalString), Path.GetDirectoryName(FilePath ?? "") ?? "");
                    if (File.Exists(localPath)) return localPath;
                }
                catch (Exception ex) when (ex is ArgumentException or NotSupportedException or IOException) { }
        }
        return null;
    }
}
