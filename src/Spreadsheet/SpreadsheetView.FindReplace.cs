/*
 * Handles fill, auto-fill, find/replace and formatting for the spreadsheet view. A search runs
 * through a chain: Pattern turns the query into a Regex, SearchSheets orders the sheets starting
 * at the active one, and Search collects matching used cells that are not hidden, sorted in search
 * order. FindAll and FindNext sit on top of that chain, and GoToFound or SelectFound move the grid
 * to the results. ReplaceAll reuses FindAll and rebuilds each cell's input text through Replaced,
 * then applies all edits in one batch. Format and FormatRange wrap style changes in tab.Change and
 * register them with Remember so they can be repeated.
 */
using ClosedXML.Excel;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Input;
using System.Windows.Threading;

namespace Zenmetix.App.Modules.Spreadsheet;

public partial class SpreadsheetView
{
    /// <summary>Seçili aralığı verilen yönde, verilen sayıda satır ya da sütun kadar doldurur.</summary>
    internal void FillTo(WorkbookTab tab, FillDirection direction, int count, bool increment)
    {
        var box = SelectionBox();
        // A missing selection or a non-positive count leaves the sheet untouched.
        if (box is null || count <= 0)
        {
            return;
        }

        // Up and Left can only grow as far as row 1 or column 1. For example, a selection starting
        // at row 3 with a request of 5 rows up is clamped to 2, so the fill covers rows 1 to the
        // bottom.
        if (direction == FillDirection.Up)
        {
            count = Math.Min(count, box.Value.Top - 1);
        }
        if (direction == FillDirection.Left)
        {
            count = Math.Min(count, box.Value.Left - 1);
        }
        // A selection already touching the first row or column clamps to 0, and nothing is filled.
        if (count <= 0)
        {
            return;
        }

        var ws = tab.ActiveWorksheet;
        // The target rectangle is the selection stretched by count on the side being filled; the
        // default arm covers Left.
        var (r1, c1, r2, c2) = direction switch
        {
            FillDirection.Down => (box.Value.Top, box.Value.Left, box.Value.Bottom + count, box.Value.Right),
            FillDirection.Up => (box.Value.Top - count, box.Value.Left, box.Value.Bottom, box.Value.Right),
            FillDirection.Right => (box.Value.Top, box.Value.Left, box.Value.Bottom, box.Value.Right + count),
            _ => (box.Value.Top, box.Value.Left - count, box.Value.Bottom, box.Value.Right)
        };
        // tab.Change receives the whole stretched rectangle so the recorded region covers every
        // cell SeriesFill writes, while SeriesFill itself gets the original box as its source.
        tab.Change(ws, r1, c1, r2, c2, () =>
            SeriesFill.Fill(ws, box.Value.Top, box.Value.Left, box.Value.Bottom, box.Value.Right, direction, count, increment));
        SelectRange(tab, r1, c1, r2, c2, false);
    }

    /// <summary>Seçili aralığı aşağı doldurur: sol ya da sağ komşu sütunda aralığın alt satırında
    /// veri varsa, o verinin dibine kadar iner. Komşularda veri yoksa hiçbir şey yapmaz.</summary>
    internal void AutoFillDown(WorkbookTab tab)
    {
        if (SelectionBox() is not { } box)
        {
            return;
        }
        var ws = tab.ActiveWorksheet;
        // The left neighbour is checked before the right one; a selection in column 1 has no left
        // neighbour (index 0) and skips it.
        foreach (var neighbor in (int[])[box.Left - 1, box.Right + 1])
        {
            if (neighbor < 1 || ws.Cell(box.Bottom, neighbor).IsEmpty())
            {
                continue;
            }
            // Walks down while the next cell in the neighbour column has data. For example, a box
            // with bottom row 5 next to data in rows 5–9 ends with r = 9 and fills 4 rows.
            var r = box.Bottom;
            while (!ws.Cell(r + 1, neighbor).IsEmpty())
            {
                r++;
            }
            // If the neighbour's data stops at the box's bottom row, the other neighbour is tried
            // instead.
            if (r > box.Bottom)
            {
                FillTo(tab, FillDirection.Down, r - box.Bottom, increment: false);
                return;
            }
        }
    }

