/*
 * Adds autocomplete and a signature hint to a formula TextBox. When the text changes, Update runs
 * later on the dispatcher. It finds the word before the caret and lists matching function names,
 * followed by names from the caller's delegate. While that list is closed, UpdateHint finds the
 * innermost named call still open before the caret and shows its signature with the current
 * argument in bold. Keys are intercepted only while the list is open. Accept replaces the typed
 * word with _inserting set, so the text change it causes does not rebuild the list.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace Zenmetix.App.Modules.Spreadsheet;

/// <summary>
/// Ad tamamlama ve imza ipucu: formül yazılırken işlev ve ad önerileri,<br/>
/// imlecin içinde bulunduğu işlevin bağımsız değişkenleri.
/// </summary>
public sealed class FormulaAssist
{
    private static readonly CultureInfo Turkish = CultureInfo.GetCultureInfo("tr-TR");
    private readonly TextBox _box;
    private readonly ListBox _list;
    private readonly Func<IEnumerable<String>> _names;
    private readonly Popup _listPopup;
    private readonly Popup _hintPopup;
    private readonly TextBlock _hint;
    /// <summary>
    /// True only while Accept rewrites the text; TextChanged and Update skip their work while it is
    /// set.
    /// </summary>
    private Boolean _inserting;

    private FormulaAssist(TextBox box, Func<IEnumerable<String>> names)
    {
        _box = box;
        _names = names;

        _list = new ListBox { MaxHeight = 220, MinWidth = 190, BorderThickness = new Thickness(1), BorderBrush = Brushes.Gray, Focusable = false, FontSize = 12 };
        _list.PreviewMouseLeftButtonDown += (_, e) =>
        {
            // Maps the clicked element to its ListBoxItem, so a click anywhere inside an entry
            // selects that entry and accepts it at once.
            if (ItemsControl.ContainerFromElement(_list, e.OriginalSource as DependencyObject) is ListBoxItem item)
            {
                _list.SelectedItem = item.DataContext;
                Accept();
                e.Handled = true;
            }
        };
        // Only the tooltip changes here; it shows the description of the entry in
        // FunctionPicker.All whose TurkishName matches the selected name, ignoring case.
        _list.SelectionChanged += (_, _) => ShowDescription();

        _listPopup = new Popup { Child = _list, PlacementTarget = box, Placement = PlacementMode.Bottom, StaysOpen = true, AllowsTransparency = false };
        _hint = new TextBlock { Padding = new Thickness(6, 3, 6, 3), FontSize = 12, Background = new SolidColorBrush(Color.FromRgb(255, 255, 240)) };
        _hintPopup = new Popup { Child = new Border { Child = _hint, BorderBrush = Brushes.Gray, BorderThickness = new Thickness(1) }, PlacementTarget = box, Placement = PlacementMode.Bottom, StaysOpen = true };

        // Queued at Input priority rather than run inline, so Update reads the caret position that
        // belongs to the new text.
        box.TextChanged += (_, _) => { if (!_inserting) box.Dispatcher.BeginInvoke(Update, DispatcherPriority.Input); };
        box.SelectionChanged += (_, _) => UpdateHint();
        box.PreviewKeyDown += Box_PreviewKeyDown;
        box.LostKeyboardFocus += (_, _) => Close();
        box.Unloaded += (_, _) => Close();
    }

    public static void Attach(TextBox box, Func<IEnumerable<String>> names)
    {
        if (box.Tag is FormulaAssist)
        {
            return;
        }

        // The instance lives in Tag, which keeps it reachable and makes a second Attach on the
        // same box a no-op; any earlier Tag value is replaced.
        box.Tag = new FormulaAssist(box, names);
    }

    public Boolean IsListOpen => _listPopup.IsOpen;

    private void Close()
    {
        _listPopup.IsOpen = false;
        _hintPopup.IsOpen = false;
    }

    /// <summary>
    /// The word right in front of the caret in a formula, if the caret ends it: not inside<br/>
    /// quotes, not after <c>!</c>, <c>$</c>, <c>'</c> or <c>:</c>, and not in the middle of a word.
    /// </summary>
    private (Int32 Start, String Text)? WordBeforeCaret()
    {
        var text = _box.Text;
        var caret = _box.CaretIndex;
        if (!text.StartsWith('=') || caret == 0 || InsideQuotes(text, caret))
        {
            return null;
        }

        var start = caret;
        // Stops at index 1, so the leading '=' never joins the word; for "=SU" with the caret at
        // 3, start moves to 1 and the word is "SU".
        while (start > 1 && (Char.IsLetterOrDigit(text[start - 1]) || text[start - 1] is '.' or '_'))
        {
            start--;
        }

        // A run that is empty, or that starts with a digit such as "=1A", gives no word.
        if (start == caret || !Char.IsLetter(text[start]))
        {
            return null;
        }

        // A word right after a sheet separator, a '$' marker, a quote or a range colon is part of
        // a reference, not a name.
        if (start > 1 && text[start - 1] is '!' or '$' or '\'' or ':')
        {
            return null;
        }

        if (caret < text.Length && (Char.IsLetterOrDigit(text[caret]) || text[caret] == '('))
        {
            return null; // in the middle of an already typed word
        }

        return (start, text[start..caret]);
    }

    private static Boolean InsideQuotes(String text, Int32 position)
    {
        var inside = false;

        // An odd number of double quotes before the position means it lies inside a string
        // literal.
        for (var index = 0; index < position && index < text.Length; index++)
        {
            if (text[index] == '"')
            {
                inside = !inside;
            }
        }
        return inside;
    }

    private void Update()
    {
        if (_inserting || !_box.IsLoaded)
        {
            return;
        }

        // Words shaped like cell addresses, one to three letters and then digits such as "AB12",
        // never open the list.
        if (WordBeforeCaret() is { } word && !IsCellAddress(word.Text))
        {
            // Function names come first, sorted with Turkish case-insensitive rules, then the
            // caller's names; Distinct drops exact duplicates and at most 40 entries are kept.
            var names = FormulaText.FunctionNames
                .Where(n => n.StartsWith(word.Text, true, Turkish))
                .OrderBy(n => n, StringComparer.Create(Turkish, true))
                .Concat(_names().Where(n => n.StartsWith(word.Text, true, Turkish)).OrderBy(n => n))
                .Distinct()
                .Take(40)
                .ToList();

            // A single match that equals the typed word and is not a function is hidden; a fully
            // typed function name still shows, so Tab can add its "(".
            if (names.Count > 0 && !(names.Count == 1 && String.Equals(names[0], word.Text, StringComparison.CurrentCultureIgnoreCase) && !IsFunction(names[0])))
            {
                _list.ItemsSource = names;
                _list.SelectedIndex = 0;
                PlaceAtCaret(_listPopup, word.Start);
                _listPopup.IsOpen = true;
                _hintPopup.IsOpen = false;
                return;
            }
        }

        _listPopup.IsOpen = false;
        UpdateHint();
    }

    private static Boolean IsFunction(String name)
        => FormulaText.FunctionNames.Contains(name, StringComparer.Create(Turkish, true));

    private static Boolean IsCellAddress(String word)
        => Regex.IsMatch(word, @"^[A-Za-z]{1,3}\d+$");

    private void ShowDescription()
    {
        if (_list.SelectedItem is String name
            && FunctionPicker.All.FirstOrDefault(f => String.Equals(f.TurkishName, name, StringComparison.CurrentCultureIgnoreCase)) is { } info)
        {
            _list.ToolTip = info.Description;
        }
        else
        {
            _list.ToolTip = null;
        }
    }

    private void PlaceAtCaret(Popup popup, Int32 index)
    {
        try
        {
            var rect = _box.GetRectFromCharacterIndex(Math.Min(index, _box.Text.Length));
            // Anchors at the left edge of the word's first character and spans the full box
            // height, so Bottom placement puts the popup just under the box at that column.
            popup.PlacementRectangle = new Rect(rect.Left, 0, 1, _box.ActualHeight);
        }
        catch (ArgumentOutOfRangeException)
        {
            // With an empty rectangle the popup falls back to the bounds of the whole box.
            popup.PlacementRectangle = Rect.Empty;
        }
    }

    private void Box_PreviewKeyDown(Object sender, KeyEventArgs e)
    {
        if (!_listPopup.IsOpen)
        {
            return;
        }

        switch (e.Key)
        {
            // Up and Down are clamped to the list ends; keys other than the four listed pass
            // through to the box.
            case Key.Down: _list.SelectedIndex = Math.Min(_list.Items.Count - 1, _list.SelectedIndex + 1); _list.ScrollIntoView(_list.SelectedItem); e.Handled = true; break;
            case Key.Up: _list.SelectedIndex = Math.Max(0, _list.SelectedIndex - 1); _list.ScrollIntoView(_list.SelectedItem); e.Handled = true; break;
            // Tab is swallowed even when Accept finds no word and changes nothing.
            case Key.Tab: Accept(); e.Handled = true; break;
            case Key.Escape: _listPopup.IsOpen = false; e.Handled = true; break;
        }
    }

    private void Accept()
    {
        if (_list.SelectedItem is not String selected || WordBeforeCaret() is not { } word)
        {
            return;
        }

        // A function is inserted in Turkish upper case with "(" appended, so the signature hint
        // can appear right after insertion.
        var replacement = IsFunction(selected) ? selected.ToUpper(Turkish) + "(" : selected;

        _inserting = true;
        try
        {
            var caret = _box.CaretIndex;
            // Only the span from the word start to the caret is replaced; text after the caret is
            // kept.
            _box.Text = _box.Text.Remove(word.Start, caret - word.Start).Insert(word.Start, replacement);
            _box.CaretIndex = word.Start + replacement.Length;
        }
        finally
        {
            _inserting = false;
        }

        _listPopup.IsOpen = false;
        UpdateHint();
    }

    private void UpdateHint()
    {
        // The hint and the list never show together, and the hint needs keyboard focus in the box.
        if (_listPopup.IsOpen || !_box.IsKeyboardFocusWithin)
        {
            _hintPopup.IsOpen = false;
            return;
        }

        var text = _box.Text;
        var caret = Math.Min(_box.CaretIndex, text.Length);

        if (!text.StartsWith('=') || FunctionAt(text, caret) is not (var name, var nameStart, var argument) || !FunctionPicker.Signatures.TryGetValue(name, out var signature))
        {
            _hintPopup.IsOpen = false;
            return;
        }

        _hint.Inlines.Clear();
        _hint.Inlines.Add(new Run(name.ToUpper(Turkish) + "("));

        var parts = signature.Split("; ");
        var bold = argument;

        // For a variadic signature ending in "...", arguments past the named ones bold the last
        // named part; with parts a, b and "...", argument 2 or 5 gives bold 1, which is b.
        if (parts.Length > 0 && parts[^1] == "..." && bold >= parts.Length - 1)
        {
            bold = parts.Length - 2;
        }

        for (var index = 0; index < parts.Length; index++)
        {
            if (index > 0)
            {
                _hint.Inlines.Add(new Run("; "));
            }

            var run = new Run(parts[index]);
            if (index == bold)
            {
                run.FontWeight = FontWeights.Bold;
            }

            _hint.Inlines.Add(run);
        }

        _hint.Inlines.Add(new Run(")"));
        PlaceAtCaret(_hintPopup, nameStart);
        _hintPopup.IsOpen = true;
    }

    private static (String Name, Int32 NameStart, Int32 Argument)? FunctionAt(String text, Int32 caret)
    {
        // Each open parenthesis is stored with its position and the number of separators seen so
        // far at that nesting level.
        var open = new Stack<(Int32 Paren, Int32 Argument)>();
        var inside = false;

        for (var index = 0; index < caret; index++)
        {
            var character = text[index];
            if (character == '"')
            {
                inside = !inside;
                continue;
            }

            if (inside)
            {
                continue;
            }

            switch (character)
            {
                case '(': open.Push((index, 0)); break;
                case ')': if (open.Count > 0) open.Pop(); break;
                // Both ',' and ';' separate arguments, except a comma with a digit on each side,
                // such as in "1,5", which is read as a decimal comma.
                case ',' or ';' when open.Count > 0:
                    if (character != ',' || index <= 0 || !Char.IsDigit(text[index - 1]) || index + 1 >= text.Length || !Char.IsDigit(text[index + 1]))
                    {
                        var top = open.Pop();
                        open.Push((top.Paren, top.Argument + 1));
                    }
                    break;
            }
        }

        // Works outward from the innermost open parenthesis; a parenthesis with no name before it
        // is skipped, so in "=SUM((A1;B1" the result is SUM with argument 0.
        while (open.Count > 0)
        {
            var (paren, argument) = open.Pop();
            var start = paren;
            while (start > 0 && (Char.IsLetterOrDigit(text[start - 1]) || text[start - 1] is '.' or '_'))
            {
                start--;
            }

            if (start < paren)
            {
                return (text[start..paren], start, argument);
            }
        }

        // Null when every open parenthesis is unnamed or none is open.
        return null;
    }
}
