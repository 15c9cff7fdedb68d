using System.Windows;
using System.Windows.Controls;
using ClosedXML.Excel;
using Zenmetix.App.Modules.DocumentEditor;

namespace Zenmetix.App.Modules.Spreadsheet;

/// <summary>Hücreleri biçimlendir: sayı biçimi kategoriden seçilir ya da kodu yazılır. Code null = Genel.</summary>
public sealed class CellFormatDialog : Window
{
    private static readonly (string Name, string? Code)[] Categories =
    [
        ("Genel", null), ("Sayı", "#,##0.00"), ("Para birimi", "#,##0.00 \"₺\""), ("Tarih", "dd.MM.yyyy"),
        ("Uzun tarih", "d MMMM yyyy"), ("Saat", "HH:mm"), ("Tarih ve saat", "dd.MM.yyyy HH:mm"), ("Yüzde", "0.00%"),
        ("Kesir", "# ?/?"), ("Bilimsel", "0.00E+00"), ("Metin", "@")
    ];
    private readonly TextBox _code = new();

    public string? Code => _code.Text.Trim() is { Length: > 0 } code && code != "General" ? code : null;

    public CellFormatDialog(IXLCell cell)
    {
        DialogParts.Setup(this, "Hücreleri biçimlendir", 380);
        var list = new ListBox { Height = 220, ItemsSource = Categories.Select(c => c.Name).ToList() };
        var current = cell.Style.NumberFormat.Format;
        _code.Text = string.IsNullOrEmpty(current) || current == "General" ? "" : current;
        list.SelectedIndex = Math.Max(0, Array.FindIndex(Categories, c => (c.Code ?? "") == _code.Text));
        list.SelectionChanged += (_, _) => { if (list.SelectedIndex >= 0) _code.Text = Categories[list.SelectedIndex].Code ?? ""; };
        Content = new StackPanel
        {
            Margin = new Thickness(14),
            Children =
            {
                new TextBlock { Text = "Kategori:" }, list,
                DialogParts.Row("Biçim kodu:", _code),
                DialogParts.Buttons(this)
            }
        };
    }
}

/// <summary>Özel yapıştır: neyin yapıştırılacağı seçilir.</summary>
public sealed class PasteSpecialDialog : Window
{
    private readonly RadioButton[] _choices =
    [
        new() { Content = "Tümü", IsChecked = true }, new() { Content = "Değerler" },
        new() { Content = "Biçimler" }, new() { Content = "Formüller" }
    ];

    public PasteMode Mode => (PasteMode)Math.Max(0, Array.FindIndex(_choices, c => c.IsChecked == true));

    public PasteSpecialDialog()
    {
        DialogParts.Setup(this, "Özel yapıştır", 300);
        var body = new StackPanel { Margin = new Thickness(14) };
        body.Children.Add(new TextBlock { Text = "Yapıştır:", Margin = new Thickness(0, 0, 0, 6) });
        foreach (var choice in _choices)
        {
            choice.Margin = new Thickness(0, 2, 0, 2);
            body.Children.Add(choice);
        }
        body.Children.Add(DialogParts.Buttons(this));
        Content = body;
    }
}