    /// <summary>Bir hücrenin ekrandaki nesnesi; hücre ekranda oluşturulmamışsa null döner.</summary>
    internal DataGridCell? CellElement(WorkbookTab tab, int row, int column)
    {
        // The row decides which grid (main or top) holds the cell; rows and columns are 1-based,
        // while the item and container indexes below are 0-based.
        var grid = GridForRow(tab, row);
        if (row < 1 || row > tab.ActiveSheet.Rows.Count || column < 1 || column > grid.Columns.Count)
        {
            return null;
        }
        return grid.ItemContainerGenerator.ContainerFromItem(tab.ActiveSheet.Rows[row - 1])
            is DataGridRow drow
            && FindChild<DataGridCellsPresenter>(drow)?.ItemContainerGenerator.ContainerFromIndex(column - 1) is DataGridCell cell
                ? cell
                : null;
    }

    /// <summary>Şu anki seçimin (1-tabanlı) sınırları.</summary>
    internal (int top, int left, int bottom, int right)? CurrentSelectionBox => SelectionBox();
    /// <summary>
    /// The 1-based row and column of the grid's current cell, or null when there is none.
    /// </summary>
    internal (int Row, int Column)? CurrentPosition =>
        CurrentCell is { } cell
            ? (cell.Row, cell.Column)
            : null;

    /// <summary>Sekmenin resim katmanı; sekme, içeriği ya da katman yoksa null.</summary>
    private static PictureLayer? PictureLayerOf(WorkbookTab? tab) =>
        (tab?.Item?.Content as Grid)?.Children.OfType<PictureLayer>().FirstOrDefault();

    /// <summary>Odaktaki TextBox aktif sekmenin ızgaralarından birinin içindeyse true — o sırada
    /// kısayollar düzenlenen metne aittir, hücreye değil.</summary>
    internal bool IsEditingSomething(WorkbookTab tab) =>
        Keyboard.FocusedElement is TextBox box && (IsInside(box, tab.Grid) || IsInside(box, tab.TopGrid));

    /// <summary>O sekme için bir dolgu katmanı yaratır; her iki ızgaraya bağlar.</summary>
    private FillLayer CreateFillLayer(WorkbookTab tab)
    {
        var layer = new FillLayer(this, tab);
        WatchFill(layer, tab.Grid);
        WatchFill(layer, tab.TopGrid);
        return layer;
    }

    /// <summary>Izgaranın seçimi ya da yerleşimi değişince dolgu katmanını yeniler.</summary>
    private static void WatchFill(FillLayer layer, DataGrid grid)
    {
        grid.SelectedCellsChanged += (_, _) => layer.Invalidate();
        // LayoutUpdated fires often; a hidden grid does not trigger a redraw.
        grid.LayoutUpdated += (_, _) =>
        {
            if (grid.IsVisible)
            {
                layer.Invalidate();
            }
        };
    }

    public void ShowFind(bool replace)
    {
        if (ActiveTab is null)
        {
            return;
        }
        // Only one find window exists at a time; clearing the field on Closed makes the next call
        // create a fresh one.
        if (_findWindow is null)
        {
            _findWindow = new FindReplaceWindow(this) { Owner = Owner };
            _findWindow.Closed += (_, _) => _findWindow = null;
        }
        _findWindow.Show();
        _findWindow.Activate();
        // Prepare runs after Show and Activate, switching the window between find and replace
        // mode.
        _findWindow.Prepare(replace);
    }

    // ---------- search ----------

    /// <summary>Excel'in wildcard'ları (* ?), onlara özel anlamını kaybetmeden kaçırılıp regex'e çevrilir.</summary>
    private static Regex Pattern(SearchQuery q)
    {
        // Case-insensitive queries are lowercased with the Turkish culture, the same as the
        // searched text in Prepare, so both sides fold the same way.
        var source = q.MatchCase ? q.Text : q.Text.ToLower(Turkish);
        var sb = new StringBuilder();
        for (var i = 0; i < source.Length; i++)
        {
            var c = source[i];
            // A tilde makes the following *, ? or ~ literal. For example, "a~*b" becomes a literal
            // "a*b", while "a*b?" becomes "a.*b."; a trailing lone tilde is escaped as itself.
            if (c == '~' && i + 1 < source.Length && source[i + 1] is '*' or '?' or '~')
            {
                sb.Append(Regex.Escape(source[++i].ToString()));
            }
            else if (c == '*')
            {
                sb.Append(".*");
            }
            else if (c == '?')
            {
                sb.Append('.');
            }
            else
            {
                sb.Append(Regex.Escape(c.ToString()));
            }
        }

        var body = sb.ToString();
        // WholeCell anchors the pattern to the whole text, and Singleline lets * span line breaks
        // inside a cell.
        return new(q.WholeCell ? $"^{body}$" : body, RegexOptions.Singleline | RegexOptions.CultureInvariant);
    }

