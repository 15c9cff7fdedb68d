/*
 * A WPF popup, built entirely in code, that lets the user sort one column, pick values with
 * checkboxes, or filter the column by a single condition. The sort links raise SortRequested and
 * leave the popup open. The OK button and the condition link close the popup and raise Applied
 * with the chosen value set, or with null when every value is chosen. The clear link raises null
 * directly. The checkbox handlers share _items and the _updating flag, which keeps SetAll and
 * UpdateAll from re-entering each other. The static Matches and Number methods compare values as
 * numbers or dates when both sides parse, and otherwise as tr-TR case-insensitive text.
 */
using System.Windows.Input;
using ClosedXML.Excel;

namespace Zenmetix.App.Modules.Spreadsheet;

/// Excel'in sütun filtresini andıran popup. Üstte küçükten büyüğe / büyükten küçüğe
/// sıralama, altta değerlerin onay kutuları, listenin başında "(Tümünü seç)".
/// Bu popup yalnız seçili değer kümesini döndürür (null = tümü, filtre yok).
public sealed class FilterPopup : System.Windows.Controls.Primitives.Popup
{
    /// <summary>
    /// Matches treats a value equal to this string as an empty cell: "eşittir" matches it only for
    /// an empty operand, "eşit değildir" and "içermez" only for a non-empty operand, and every
    /// other operator rejects it.
    /// </summary>
    public const string Blank = "(Boş)";

    /// <summary>
    /// Matches switches on these exact strings, and an unknown string falls to its default arm,
    /// which accepts every value. SelectedIndex 2 makes "içerir" the default choice, so the order
    /// of this list matters too.
    /// </summary>
    public static readonly string[] Operators =
        ["eşittir", "eşit değildir", "içerir", "içermez", "ile başlar", "ile biter",
         "büyüktür", "büyük veya eşittir", "küçüktür", "küçük veya eşittir", "arasında"];

    /// <summary>
    /// The same culture drives both the exact date parsing in Number and the CompareInfo used by
    /// Matches.
    /// </summary>
    private static readonly System.Globalization.CultureInfo Turkish =
        System.Globalization.CultureInfo.GetCultureInfo("tr-TR");

    /// <summary>
    /// Only these exact patterns are read as dates. Any other date text falls through to Number's
    /// digit extraction.
    /// </summary>
    private static readonly string[] DateFormats = ["dd.MM.yyyy", "d.M.yyyy", "dd.MM.yyyy HH:mm"];

    /// <summary>
    /// Items keep the order of the constructor's values. A box's Visibility reflects the search
    /// box, but the OK and condition handlers read every item, including hidden ones.
    /// </summary>
    private readonly List<(string Value, System.Windows.Controls.CheckBox Box)> _items;
    private readonly System.Windows.Controls.CheckBox _all;
    private readonly System.Windows.Controls.StackPanel _list;
    /// <summary>
    /// This flag is true while SetAll writes item boxes, so their handlers' UpdateAll calls return
    /// early. It is also true while UpdateAll writes _all, so _all's Checked/Unchecked handlers
    /// cannot call SetAll and overwrite the items.
    /// </summary>
    private bool _updating;

    /// <summary>
    /// A null argument means no filter. Otherwise the argument is the set of accepted values, and
    /// an empty set hides every row.
    /// </summary>
    public event System.EventHandler<HashSet<string>?>? Applied;
    public event System.EventHandler<XLSortOrder>? SortRequested;

