using ClosedXML.Excel;
using Microsoft.Win32;
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace Zenmetix.App.Modules.Spreadsheet;

/// <summary>
/// Excel benzeri çok sayfalı hesap tablosu görünümü: sekme = sayfa; her sayfada
/// düzenlenebilir ızgara, ad-kutusu, biçim çubuğu ve formül çubuğu; alt taraf seçim
/// istatistikleri. Sayfa verisi ClosedXML ile tutulur.
/// </summary>
public partial class SpreadsheetView : UserControl
{
    // --- Renk referansları ---
    private static readonly Color[] ReferenceColors =
    [
        Color.FromRgb(0x3B, 0x6F, 0xD8), Color.FromRgb(0xD8, 0x3B, 0x3B),
        Color.FromRgb(0x8E, 0x44, 0xAD), Color.FromRgb(0x2E, 0x9E, 0x44),
        Color.FromRgb(0xD9, 0x7B, 0x0B), Color.FromRgb(0x1A, 0x9A, 0xA3),
        Color.FromRgb(0xC2, 0x18, 0x5B)
    ];

    private static readonly double[] FontSizes = [8, 9, 10, 11, 12, 14, 16, 18, 20, 24, 28, 36, 48, 72];

    // Yazı tipi kutusu için öneri listesi.
    private static readonly string[] Fonts =
    [
        "Calibri", "Arial", "Segoe UI", "Times New Roman", "Cambria",
        "Verdana", "Tahoma", "Courier New", "Georgia", "Trebuchet MS"
    ];

    // Excel benzeri renk paleti
    private static readonly string[] Palette =
    [
        // Siyah, Beyaz, Gri tonları
        "#000000", "#404040", "#7F7F7F", "#BFBFBF", "#FFFFFF",
        // Standart renkler
        "#C00000", "#FF0000", "#FFC000", "#FFFF00", "#92D050",
        "#00B050", "#00B0F0", "#0070C0", "#002060", "#7030A0",
        // Turuncu ve açık tonlar
        "#E36C09", "#F2F2F2", "#FDE9D9", "#FFF2CC", "#E2EFDA",
        // Açık ve soluk geçişler
        "#DDEBF7", "#EDE7F6", "#FCE4D6", "#D9D9D9",
    ];

    // Excel'in "Sayı" panosundaki hazır biçimler (Excel's built-in number formats).
    // "Özel biçim…" sonda.
    private static readonly (string Name, string? Format)[] NumberFormats =
    [
        ("Genel", null),
        ("Sayı (1.234,56)", "#,##0.00"),
        ("Tam sayı (1.235)", "#,##0"),
        ("Para (₺)", "#,##0.00 \"₺\""),
        ("Muhasebe (₺)", "_-* #,##0.00 \"₺\"_-;-* #,##0.00 \"₺\"_-;_-* \"-\"?? \"₺\"_-;_-@_-"),
        ("Yüzde (%12)", "0%"),
        ("Yüzde (%12,34)", "0.00%"),
        ("Tarih (28.09.2026)", "dd.MM.yyyy"),
        ("Uzun tarih (28 Eylül 2026)", "d MMMM yyyy"),
        ("Saat (14:30)", "HH:mm"),
        ("Tarih ve saat", "dd.MM.yyyy HH:mm"),
        ("Bilimsel (1,23E+04)", "0.00E+00"),
        ("Metin", "@"),
        ("Özel biçim…", "?")
    ];

    // Hücre kenarlığı çizgi stilleri (Kenarlıklar menüsü alt listesi)
    private static readonly (string Name, XLBorderStyleValues Style)[] BorderLines =
    [
        ("İnce", XLBorderStyleValues.Thin), ("Orta", XLBorderStyleValues.Medium),
        ("Kalın", XLBorderStyleValues.Thick), ("Kesikli", XLBorderStyleValues.Dashed),
        ("Noktalı", XLBorderStyleValues.Dotted), ("Çift", XLBorderStyleValues.Double)
    ];

    // A4 boyutu (96dpi'de piksel)
    private static readonly Size A4 = new(793.7, 1122.5);
    /// <summary>
    /// Number and date text is formatted with the tr-TR culture, so a comma is the decimal
    /// separator and a dot groups thousands, as in 1.234,56.
    /// </summary>
    private static readonly CultureInfo Turkish = CultureInfo.GetCultureInfo("tr-TR");
    // Izgara çizgisi: ince açık gri
    private static readonly Brush GridLine = Frozen(Color.FromRgb(0xE1, 0xE1, 0xE1));
    /// <summary>
    /// Alpha 85 of 255 keeps the selection tint translucent, so cell text and gridlines under a
    /// selected range stay readable.
    /// </summary>
    private static readonly Brush SelectionFill = Frozen(Color.FromArgb(85, 0x9C, 0xC8, 0xF0));
    private static readonly Brush ActiveBorder = Frozen(Color.FromRgb(0x10, 0x7C, 0x41));

