/*
 * Represents one page in the editable page list, tied to its source document by index, and raises
 * change notifications so bound views refresh. Rotation drives DisplaySize and Number drives
 * Caption, so each setter also notifies the dependent property. Clone duplicates a page with its
 * own overlay and OCR lists.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Media.Imaging;

namespace Zenmetix.App.Modules.PdfTools;

/// <summary>Sayfa listesindeki oge. Source+Index sayfayi kaynagina baglar; BaseSize temel (rotasyonsuz) sayfa boyutudur.</summary>
public sealed class PdfPageItem : INotifyPropertyChanged
{
    private BitmapSource _thumbnail;
    private int _rotation;
    private int _number;

    /// <summary>Sayfadaki imza / kaşe / logo / metin overlay'leri.</summary>
    public List<PdfOverlay> Overlays { get; set; } = [];

    /// <summary>
    /// BaseSize is read from the source once here and never changes, whatever the rotation.
    /// </summary>
    public PdfPageItem(PdfSource source, int index)
    {
        Source = source;
        Index = index;
        BaseSize = source.PageSize(index);
    }

    public PdfSource Source { get; }
    public int Index { get; }
    public Size BaseSize { get; }

    public int Rotation
    {
        get => _rotation;
        set
        {
            // Normalises any angle into 0–359, including negatives: -90 gives ((-90 % 360) + 360)
            // % 360 = 270, and 450 gives 90. DisplaySize depends on Rotation, so it is notified
            // too.
            _rotation = ((value % 360) + 360) % 360;
            Changed();
            Changed(nameof(DisplaySize));
        }
    }

    /// <summary>Donuse gore gorunen boyut; 90 ve 270 derecede en ve boy yer degistirir.</summary>
    public Size DisplaySize => Rotation is 90 or 270
        ? new Size(BaseSize.Height, BaseSize.Width)
        : BaseSize;

    public BitmapSource Thumbnail
    {
        get => _thumbnail;
        set
        {
            _thumbnail = value;
            Changed();
        }
    }

    /// <summary>Yeni sira.</summary>
    public int Number
    {
        get => _number;
        set
        {
            _number = value;
            Changed();
            // Caption is derived from Number, so bindings to it must be told as well.
            Changed(nameof(Caption));
        }
    }

    public string Caption => Number.ToString();

    /// <summary>Taranmış sayfada bulunan kelimeler; OCR işlemiyle doldurulur.</summary>
    public List<OcrWord> Ocr { get; set; }

    /// <summary>
    /// Fields are set directly, so no change events fire. Number is not copied and starts at 0. The
    /// overlay and OCR lists are new, but their elements are shared with this page. A null Ocr
    /// stays null.
    /// </summary>
    public PdfPageItem Clone()
    {
        var copy = new PdfPageItem(Source, Index, BaseSize)
        {
            _rotation = _rotation,
            _thumbnail = _thumbnail,
            Overlays = [.. Overlays],
            Ocr = Ocr == null ? null : [.. Ocr],
        };
        return copy;
    }

    /// <summary>
    /// Takes BaseSize as given, so Clone does not query the source again.
    /// </summary>
    private PdfPageItem(PdfSource source, int index, Size baseSize)
    {
        Source = source;
        Index = index;
        BaseSize = baseSize;
    }

    public event PropertyChangedEventHandler PropertyChanged;

    private void Changed([CallerMemberName] string name = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