    /// <summary>
    /// A null allowed set means the column has no filter, so every box starts checked and the clear
    /// link is disabled.
    /// </summary>
    public FilterPopup(IEnumerable<string> values, HashSet<string>? allowed)
    {
        // Clicking outside closes the popup without raising Applied, just like the cancel button.
        StaysOpen = false;
        AllowsTransparency = true;
        PopupAnimation = System.Windows.Controls.Primitives.PopupAnimation.Fade;

        // The leading private-use characters are icon glyphs, drawn through the fallback font list
        // set in LinkButton.
        var sortAsc = LinkButton("\uE74A  Küçükten büyüğe sırala", () => SortRequested?.Invoke(this, ClosedXML.Excel.XLSortOrder.Ascending));
        var sortDesc = LinkButton("\uE74B  Büyükten küçüğe sırala", () => SortRequested?.Invoke(this, ClosedXML.Excel.XLSortOrder.Descending));

        var search = new System.Windows.Controls.TextBox
        {
            Padding = new System.Windows.Thickness(4, 3, 4, 3),
            Margin = new System.Windows.Thickness(0, 8, 0, 6),
            ToolTip = "Değerlerde ara",
        };
        var hint = new System.Windows.Controls.TextBlock
        {
            Text = "Ara", Foreground = System.Windows.Media.Brushes.Gray,
            Margin = new System.Windows.Thickness(8, 11, 0, 0), IsHitTestVisible = false,
        };

        _all = new System.Windows.Controls.CheckBox
        {
            Content = "(Tümünü seç)", FontWeight = System.Windows.FontWeights.SemiBold,
            Margin = new System.Windows.Thickness(0, 0, 0, 2),
        };
        _list = new System.Windows.Controls.StackPanel();
        _items = [];
        foreach (var value in values)
        {
            // A box starts checked when there is no filter or when its value is in the current
            // filter set.
            var box = new System.Windows.Controls.CheckBox
            {
                Content = value,
                IsChecked = allowed is null || allowed.Contains(value),
                Margin = new System.Windows.Thickness(0, 1, 0, 1),
            };
            box.Checked += (_, _) => UpdateAll();
            box.Unchecked += (_, _) => UpdateAll();
            _items.Add((value, box));
            _list.Children.Add(box);
        }
        _all.Checked += (_, _) => SetAll(true);
        _all.Unchecked += (_, _) => SetAll(false);
        // This runs after _all's handlers are attached. _updating is set during the call, so
        // setting _all here never triggers SetAll.
        UpdateAll();

        // The hint shows only while the raw text is empty. Matching uses the trimmed text with a
        // current-culture, case-insensitive substring test. Hidden boxes keep their checked state.
        search.TextChanged += (_, _) =>
        {
            hint.Visibility = search.Text.Length == 0 ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
            var term = search.Text.Trim();
            foreach (var item in _items)
                item.Box.Visibility = term.Length == 0 || item.Value.Contains(term, System.StringComparison.CurrentCultureIgnoreCase)
                    ? System.Windows.Visibility.Visible
                    : System.Windows.Visibility.Collapsed;
        };

        var ok = new System.Windows.Controls.Button { Content = "Tamam", Width = 80, IsDefault = true };
        ok.Click += (_, _) =>
        {
            // Example: with 5 values and all checked, Applied gets null; with 3 checked it gets
            // those 3. Hidden checked boxes are counted too.
            var selected = _items.Where(i => i.Box.IsChecked == true).Select(i => i.Value).ToHashSet();
            IsOpen = false;
            Applied?.Invoke(this, selected.Count == _items.Count ? null : selected);
        };
        var cancel = new System.Windows.Controls.Button { Content = "İptal", Width = 80, Margin = new System.Windows.Thickness(6, 0, 0, 0) };
        cancel.Click += (_, _) => IsOpen = false;

        var clear = LinkButton("\uE894  Bu sütunun filtresini temizle", () =>
        {
            IsOpen = false;
            Applied?.Invoke(this, null);
        });
        clear.IsEnabled = allowed is not null;

        // Excel'deki "Koşula göre süz" — tek bir koşulla filtre. Sonuç, üstteki
        // onay kutularından bağımsız olarak tüm değerler üzerinden hesaplanır.
        var op = new System.Windows.Controls.ComboBox { ItemsSource = Operators, SelectedIndex = 2, Width = 128, Margin = new System.Windows.Thickness(0, 0, 4, 0) };
        var operand = new System.Windows.Controls.TextBox
        {
            Width = 102, Padding = new System.Windows.Thickness(3, 2, 3, 2),
            ToolTip = "Değer (metin, sayı ya da tarih: 01.01.2026)",
        };
        var operand2 = new System.Windows.Controls.TextBox
        {
            Width = 102, Padding = new System.Windows.Thickness(3, 2, 3, 2), Margin = new System.Windows.Thickness(132, 4, 0, 0),
            Visibility = System.Windows.Visibility.Collapsed, ToolTip = "Üst sınır",
        };
        op.SelectionChanged += (_, _) =>
            operand2.Visibility = (string)op.SelectedItem == "arasında" ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        // Checkbox states are ignored here; every item, hidden or not, is tested by Matches.
        // Example: values "5", "12", with "büyüktür" and "10", give {"12"}.
        var apply = LinkButton("  Koşulu uygula", () =>
        {
            var selected = _items.Where(i => Matches(i.Value, (string)op.SelectedItem!, operand.Text.Trim(), operand2.Text.Trim()))
                .Select(i => i.Value).ToHashSet();
            IsOpen = false;
            Applied?.Invoke(this, selected.Count == _items.Count ? null : selected);
        });
        var conditionRow = new System.Windows.Controls.StackPanel { Margin = new System.Windows.Thickness(0, 6, 0, 0) };
        conditionRow.Children.Add(new System.Windows.Controls.TextBlock { Text = "Koşula göre süz", Foreground = System.Windows.Media.Brushes.DimGray, FontSize = 11, Margin = new System.Windows.Thickness(2, 0, 0, 3) });
        conditionRow.Children.Add(new System.Windows.Controls.StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Children = { op, operand } });
        conditionRow.Children.Add(operand2);
        conditionRow.Children.Add(apply);