    /// <summary>Büyük/küçük harf duyarsız aramada metni küçük harfe çevirir.</summary>
    private static string Prepare(string text, SearchQuery q) => q.MatchCase ? text : text.ToLower(Turkish);

    /// <summary>Aramanın "Bak:" seçeneğine göre hücrede aranan metin: görünen değer, not ya da
    /// hücrenin giriş metni (formül dahil).</summary>
    private static string SearchText(IXLCell cell, SearchQuery q) => q.LookIn switch
    {
        SearchLookIn.Values => SafeDisplay(cell),
        SearchLookIn.Notes => cell.HasComment ? cell.GetComment().Text : "",
        _ => cell.IsEmpty() ? "" : CellInput.EditText(cell)
    };

    private static bool Matches(IXLCell cell, SearchQuery q, Regex pattern)
    {
        var text = SearchText(cell, q);
        // Empty text never matches, so a bare "*" does not report empty cells.
        return text.Length > 0 && pattern.IsMatch(Prepare(text, q));
    }

    /// <summary>Aranacak alan: tüm sayfalarda ya da tek hücre seçiliyken sınır yok (null), tek
    /// sayfada aralık seçiliyse yalnız o aralık.</summary>
    private (int row1, int col1, int row2, int col2)? SearchArea(SearchQuery q)
    {
        // A single-cell selection counts as no area, so the whole sheet is searched, as with all
        // sheets.
        if (q.AllSheets || SelectionBox() is not { } box || (box.Top == box.Bottom && box.Left == box.Right))
        {
            return null;
        }
        return (box.Top, box.Left, box.Bottom, box.Right);
    }

    /// <summary>Bir sayfada, gizli satır ya da sütunda olmayan eşleşen hücreler; aramanın yönüne
    /// göre sütun ya da satır sırasında.</summary>
    private List<FoundCell> Search(WorkbookTab tab, SearchQuery q, IXLWorksheet ws, (int row1, int col1, int row2, int col2)? area)
    {
        var pattern = Pattern(q);
        // Searching notes enumerates cells that have comments, so cells holding only a note are
        // included.
        var options = q.LookIn == SearchLookIn.Notes ? XLCellsUsedOptions.Comments : XLCellsUsedOptions.Contents;
        IEnumerable<IXLCell> cells;
        try
        {
            // If building or reading the range throws, this sheet contributes no results rather
            // than stopping the search.
            cells = area is not null
                ? ws.Range(area.Value.row1, area.Value.col1, area.Value.row2, area.Value.col2).CellsUsed(options)
                : ws.CellsUsed(options);
        }
        catch (Exception)
        {
            return [];
        }
        // With ByColumns the order is column then row, otherwise row then column; the constant 0
        // keys neutralise the pair that does not apply. Each result keeps its display text and,
        // for formulas, the localized formula with a leading "=".
        return [.. cells
            .Where(c => !ws.Row(c.Address.RowNumber).IsHidden && !ws.Column(c.Address.ColumnNumber).IsHidden && Matches(c, q, pattern))
            .Select(c => new FoundCell(ws, c.Address.RowNumber, c.Address.ColumnNumber, SafeDisplay(c), c.HasFormula ? "=" + FormulaText.ToLocal(c.FormulaA1) : ""))
            .OrderBy(f => q.ByColumns ? f.Column : 0).ThenBy(f => q.ByColumns ? f.Row : 0)
            .ThenBy(f => q.ByColumns ? 0 : f.Row).ThenBy(f => q.ByColumns ? 0 : f.Column)];
    }

    /// <summary>Hangi sayfalarda aranacağı: yalnız etkin sayfa ya da çalışma kitabının tamamı,
    /// etkin sayfadan başlayıp sondan sonra baştan devam edecek şekilde (Excel davranışı).</summary>
    private List<IXLWorksheet> SearchSheets(WorkbookTab tab, SearchQuery q)
    {
        if (!q.AllSheets)
        {
            return [tab.ActiveWorksheet];
        }
        // Sheets are rotated so the active one comes first. For example, with four sheets and the
        // active one at index 2, the order is 2, 3, 0, 1.
        var all = tab.Workbook.Worksheets.OrderBy(w => w.Position).ToList();
        var index = all.IndexOf(tab.ActiveWorksheet);
        return [.. Enumerable.Range(0, all.Count).Select(i => all[(index + i) % all.Count])];
    }

