/*
 * Holds the state of one open document tab: its own editor, page panel, scroll area and zoom
 * transform, plus the file path, dirty flag and a name restored from recovery. Name, Title and
 * ToolTip are computed from those values, so the setters of Path, IsDirty and RecoveredName raise
 * change notifications for the properties that depend on them. Page layout data starts empty and
 * is assigned from outside.
 */
using System.IO;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using Zenmetix.App.Core;

namespace Zenmetix.App.Modules.DocumentEditor;

/// <summary>
/// Açık bir belgenin kendi durumu: kendi düzenleyici kutusu, kendi dosya yolu, kendi değiştirildi
/// damgası.
/// </summary>
public sealed class EditorTab : ObservableObject
{
    private readonly int untitledNumber;
    private string? _path;
    private bool _isDirty;
    private string? _recoveredName;

    public EditorTab(System.Windows.Controls.RichTextBox editor, System.Windows.Controls.ScrollViewer desk, ScaleTransform zoom, System.Windows.Controls.WrapPanel pages, int untitledNumber)
    {
        this.untitledNumber = untitledNumber;
        Editor = editor;
        Pages = pages;
        PageBreaks = Array.Empty<double>();
        Slices = Array.Empty<(double Top, double Height)>();
        Desk = desk;
        Zoom = zoom;
        RecoveryId = Guid.NewGuid();
        Notice = "";
    }

    public System.Windows.Controls.RichTextBox Editor { get; }

    public System.Windows.Controls.WrapPanel Pages { get; }

    public IReadOnlyList<double> PageBreaks { get; set; }

    public IReadOnlyList<(double Top, double Height)> Slices { get; set; }

    /// <summary>
    /// Breaks split the document, so two breaks mean three pages; with none, as right after
    /// construction, the count is 1.
    /// </summary>
    public int PageCount => PageBreaks.Count + 1;

    /// <summary>Her sekme kendi kaydırma alanını taşır.</summary>
    public System.Windows.Controls.ScrollViewer Desk { get; }

    public ScaleTransform Zoom { get; }

    /// <summary>
    /// Expected to be assigned after construction; until then it reads as null.
    /// </summary>
    public TabItem Item { get; set; } = null!;

    public string? Path
    {
        get => _path;
        set
        {
            // Dependent notifications are raised only when Set returns true.
            if (Set(ref _path, value))
            {
                OnPropertyChanged(nameof(Name));
                OnPropertyChanged(nameof(Title));
                OnPropertyChanged(nameof(ToolTip));
            }
        }
    }

    public bool IsDirty
    {
        get => _isDirty;
        set { if (Set(ref _isDirty, value)) OnPropertyChanged(nameof(Title)); }
    }

    /// <summary>
    /// A path wins; without one, a recovered name gets " (kurtarıldı)" appended, otherwise the tab
    /// shows "Adsız" with its number, e.g. "Adsız 3".
    /// </summary>
    public string Name => Path is null ? (RecoveredName is { } recovered ? recovered + " (kurtarıldı)" : $"Adsız {untitledNumber}") : System.IO.Path.GetFileName(Path);

    /// <summary>Kurtarma klasöründeki bu sekmenin kimliği.</summary>
    public Guid RecoveryId { get; }

    /// <summary>Önceki oturumdan geri gelen sekmenin özgün adı.</summary>
    public string? RecoveredName
    {
        get => _recoveredName;
        set
        {
            // Unlike Path, there is no equality check, so every assignment raises both
            // notifications.
            _recoveredName = value;
            OnPropertyChanged(nameof(Name));
            OnPropertyChanged(nameof(Title));
        }
    }

    public int ChangeStamp { get; set; }

    /// <summary>Henüz kaydedilmemiş, içeriği boş ve dokunulmamış boş bir sekme.</summary>
    public bool IsPristine => Path is null
        && !IsDirty
        && Editor.Document.Blocks.Count <= 1
        && new TextRange(Editor.Document.ContentStart, Editor.Document.ContentEnd).Text.Trim().Length == 0;

    public string? Notice { get; set; }

    /// <summary>
    /// Dirty tabs show " •" after the name.
    /// </summary>
    public string Title => Name + (IsDirty ? " •" : "");

    /// <summary>Asla boş kalmıyor: başlık her zaman bir şey sunuyor.</summary>
    public string ToolTip => Path ?? "Henüz kaydedilmedi";
}