        var panel = new System.Windows.Controls.StackPanel();
        panel.Children.Add(sortAsc);
        panel.Children.Add(sortDesc);
        panel.Children.Add(new System.Windows.Controls.Separator { Margin = new System.Windows.Thickness(0, 6, 0, 0) });
        panel.Children.Add(clear);
        panel.Children.Add(conditionRow);
        panel.Children.Add(new System.Windows.Controls.Separator { Margin = new System.Windows.Thickness(0, 6, 0, 0) });
        panel.Children.Add(new System.Windows.Controls.Grid { Children = { search, hint } });
        panel.Children.Add(new System.Windows.Controls.Border
        {
            BorderBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(221, 221, 221)), BorderThickness = new System.Windows.Thickness(1),
            Padding = new System.Windows.Thickness(6, 4, 6, 4),
            Child = new System.Windows.Controls.ScrollViewer
            {
                MaxHeight = 260, VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto,
                Content = new System.Windows.Controls.StackPanel { Children = { _all, _list } },
            },
        });
        panel.Children.Add(new System.Windows.Controls.StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
            Margin = new System.Windows.Thickness(0, 10, 0, 0),
            Children = { ok, cancel },
        });

        Child = new System.Windows.Controls.Border
        {
            Background = System.Windows.Media.Brushes.White, BorderBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(176, 176, 176)),
            BorderThickness = new System.Windows.Thickness(1), CornerRadius = new System.Windows.CornerRadius(4), Padding = new System.Windows.Thickness(10),
            Width = 260,
            Effect = new System.Windows.Media.Effects.DropShadowEffect { BlurRadius = 12, ShadowDepth = 2, Opacity = 0.25 },
            Child = panel,
        };
        // Typing can start as soon as the popup opens.
        Opened += (_, _) => search.Focus();
    }

    /// <summary>
    /// A flat, left-aligned button. The font list lets the icon glyphs come from the icon fonts
    /// while the text uses Segoe UI.
    /// </summary>
    private static System.Windows.Controls.Button LinkButton(string text, System.Action click)
    {
        var b = new System.Windows.Controls.Button
        {
            Content = text, HorizontalContentAlignment = System.Windows.HorizontalAlignment.Left,
            Background = System.Windows.Media.Brushes.Transparent, BorderThickness = new System.Windows.Thickness(0),
            Padding = new System.Windows.Thickness(2, 4, 2, 4), Cursor = System.Windows.Input.Cursors.Hand,
            FontFamily = new System.Windows.Media.FontFamily("Segoe UI, Segoe Fluent Icons, Segoe MDL2 Assets"),
        };
        b.Click += (_, _) => click();
        return b;
    }

    /// Yalnız görünen (aramaya uyan) değerlerin onay kutularını değiştirir.
    private void SetAll(bool value)
    {
        if (_updating) return;
        _updating = true;
        // Example: if a search leaves 2 of 10 boxes visible, unchecking "(Tümünü seç)" clears only
        // those 2. The following UpdateAll then shows _all as indeterminate.
        foreach (var item in _items.Where(i => i.Box.Visibility == System.Windows.Visibility.Visible))
            item.Box.IsChecked = value;
        _updating = false;
        UpdateAll();
    }

    /// <summary>
    /// Recomputes the tri-state "(Tümünü seç)" box from all items, hidden ones included.
    /// </summary>
    private void UpdateAll()
    {
        if (_updating) return;
        _updating = true;
        var checkedCount = _items.Count(i => i.Box.IsChecked == true);
        // The all-checked arm comes before the 0 arm, so an empty item list yields true rather
        // than false.
        _all.IsChecked = checkedCount switch
        {
            _ when checkedCount == _items.Count => true,
            0 => false,
            _ => null,
        };
        _updating = false;
    }

    /// Sayı / tarih / metin karşılaştırmalı koşul filtresi (tr-TR kültürü, Türkçe
    /// harf duyarlı: "i"≠"ı"). Değerlerden biri sayıya çevrilemezse metin olarak
    /// karşılaştırılır.
    public static bool Matches(string value, string op, string operand, string operand2 = "")
    {
        var compare = Turkish.CompareInfo;

        // Example: "9" against "10" compares numerically as 9 < 10, which text order would
        // reverse. If either side fails to parse, both are compared as text.
        int Order(string a, string b)
        {
            var n = Number(a);
            var m = Number(b);
            return n.HasValue && m.HasValue
                ? n.Value.CompareTo(m.Value)
                : compare.Compare(a, b, System.Globalization.CompareOptions.IgnoreCase);
        }

        // Blank is handled before the main switch so that the text "(Boş)" is never compared
        // against the operand.
        if (value == Blank)
            return op switch { "eşittir" => operand.Length == 0, "eşit değildir" or "içermez" => operand.Length > 0, _ => false };
        return op switch
        {
            "eşittir" => Order(value, operand) == 0,
            "eşit değildir" => Order(value, operand) != 0,
            "içerir" => compare.IndexOf(value, operand, System.Globalization.CompareOptions.IgnoreCase) >= 0,
            "içermez" => compare.IndexOf(value, operand, System.Globalization.CompareOptions.IgnoreCase) < 0,
            "ile başlar" => compare.IsPrefix(value, operand, System.Globalization.CompareOptions.IgnoreCase),
            "ile biter" => compare.IsSuffix(value, operand, System.Globalization.CompareOptions.IgnoreCase),
            "büyüktür" => Order(value, operand) > 0,
            "büyük veya eşittir" => Order(value, operand) >= 0,
            "küçüktür" => Order(value, operand) < 0,
            "küçük veya eşittir" => Order(value, operand) <= 0,
            "arasında" => Order(value, operand) >= 0 && Order(value, operand2) <= 0,
            _ => true,
        };
    }

    /// Metni karşılaştırma için sayıya çevirir: tr-TR tarih ("dd.MM.yyyy" vb.) ya da
    /// metindeki sayı; olmazsa null.
    private static double? Number(string text)
    {
        // Dates are tried first and become OLE Automation day numbers, so two dates compare
        // chronologically through Order.
        var t = text.Trim();
        if (System.DateTime.TryParseExact(t, DateFormats, Turkish, System.Globalization.DateTimeStyles.None, out var date))
            return date.ToOADate();
        var percent = t.Contains('%');
        // Only digits, commas, dots and minus signs are kept. For example, "₺1.250,50" becomes
        // "1.250,50", and "%15" becomes "15".
        var digits = new string(t.Where(c => char.IsDigit(c) || c is ',' or '.' or '-').ToArray());
        // Text such as "" or "-" has no digit, so it is not a number.
        if (digits.Length == 0 || !digits.Any(char.IsDigit)) return null;
        // CellInput's parser is tried first. The invariant-culture parse is the fallback, so "3.5"
        // can still be read with a dot decimal.
        if (!CellInput.TryParseNumber(digits, out var n) &&
            !double.TryParse(digits, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out n))
            return null;
        // Harf içeren metin sayı sayılmaz; yalnız "₺" ya da " TL" ile yazılan
        // tutarlar sayı olarak kalır.
        if (t.Any(char.IsLetter) && !t.Contains('₺') && !t.EndsWith("TL", System.StringComparison.OrdinalIgnoreCase))
            return null;
        // A percent sign anywhere scales the value, so "15%" gives 0.15.
        return percent ? n / 100d : n;
    }
}