    public List<FoundCell> FindAll(SearchQuery q)
    {
        if (ActiveTab is not { } tab)
        {
            return [];
        }
        var area = SearchArea(q);
        // The area is non-null only for a single-sheet search, so it never restricts other sheets.
        return [.. SearchSheets(tab, q).SelectMany(ws => Search(tab, q, ws, area))];
    }

    public bool FindNext(SearchQuery q, bool backwards = false)
    {
        if (ActiveTab is not { } tab)
        {
            return false;
        }
        var area = SearchArea(q);
        // Every call repeats the full search, so results reflect the current content.
        var found = SearchSheets(tab, q).SelectMany(ws => Search(tab, q, ws, area)).ToList();
        if (found.Count == 0)
        {
            return false;
        }

        var active = tab.ActiveWorksheet;
        // Without a current cell the position is (0, 0), so a forward search takes the first match
        // on the active sheet.
        var here = CurrentCell is { } cell ? Ord(cell.Row, cell.Column) : (0, 0);
        // Forward: the first match after the current position on the active sheet; otherwise the
        // first on another sheet, which by the rotation is the next sheet; otherwise wrap to the
        // first match overall. Backwards mirrors this with the last match before the position.
        var match =
            !backwards
                ? found.FirstOrDefault(f => f.Sheet == active && Ord(f.Row, f.Column).CompareTo(here) > 0)
                    ?? found.FirstOrDefault(f => f.Sheet != active)
                    ?? found.FirstOrDefault()
                : found.LastOrDefault(f => f.Sheet == active && Ord(f.Row, f.Column).CompareTo(here) < 0)
                    ?? found.LastOrDefault(f => f.Sheet != active)
                    ?? found.LastOrDefault();
        if (match is null)
        {
            return false;
        }
        // When the search is limited to a range, the selection is kept and only the current cell
        // moves inside it.
        GoToFound(match, keepSelection: area is not null);
        return true;

        (int, int) Ord(int row, int column) => q.ByColumns ? (column, row) : (row, column);
    }

    public void GoToFound(FoundCell found, bool keepSelection = false)
    {
        // The sheet may have been removed since the result was found.
        if (ActiveTab is not { } tab || !tab.Workbook.Worksheets.Contains(found.Sheet.Name))
        {
            return;
        }
        if (found.Sheet != tab.ActiveWorksheet)
        {
            // _updatingUi is true only while SheetTabs.SelectedIndex is changed; the sheet is then
            // shown explicitly with the main grid active, and the old selection is dropped because
            // it belonged to another sheet.
            var index = tab.Workbook.Worksheets.OrderBy(w => w.Position).ToList().IndexOf(found.Sheet);
            _updatingUi = true;
            SheetTabs.SelectedIndex = index;
            _updatingUi = false;
            tab.ActiveGrid = tab.Grid;
            ShowSheet(tab, index);
            keepSelection = false;
        }
        if (keepSelection)
        {
            // The column is looked up by its Number rather than by position, and the current cell
            // moves without clearing the selected cells.
            var grid = GridForRow(tab, found.Row);
            var model = tab.ActiveSheet.Rows[found.Row - 1];
            var column = grid.Columns.OfType<SheetColumn>().First(c => c.Number == found.Column);
            grid.CurrentCell = new DataGridCellInfo(model, column);
            grid.ScrollIntoView(model, column);
            FocusGrid();
        }
        else
        {
            GoTo(tab, found.Row, found.Column);
        }
    }