    /// <summary>
    /// HasWorkbook can be bound from XAML, for example to enable toolbar commands only while a
    /// workbook is open.
    /// </summary>
    public static readonly DependencyProperty HasWorkbookProperty =
        DependencyProperty.Register(nameof(HasWorkbook), typeof(bool), typeof(SpreadsheetView));

    /// <summary>Yakınlaştırmayı bir adım (0,1) azaltır.</summary>
    private void ZoomOut_Click(object sender, RoutedEventArgs e)
    {
        // The step is a fixed 0.1, so from 100% one click gives 90%; SetZoom receives the raw
        // value, including any floating-point drift.
        if (ActiveTab is { } tab) SetZoom(tab, tab.Zoom - 0.1);
    }

    /// <summary>"%100" yazısına tıklamakla orijinal boyuta dön.</summary>
    private void ZoomReset_Click(object sender, RoutedEventArgs e)
    {
        // A zoom of 1 means 100%, the factor the zoom label shows.
        if (ActiveTab is { } tab) SetZoom(tab, 1);
    }

    /// <summary>
    /// Ortak menü açıcı: düğmeye bağlı <see cref="ContextMenu"/>'yü düğmenin altında açar.
    /// </summary>
    private void OpenMenu_Click(object sender, RoutedEventArgs e)
    {
        // Buttons with no ContextMenu, and senders that are not framework elements, are ignored
        // silently rather than throwing.
        if (sender is not FrameworkElement fe) return;
        var menu = fe.ContextMenu;
        if (menu is null) return;
        // The menu is placed against its own button each time, so one handler can serve every
        // toolbar button that carries a ContextMenu.
        menu.PlacementTarget = fe;
        menu.Placement = PlacementMode.Bottom;
        menu.IsOpen = true;
    }

    /// <summary>Dosya sürüklenirken kopyalama imlecini gösterir.</summary>
    private void Area_DragOver(object sender, DragEventArgs e)
    {
        // Only file drops show the copy cursor, and every other payload gets None so the user sees
        // it will be refused.
        e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop)
            ? DragDropEffects.Copy
            : DragDropEffects.None;
        // Marking the event handled stops the grid or an inner editor from replacing the Copy or
        // None effect chosen here.
        e.Handled = true;
    }

    /// <summary>Resim dosyalarının uzantıları (<see cref="PictureLayer.InsertFile"/>'ın tanıdıkları).</summary>
    private static readonly string[] PictureExtensions = [".png", ".jpg", ".jpeg", ".gif", ".bmp", ".tif", ".tiff"];

    /// <summary>Bırakılan resim dosyasını etkin sayfaya ekler, diğer her dosya için <c>FileDropped</c> olayını tetikler.</summary>
    private void Area_Drop(object sender, DragEventArgs e)
    {
        // GetData returns null when the drop holds no file list, and the pattern match skips that
        // case, so a text or other drag does nothing.
        if (e.Data.GetData(DataFormats.FileDrop) is string[] files)
        {
            // Files are taken in the order the drop supplies them: a picture goes onto the active
            // sheet, every other file raises FileDropped, and a multi-file drop opens each in turn.
            foreach (var file in files)
                if (PictureExtensions.Contains(System.IO.Path.GetExtension(file).ToLowerInvariant()))
                    PictureLayerOf(ActiveTab)?.InsertFile(file);
                else
                    FileDropped?.Invoke(this, file);
        }
        e.Handled = true;
    }

    /// <summary>Resim: seçilen resim dosyasını etkin sayfaya, geçerli hücreye ekler.</summary>
    private void InsertPicture_Click(object sender, RoutedEventArgs e)
    {
        if (PictureLayerOf(ActiveTab) is not { } layer) return;
        var dialog = new OpenFileDialog { Title = "Resim Ekle", Filter = "Resimler|" + string.Join(";", PictureExtensions.Select(x => "*" + x)) };
        if (dialog.ShowDialog(Window.GetWindow(this)) == true) layer.InsertFile(dialog.FileName);
    }

    public void SyncColumnWidths(WorkbookTab tab)
    {
    }

    internal static MenuItem MenuEntry(string header, Action action, string? gesture = null)
    {
        // InputGestureText only shows the shortcut text in the menu; no key binding is created, so
        // the gesture must be registered elsewhere to work.
        var item = new MenuItem { Header = header, InputGestureText = gesture ?? "" };
        item.Click += (_, _) => action();
        return item;
    }

    /// <summary>
    /// Items go in as given, so callers may mix MenuItem, Separator or plain strings in display
    /// order.
    /// </summary>
    internal static MenuItem SubMenu(string header, params object[] items)
    {
        var menu = new MenuItem { Header = header };
        foreach (var item in items)
            menu.Items.Add(item);
        return menu;
    }

    internal static MenuItem ActionEntry(string header, Action action, string? gesture = null)
    {
        var item = new MenuItem { Header = header, InputGestureText = gesture ?? "" };
        item.Click += (_, _) => action();
        return item;
    }

    private sealed partial record ClipArea(
        WorkbookTab Tab, IXLWorksheet Sheet, int Top, int Left, int Bottom, int Right, bool IsCut, string Text);
}
