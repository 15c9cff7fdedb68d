/*
 * Builds a modal window that reads a WPF Paragraph's alignment, indents, spacing and break flags
 * into controls, then turns the edited text back into a ParagraphSettings record. Indents are
 * shown in centimetres and before/after spacing in points, both converted from and back to pixels
 * through DocumentDefaults. The constructor fills the controls and stacks labelled rows built by
 * Row and DialogParts, handing Validate to DialogParts.Buttons. Result is assigned only inside
 * Validate, and only after every field parses within range.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;

namespace Zenmetix.App.Modules.DocumentEditor;

/// <summary>
/// Left, Right, FirstLine, Before and After hold pixels as produced by Validate; a negative
/// FirstLine is a hanging indent, and LineSpacing is a plain multiplier.
/// </summary>
public sealed record ParagraphSettings(
    System.Windows.TextAlignment Alignment, double Left, double Right, double FirstLine,
    double Before, double After, double LineSpacing, bool KeepWithNext, bool KeepTogether, bool PageBreakBefore);

public sealed class ParagraphDialog : Window
{
    /// <summary>
    /// Used for both formatting and parsing, so decimals use a comma, e.g. 1.15 is shown as "1,15".
    /// </summary>
    private static readonly CultureInfo Turkish = CultureInfo.GetCultureInfo("tr-TR");
    private static readonly string[] Alignments = ["Sola", "Ortala", "Sağa", "İki yana yasla"];
    /// <summary>
    /// The last entry's Value of 0 marks the free-entry choice; the SelectionChanged handler
    /// enables _multiple only for that value.
    /// </summary>
    private static readonly (string Label, double Value)[] Spacings =
    [ ("Tek", 1), ("1,15", 1.15), ("1,5 satır", 1.5), ("Çift", 2), ("Birden çok", 0) ];

    public ParagraphSettings Result { get; private set; } = null!;

    private readonly ComboBox _alignment, _specialKind, _spacing;
    private readonly TextBox _left, _right, _special, _before, _after, _multiple;
    private readonly CheckBox _keepNext = new() { Content = "Sonrakiyle birlikte tut", Margin = new Thickness(0, 4, 0, 0) };
    private readonly CheckBox _keepLines = new() { Content = "Satırları birlikte tut", Margin = new Thickness(0, 4, 0, 0) };
    private readonly CheckBox _pageBreak = new() { Content = "Önce sayfa sonu (yeni sayfada başlasın)", Margin = new Thickness(0, 4, 0, 0) };

    public ParagraphDialog(System.Windows.Documents.Paragraph paragraph)
    {
        _alignment = new ComboBox { Width = 150, HorizontalAlignment = HorizontalAlignment.Left };
        _left = Number(); _right = Number(); _special = Number();
        _before = Number(); _after = Number(); _multiple = Number();
        _specialKind = new ComboBox { Width = 110 };
        _spacing = new ComboBox { Width = 110 };
        DialogParts.Setup(this, "Paragraf", 430);

        // Genel
        _alignment.ItemsSource = Alignments;
        // Index order must match the Alignments array and the reverse switch in Validate; Left and
        // any other alignment map to 0.
        _alignment.SelectedIndex = paragraph.TextAlignment switch
        {
            System.Windows.TextAlignment.Center => 1, System.Windows.TextAlignment.Right => 2,
            System.Windows.TextAlignment.Justify => 3, _ => 0
        };
        _left.Text = Cm(paragraph.Margin.Left);
        _right.Text = Cm(paragraph.Margin.Right);
        _specialKind.ItemsSource = new[] { "(yok)", "İlk satır", "Asılı" };
        // A NaN indent is treated as no indent.
        double indent = double.IsNaN(paragraph.TextIndent) ? 0 : paragraph.TextIndent;
        // Indents within half a pixel of zero count as none; e.g. -47.2 selects the hanging entry
        // and the box shows Cm(47.2).
        _specialKind.SelectedIndex = indent > 0.5 ? 1 : indent < -0.5 ? 2 : 0;
        _special.Text = Math.Abs(indent) > 0.5 ? Cm(Math.Abs(indent)) : "";
        _before.Text = Pt(paragraph.Margin.Top);
        _after.Text = Pt(paragraph.Margin.Bottom);

        // Aralık
        double spacing = Documents.DocumentDefaults.GetLineSpacing(paragraph);
        // The 0.02 tolerance lets a stored 1.16 still select the 1.15 preset; an unmatched value
        // selects the last entry and leaves _multiple enabled with the exact number.
        int index = Array.FindIndex(Spacings, s => Math.Abs(s.Value - spacing) < 0.02);
        _spacing.ItemsSource = Spacings.Select(s => s.Label).ToList();
        _spacing.SelectedIndex = index >= 0 ? index : Spacings.Length - 1;
        _multiple.Text = spacing.ToString("0.##", Turkish);
        _multiple.IsEnabled = index < 0;
        _spacing.SelectionChanged += (_, _) =>
        {
            // Math.Max guards against SelectedIndex -1 when nothing is selected.
            double value = Spacings[Math.Max(0, _spacing.SelectedIndex)].Value;
            _multiple.IsEnabled = value == 0;
            // Copying a preset into _multiple lets Validate read the spacing from that box alone.
            if (value > 0) _multiple.Text = value.ToString("0.##", Turkish);
        };
        _specialKind.SelectionChanged += (_, _) =>
        {
            _special.IsEnabled = _specialKind.SelectedIndex > 0;
            // Switching to an indent kind with an empty box fills in a 1,25 cm default.
            if (_specialKind.SelectedIndex > 0 && _special.Text.Length == 0) _special.Text = "1,25";
        };
        // Sets the initial state, since the handler only runs on later changes.
        _special.IsEnabled = _specialKind.SelectedIndex > 0;

        _keepNext.IsChecked = paragraph.KeepWithNext;
        _keepLines.IsChecked = paragraph.KeepTogether;
        _pageBreak.IsChecked = paragraph.BreakPageBefore;

        var specialRow = new StackPanel { Orientation = Orientation.Horizontal };
        specialRow.Children.Add(_specialKind);
        specialRow.Children.Add(new Border { Width = 8 });
        specialRow.Children.Add(_special);
        var spacingRow = new StackPanel { Orientation = Orientation.Horizontal };
        spacingRow.Children.Add(_spacing);
        spacingRow.Children.Add(new Border { Width = 8 });
        spacingRow.Children.Add(_multiple);

        var stack = new StackPanel { Margin = new Thickness(16) };
        stack.Children.Add(DialogParts.Label("Genel"));
        stack.Children.Add(Row("Hizalama", _alignment));
        stack.Children.Add(DialogParts.Label("Girinti"));
        stack.Children.Add(Row("Sol", _left, "cm"));
        stack.Children.Add(Row("Sağ", _right, "cm"));
        stack.Children.Add(Row("Özel", specialRow, "cm"));
        stack.Children.Add(DialogParts.Label("Aralık"));
        stack.Children.Add(Row("Önce", _before, "nk"));
        stack.Children.Add(Row("Sonra", _after, "nk"));
        stack.Children.Add(Row("Satır aralığı", spacingRow));
        stack.Children.Add(DialogParts.Label("Satır ve sayfa sonları"));
        stack.Children.Add(_keepNext);
        stack.Children.Add(_keepLines);
        stack.Children.Add(_pageBreak);
        stack.Children.Add(DialogParts.Buttons(this, Validate));
        Content = stack;
    }

    private static TextBox Number()
    {
        return new TextBox { Width = 70, Padding = new Thickness(3), HorizontalContentAlignment = HorizontalAlignment.Right };
    }

    /// <summary>
    /// NaN margins show as "0"; centimetres are rounded to two decimals and points to one.
    /// </summary>
    private static string Cm(double px) => double.IsNaN(px) ? "0" : Math.Round(Documents.DocumentDefaults.PxToCm(px), 2).ToString("0.##", Turkish);
    private static string Pt(double px) => double.IsNaN(px) ? "0" : Math.Round(Documents.DocumentDefaults.PxToPt(px), 1).ToString("0.#", Turkish);

    /// <summary>
    /// The fixed 120-wide label aligns all inputs in a column; an empty unit still adds a blank
    /// TextBlock.
    /// </summary>
    private static FrameworkElement Row(string label, FrameworkElement input, string unit = "")
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 3, 0, 3) };
        row.Children.Add(new TextBlock { Text = label, Width = 120, VerticalAlignment = VerticalAlignment.Center });
        row.Children.Add(input);
        row.Children.Add(new TextBlock { Text = unit, Margin = new Thickness(6, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center, Foreground = System.Windows.Media.Brushes.Gray });
        return row;
    }

    /// <summary>
    /// Blank text counts as 0, not as an error; any other text that fails to parse or falls outside
    /// -50 to 1000 returns null.
    /// </summary>
    private static double? Parse(TextBox box)
    {
        if (box.Text.Trim().Length is 0) return 0;
        // Replacing '.' with ',' accepts either separator, e.g. "2.5" becomes "2,5" and parses as
        // 2.5.
        return double.TryParse(box.Text.Replace('.', ','), System.Globalization.NumberStyles.Float, Turkish, out double value)
               && value is >= -50 and <= 1000 ? value : null;
    }

    /// <summary>
    /// Every box is parsed even when disabled, so bad text in a disabled box still blocks closing;
    /// the spacing multiple must lie above 0 and at most 10.
    /// </summary>
    private bool Validate()
    {
        double? left = Parse(_left), right = Parse(_right), special = Parse(_special);
        double? before = Parse(_before), after = Parse(_after), multiple = Parse(_multiple);
        if (left is null || right is null || special is null || before is null || after is null ||
            multiple is null || multiple is <= 0 or > 10)
        {
            MessageBox.Show(this, "Değerlerden biri sayı değil ya da çok büyük.", "Paragraf", MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }
        // The sign comes from the kind, not the text: kind 2 with 1,25 gives -CmToPx(1.25), and
        // kind 0 gives 0 whatever the box holds.
        double firstLine = _specialKind.SelectedIndex switch { 1 => Documents.DocumentDefaults.CmToPx(special.Value), 2 => -Documents.DocumentDefaults.CmToPx(special.Value), _ => 0 };
        Result = new ParagraphSettings(
            _alignment.SelectedIndex switch { 1 => System.Windows.TextAlignment.Center, 2 => System.Windows.TextAlignment.Right, 3 => System.Windows.TextAlignment.Justify, _ => System.Windows.TextAlignment.Left },
            Documents.DocumentDefaults.CmToPx(left.Value), Documents.DocumentDefaults.CmToPx(right.Value), firstLine,
            Documents.DocumentDefaults.PtToPx(Math.Max(0, before.Value)), Documents.DocumentDefaults.PtToPx(Math.Max(0, after.Value)),
            multiple.Value, _keepNext.IsChecked == true, _keepLines.IsChecked == true, _pageBreak.IsChecked == true);
        return true;
    }
}
