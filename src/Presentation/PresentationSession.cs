using DocumentFormat.OpenXml.Packaging;
using Zenmetix.App.Modules.Presentation.Model;
using Zenmetix.App.Modules.Presentation.Render;

namespace Zenmetix.App.Modules.Presentation;

/// <summary>Bir sekmede açık sunum: belge, dosya yolu, görünen ad, resim önbelleği ve seçili slayt.</summary>
public sealed class PresentationSession
{
    public PresentationSession(PptxDocument document, string? path, string name)
    {
        Document = document;
        Path = path;
        Name = name;
    }

    public PptxDocument Document { get; }

    /// <summary>Kaydedilmemiş (adsız) sunumda null.</summary>
    public string? Path { get; set; }

    public string Name { get; set; }

    /// <summary>Sekme başlığı: kaydedilmemiş değişiklik varsa adın sonuna " •" eklenir.</summary>
    public string Title => Document.IsDirty ? Name + " •" : Name;

    public ImageCache Images { get; } = new();

    public SlidePart? Current { get; set; }

    /// <summary>Kurtarma dosyasının adı; oturum boyunca değişmez.</summary>
    public string RecoveryId { get; } = Guid.NewGuid().ToString("N");

    /// <summary>Kurtarma kopyasına en son yazılan ChangeCount; hiç yazılmadıysa -1.</summary>
    public int RecoveredVersion { get; set; } = -1;
}