    /// <summary>Bulunanlardan etkin sayfadakileri seçer; hiçbiri orada değilse önce ilk bulunanın
    /// sayfasına geçer.</summary>
    public void SelectFound(IReadOnlyList<FoundCell> cells)
    {
        if (ActiveTab is not { } tab || cells.Count == 0)
        {
            return;
        }
        var current = cells.Where(f => f.Sheet == tab.ActiveWorksheet).ToList();
        if (current.Count == 0)
        {
            // If switching to the first result's sheet still leaves no matches on the active
            // sheet, nothing is selected.
            GoToFound(cells[0]);
            current = cells.Where(f => f.Sheet == tab.ActiveWorksheet).ToList();
            if (current.Count == 0)
            {
                return;
            }
        }

        var sheet = tab.ActiveSheet;
        // Row models (plus 20 spare) and columns must exist before DataGridCellInfo can reference
        // them.
        sheet.EnsureRows(current.Max(f => f.Row) + 20);
        EnsureColumns(tab, current.Max(f => f.Column));
        var grid = GridForRow(tab, current[0].Row);
        // The grid holding the first match's row becomes the active one, and the previous grid's
        // selection is cleared.
        if (grid != tab.ActiveGrid)
        {
            ClearCells(tab.ActiveGrid);
            tab.ActiveGrid = grid;
        }
        ClearCells(grid);
        foreach (var c in current.Where(f => f.Sheet == tab.ActiveWorksheet))
        {
            grid.SelectedCells.Add(new(sheet.Rows[c.Row - 1], grid.Columns.OfType<SheetColumn>().First(col => col.Number == c.Column)));
        }
        var first = current[0];
        grid.CurrentCell = new(sheet.Rows[first.Row - 1], grid.Columns.OfType<SheetColumn>().First(col => col.Number == first.Column));
        grid.ScrollIntoView(sheet.Rows[first.Row - 1]);
    }

    // ---------- replace ----------

    /// <summary>Geçerli hücredeki eşleşmeleri değiştirir; değişiklik olmadıysa false döner.</summary>
    public bool ReplaceCurrent(SearchQuery q, string replacement)
    {
        if (ActiveTab is not { } tab || CurrentCell is not { } at)
        {
            return false;
        }
        var ws = tab.ActiveWorksheet;
        var cell = ws.Cell(at.Row, at.Column);
        // The replacement works on the cell's input text (formula included), whatever LookIn was
        // used to find it.
        var replaced = Replaced(cell, q, Pattern(q), replacement);
        if (replaced is null)
        {
            return false;
        }
        // The old and new input texts go into a CellEdit applied through tab.Apply.
        tab.Apply([new CellEdit(ws, at.Row, at.Column, CellInput.EditText(cell), replaced)]);
        return true;
    }

    public int ReplaceAll(SearchQuery q, string replacement)
    {
        if (ActiveTab is not { } tab)
        {
            return 0;
        }
        var pattern = Pattern(q);
        var edits = new List<CellEdit>();
        // Using FindAll means hidden rows and columns and the search area are respected; the
        // pattern is built once for all cells.
        foreach (var found in FindAll(q))
        {
            var cell = found.Sheet.Cell(found.Row, found.Column);
            var replaced = Replaced(cell, q, pattern, replacement);
            if (replaced is not null)
            {
                edits.Add(new(found.Sheet, found.Row, found.Column, CellInput.EditText(cell), replaced));
            }
        }
        // All edits are applied as one batch, even when the list is empty.
        tab.Apply(edits);
        return edits.Count;
    }

    /// <summary>Tüm eşleşmelerin değiştirilmiş hali; değişiklik yoksa null.</summary>
    private static string? Replaced(IXLCell cell, SearchQuery q, Regex pattern, string replacement)
    {
        if (cell.IsEmpty())
        {
            return null;
        }
        var source = CellInput.EditText(cell);
        var target = Prepare(source, q);
        if (target.Length != source.Length)
        {
            // Küçük harfe çevirme uzunluğu değiştirdiyse indeksler kayar; o zaman orijinal metinde aranır
            target = source;
        }

        // Empty matches are dropped unless WholeCell is set. For example, ".*" on "ab" also yields
        // an empty match at the end, which would otherwise insert the replacement a second time.
        var matches = pattern.Matches(target).Where(m => m.Length > 0 || q.WholeCell).ToList();
        if (matches.Count == 0)
        {
            return null;
        }
        // Matches found in the folded text are spliced into the original, so untouched parts keep
        // their case. For example, "aXbX" with pattern "x" case-insensitive and replacement "-"
        // gives "a-b-".
        var sb = new StringBuilder();
        var from = 0;
        foreach (Match m in matches)
        {
            sb.Append(source, from, m.Index - from).Append(replacement);
            from = m.Index + m.Length;
        }
        sb.Append(source, from, source.Length - from);
        return sb.ToString();
    }

