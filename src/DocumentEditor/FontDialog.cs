/*
 * Shows a font dialog that loads the current formatting of a rich-text selection into its
 * controls, previews choices live, and writes back only what changed. The constructor reads the
 * selection, stores a snapshot in _initial, and then attaches change handlers that refresh the
 * preview. ApplyTo takes a fresh snapshot and compares it field by field with _initial. A property
 * is written to the selection only when its controls differ from their starting state. Size is
 * edited in points and converted to pixels through DocumentDefaults.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace Zenmetix.App.Modules.DocumentEditor;

/// <summary>Yazı Tipi diyaloğu; önizleme dâhil.</summary>
public sealed class FontDialog : Window
{
    /// <summary>
    /// Size strings are formatted with this culture and parsed with it in SizePx. In this culture
    /// the comma is the decimal separator.
    /// </summary>
    private static readonly System.Globalization.CultureInfo Turkish = System.Globalization.CultureInfo.GetCultureInfo("tr-TR");

    /// <summary>
    /// Index order matters: Preview and ApplyTo treat indexes 2 and 3 as bold and odd indexes as
    /// italic.
    /// </summary>
    private static readonly string[] Styles = { "Normal", "İtalik", "Kalın", "Kalın İtalik" };
    /// <summary>
    /// Entry 0 carries no color. It is the fallback for any foreground not found in the table, and
    /// it is rendered as a black brush.
    /// </summary>
    private static readonly (string Name, Color? Value)[] ColorChoices =
    {
        ("Otomatik", null),
        ("Siyah", Colors.Black), ("Koyu gri", Color.FromRgb(0x40, 0x40, 0x40)),
        ("Kırmızı", Color.FromRgb(0xC0, 0x00, 0x00)), ("Turuncu", Color.FromRgb(0xE3, 0x6C, 0x09)),
        ("Yeşil", Color.FromRgb(0x00, 0xB0, 0x50)), ("Mavi", Color.FromRgb(0x00, 0x70, 0xC0)),
        ("Lacivert", Color.FromRgb(0x00, 0x20, 0x60)), ("Mor", Color.FromRgb(0x70, 0x30, 0xA0)),
    };

    private readonly ListBox _families;
    private readonly TextBox _family;
    private readonly ListBox _styles;
    private readonly ListBox _sizes;
    private readonly TextBox _size;
    private readonly ComboBox _color;
    private readonly CheckBox _underline, _strike, _super, _sub;
    private readonly TextBlock _preview;
    /// <summary>
    /// Holds family text, size text, style index, color index and the four check states, in the
    /// order Snapshot builds them. The subscript state ends up in Rest.Item1.
    /// </summary>
    private readonly (string, string, int, int, bool?, bool?, bool?, bool?) _initial;

    public FontDialog(TextSelection selection)
    {
        DialogParts.Setup(this, "Yazı tipi", 520);

        _families = new ListBox { Height = 150 };
        _families.ItemsSource = System.Windows.Media.Fonts.SystemFontFamilies.Select(f => f.Source)
            .OrderBy(n => n, StringComparer.CurrentCulture).ToList();
        _family = new TextBox { Padding = new Thickness(3) };

        _styles = new ListBox { Height = 150 };
        _styles.ItemsSource = Styles;
        _sizes = new ListBox { Height = 150 };
        // Formatted with the Turkish culture, so 10.5 is listed as 10,5.
        double[] sizes = { 8, 9, 10, 10.5, 11, 12, 14, 16, 18, 20, 22, 24, 28, 32, 36, 48, 72 };
        _sizes.ItemsSource = sizes.Select(s => s.ToString(Turkish)).ToList();
        _size = new TextBox { Padding = new Thickness(3) };

        _color = new ComboBox { Width = 150, HorizontalAlignment = HorizontalAlignment.Left };
        _color.ItemsSource = ColorChoices.Select(c => c.Name).ToList();

        _underline = new CheckBox { Content = "Altı çizili" };
        _strike = new CheckBox { Content = "Üstü çizili" };
        _super = new CheckBox { Content = "Üst simge" };
        _sub = new CheckBox { Content = "Alt simge" };

        _preview = new TextBlock
        {
            Text = "AaBbÇçĞğİıÖöŞşÜü 123", HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };

        // — üç sütun: yazı tipi / biçem / boyut —
        static StackPanel Column(string label, FrameworkElement top, FrameworkElement list, double width)
        {
            var panel = new StackPanel { Width = width, Margin = new Thickness(0, 0, 10, 0) };
            panel.Children.Add(DialogParts.Label(label));
            panel.Children.Add(top);
            panel.Children.Add(list);
            return panel;
        }

        // When a selection has mixed values, GetPropertyValue returns
        // DependencyProperty.UnsetValue. The cast then fails, so the family box starts empty, and
        // the same happens to the size box below.
        string family = (selection.GetPropertyValue(TextElement.FontFamilyProperty) as System.Windows.Media.FontFamily)?.Source ?? "";
        _family.Text = family;
        _families.SelectedItem = family;
        bool bold = selection.GetPropertyValue(TextElement.FontWeightProperty) is System.Windows.FontWeight w && w.ToOpenTypeWeight() >= 600;
        bool italic = selection.GetPropertyValue(TextElement.FontStyleProperty) is System.Windows.FontStyle s && s == System.Windows.FontStyles.Italic;
        // For example, bold and italic give 2 + 1 = 3; a weight of 600 or more already counts as
        // bold.
        _styles.SelectedIndex = (bold ? 2 : 0) + (italic ? 1 : 0);

        // Super and subscript text is stored at 0.65 of the base size (see ApplyTo), so the read
        // size is divided back before conversion to points. It is then rounded to the nearest half
        // point: 10.3 pt gives Round(20.6) / 2 = 10.5.
        _size.Text = selection.GetPropertyValue(TextElement.FontSizeProperty) is double px
            ? (Math.Round(Documents.DocumentDefaults.PxToPt(px / (selection.GetPropertyValue(Inline.BaselineAlignmentProperty)
                is BaselineAlignment.Superscript or BaselineAlignment.Subscript ? 0.65 : 1)) * 2) / 2).ToString(Turkish) : "";

        var decorations = selection.GetPropertyValue(Inline.TextDecorationsProperty) as TextDecorationCollection;
        _underline.IsChecked = decorations?.Any(d => d.Location == TextDecorationLocation.Underline) == true;
        _strike.IsChecked = decorations?.Any(d => d.Location == TextDecorationLocation.Strikethrough) == true;
        object? aligned = selection.GetPropertyValue(Inline.BaselineAlignmentProperty);
        _super.IsChecked = aligned is BaselineAlignment b && b == BaselineAlignment.Superscript;
        _sub.IsChecked = aligned is BaselineAlignment b2 && b2 == BaselineAlignment.Subscript;
        Color? current = (selection.GetPropertyValue(TextElement.ForegroundProperty) as System.Windows.Media.SolidColorBrush)?.Color;
        // FindIndex yields -1 for a color missing from the table, and Math.Max maps that to 0. A
        // null current, from a non-solid or mixed brush, matches entry 0 directly.
        _color.SelectedIndex = Math.Max(0, Array.FindIndex(ColorChoices, c => c.Value == current));
        // Taken before any handler is attached, so the assignments above neither run Preview nor
        // count as user changes.
        _initial = Snapshot();

        var column = new StackPanel { Orientation = Orientation.Horizontal };
        column.Children.Add(Column("Yazı tipi", _family, _families, 230));
        column.Children.Add(Column("Biçem", new Border { Height = 24 }, _styles, 120));
        column.Children.Add(Column("Boyut", _size, _sizes, 110));

        var effects = new WrapPanel { Margin = new Thickness(0, 12, 0, 0) };
        effects.Children.Add(_underline); effects.Children.Add(_strike);
        effects.Children.Add(_super); effects.Children.Add(_sub);
        foreach (UIElement e in effects.Children) ((FrameworkElement)e).Margin = new Thickness(0, 0, 18, 0);

        var body = new StackPanel { Margin = new Thickness(16) };
        body.Children.Add(column);
        body.Children.Add(DialogParts.Label("Yazı rengi"));
        body.Children.Add(_color);
        body.Children.Add(effects);
        body.Children.Add(DialogParts.Label("Önizleme"));
        body.Children.Add(new Border
        {
            Height = 70, BorderBrush = System.Windows.Media.Brushes.Silver, BorderThickness = new Thickness(1),
            Background = System.Windows.Media.Brushes.White, Child = _preview,
        });
        body.Children.Add(DialogParts.Buttons(this));
        Content = body;

        // Picking a list entry copies it into the text box, whose TextChanged handler then
        // refreshes the preview.
        _families.SelectionChanged += (_, _) => { if (_families.SelectedItem is string n) _family.Text = n; };
        _family.TextChanged += (_, _) =>
        {
            // The prefix match only scrolls the list and does not select, so the typed text is not
            // replaced.
            string? hit = _families.Items.Cast<string>().FirstOrDefault(n => n.StartsWith(_family.Text, StringComparison.CurrentCultureIgnoreCase));
            if (hit is not null) _families.ScrollIntoView(hit);
            Preview();
        };
        _sizes.SelectionChanged += (_, _) => { if (_sizes.SelectedItem is string n) _size.Text = n; };
        _size.TextChanged += (_, _) => Preview();
        _styles.SelectionChanged += (_, _) => Preview();
        _color.SelectionChanged += (_, _) => Preview();
        foreach (CheckBox c in new[] { _underline, _strike, _super, _sub })
        {
            c.Checked += (_, _) => Preview();
            c.Unchecked += (_, _) => Preview();
        }
        // Checking one clears the other, which raises Unchecked and refreshes the preview again.
        _super.Checked += (_, _) => _sub.IsChecked = false;
        _sub.Checked += (_, _) => _super.IsChecked = false;
        Preview();
    }

    /// <summary>
    /// Dots become commas so that 10.5 parses under the Turkish culture. Unparsable text, or a
    /// value outside 1 to 400 points, gives null.
    /// </summary>
    private double? SizePx => double.TryParse(_size.Text.Replace('.', ','),
        System.Globalization.NumberStyles.Float, Turkish, out double pt) && pt is >= 1 and <= 400
        ? Documents.DocumentDefaults.PtToPx(pt) : null;

    private void Preview()
    {
        if (_family.Text.Trim().Length > 0) _preview.FontFamily = new System.Windows.Media.FontFamily(_family.Text.Trim());
        // An invalid size previews at 15, and larger sizes are capped at 48 to fit the 70-high
        // border. Super and subscript are not shown in the preview.
        _preview.FontSize = Math.Min(SizePx ?? 15, 48);
        _preview.FontWeight = _styles.SelectedIndex >= 2 ? FontWeights.Bold : FontWeights.Normal;
        _preview.FontStyle = _styles.SelectedIndex % 2 == 1 ? System.Windows.FontStyles.Italic : System.Windows.FontStyles.Normal;
        _preview.Foreground = ColorChoices[Math.Max(0, _color.SelectedIndex)].Value is Color chosen
            ? new System.Windows.Media.SolidColorBrush(chosen) : System.Windows.Media.Brushes.Black;
        var decorations = new TextDecorationCollection();
        if (_underline.IsChecked == true) decorations.Add(TextDecorations.Underline);
        if (_strike.IsChecked == true) decorations.Add(TextDecorations.Strikethrough);
        _preview.TextDecorations = decorations;
    }

    private (string, string, int, int, bool?, bool?, bool?, bool?) Snapshot() =>
        (_family.Text.Trim(), _size.Text.Trim(), _styles.SelectedIndex, _color.SelectedIndex,
         _underline.IsChecked, _strike.IsChecked, _super.IsChecked, _sub.IsChecked);

    /// <summary>Yalnızca değiştirilen özellikler uygulanır.</summary>
    public void ApplyTo(TextSelection selection)
    {
        var now = Snapshot();
        // An empty family box leaves the selection's font as it was rather than clearing it.
        if (_family.Text.Trim().Length > 0 && now.Item1 != _initial.Item1)
            selection.ApplyPropertyValue(TextElement.FontFamilyProperty, new System.Windows.Media.FontFamily(_family.Text.Trim()));
        double? px = SizePx;
        bool vertical = _super.IsChecked == true || _sub.IsChecked == true;
        // Weight and style are always written together, so changing only italic also overwrites
        // the weight.
        if (now.Item3 != _initial.Item3)
        {
            selection.ApplyPropertyValue(TextElement.FontWeightProperty, _styles.SelectedIndex >= 2 ? FontWeights.Bold : FontWeights.Normal);
            selection.ApplyPropertyValue(TextElement.FontStyleProperty, _styles.SelectedIndex % 2 == 1 ? FontStyles.Italic : FontStyles.Normal);
        }
        if (now.Item4 != _initial.Item4)
            selection.ApplyPropertyValue(TextElement.ForegroundProperty,
                ColorChoices[Math.Max(0, _color.SelectedIndex)].Value is Color chosen
                    ? new System.Windows.Media.SolidColorBrush(chosen) : System.Windows.Media.Brushes.Black);
        // Rebuilt from both boxes whenever either changes, which replaces any other decorations on
        // the selection.
        if (now.Item5 != _initial.Item5 || now.Item6 != _initial.Item6)
        {
            var d = new TextDecorationCollection();
            if (_underline.IsChecked == true) d.Add(TextDecorations.Underline[0]);
            if (_strike.IsChecked == true) d.Add(TextDecorations.Strikethrough[0]);
            selection.ApplyPropertyValue(Inline.TextDecorationsProperty, d);
        }
        // Rest.Item1 is the eighth tuple element, the subscript state.
        bool baselineChanged = now.Item7 != _initial.Item7 || now.Rest.Item1 != _initial.Rest.Item1;
        if (baselineChanged)
            selection.ApplyPropertyValue(Inline.BaselineAlignmentProperty,
                _super.IsChecked == true ? BaselineAlignment.Superscript
                : _sub.IsChecked == true ? BaselineAlignment.Subscript : BaselineAlignment.Baseline);
        // The size is also rewritten when the baseline changes, because the stored size must
        // switch between full and 0.65 scale. For example, 12 pt text turned into superscript is
        // written as 0.65 of the pixel size of 12 pt. Unparsable or out-of-range size text leaves
        // the size untouched.
        if (px is double size && (now.Item2 != _initial.Item2 || baselineChanged))
            selection.ApplyPropertyValue(TextElement.FontSizeProperty, vertical ? size * 0.65 : size);
    }
}