    // ---------- format ----------

    private void InitializeFormatting()
    {
        // Font sizes are shown as strings formatted with the Turkish culture.
        SizeBox.ItemsSource = FontSizes.Select(s => s.ToString(Turkish)).ToList();
        FontBox.ItemsSource = Fonts;
        NumberFormatBox.ItemsSource = NumberFormats.Select(f => f.Name).ToList();
        ColorSwatches.ItemsSource = Palette;
        SetupBorderMenu();
    }

    /// <summary>Seçili hücrelerin her birinin stiline uygular; değişiklik geri alınabilir olarak
    /// kaydedilir ve son işlem olarak hatırlanır.</summary>
    private void Format(Action<IXLStyle> change)
    {
        if (ActiveTab is not { } tab || SelectionBox() is not { } box)
        {
            return;
        }
        var ws = tab.ActiveWorksheet;
        // The addresses are captured before the change, so only the selected cells are styled,
        // while tab.Change records the whole bounding box.
        var cells = SelectedAddresses();
        tab.Change(ws, box.Top, box.Left, box.Bottom, box.Right, () =>
        {
            foreach (var (row, column) in cells)
            {
                change(ws.Cell(row, column).Style);
            }
        });
        // The remembered action re-runs the same change on whatever selection exists when it is
        // repeated.
        Remember(() => Format(change));
        UpdateFormatButtons();
    }

    /// <summary>Biçimi hücre hücre değil, seçili aralığın kendisine uygular.</summary>
    private void FormatRange(Action<IXLRange> change)
    {
        if (ActiveTab is not { } tab || SelectionBox() is not { } box)
        {
            return;
        }
        var ws = tab.ActiveWorksheet;
        tab.Change(ws, box.Top, box.Left, box.Bottom, box.Right, () =>
            change(ws.Range(box.Top, box.Left, box.Bottom, box.Right)));
        // Repeating the action applies it to the range selected at that time.
        Remember(() => FormatRange(change));
        UpdateFormatButtons();
    }

    private IXLStyle? CurrentStyle =>
        ActiveTab is { } tab && CurrentCell is { } c ? tab.ActiveWorksheet.Cell(c.Row, c.Column).Style : null;

    private void ToggleFont(Func<IXLFont, bool> get, Action<IXLFont, bool> set)
    {
        // The new value comes from the current cell alone and is applied to every selected cell;
        // with no current cell the font property is turned on.
        var value = CurrentStyle is not { } style || !get(style.Font);
        Format(style => set(style.Font, value));
    }

    private void ToggleUnderline()
    {
        // Any underline style other than None counts as on and is cleared; otherwise Single is
        // applied.
        var on = CurrentStyle?.Font.Underline is { } underline && underline != XLFontUnderlineValues.None;
        Format(style => style.Font.Underline = on ? XLFontUnderlineValues.None : XLFontUnderlineValues.Single);
    }

    private void Bold_Click(object sender, RoutedEventArgs e) => ToggleFont(f => f.Bold, (f, v) => f.Bold = v);
    private void Italic_Click(object sender, RoutedEventArgs e) => ToggleFont(f => f.Italic, (f, v) => f.Italic = v);
    private void Underline_Click(object sender, RoutedEventArgs e) => ToggleUnderline();
    private void AlignLeft_Click(object sender, RoutedEventArgs e) => ToggleAlignment(XLAlignmentHorizontalValues.Left);
    private void AlignCenter_Click(object sender, RoutedEventArgs e) => ToggleAlignment(XLAlignmentHorizontalValues.Center);
    private void AlignRight_Click(object sender, RoutedEventArgs e) => ToggleAlignment(XLAlignmentHorizontalValues.Right);

    private void ToggleAlignment(XLAlignmentHorizontalValues value)
    {
        // Clicking the alignment the current cell already has resets the selection to General.
        var already = CurrentStyle?.Alignment.Horizontal == value;
        Format(style => style.Alignment.Horizontal = already ? XLAlignmentHorizontalValues.General : value);
    }

    private void Wrap_Click(object sender, RoutedEventArgs e)
    {
        // Wrapping is inverted from the current cell's state, turning on when there is no current
        // cell.
        var on = !(CurrentStyle?.Alignment.WrapText ?? false);
        Format(style => style.Alignment.WrapText = on);
    }
}
