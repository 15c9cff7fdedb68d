using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Windows.Controls;
using ClosedXML.Excel;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using Zenmetix.App.Core;

namespace Zenmetix.App.Modules.Spreadsheet;

/// <summary>
/// One open workbook: the file, its sheets' models, the undo history and the grids the view made
/// for it. Open runs on a worker thread, so nothing here creates a WPF object until the view
/// asks for it.
/// </summary>
public sealed class WorkbookTab : ObservableObject
{
    private static readonly CultureInfo Turkish = CultureInfo.GetCultureInfo("tr-TR");

    private readonly Stack<ActionStep> _undo = new();
    private readonly Stack<ActionStep> _redo = new();
    private readonly Dictionary<IXLWorksheet, SheetModel> _models = new();
    private readonly ObservableCollection<string> _sheetNames = [];
    private readonly List<Action> _onClose = [];
    private XLWorkbook? _store;
    private Dictionary<IXLWorksheet, SheetGrids>? _sheetGrids;
    private int _activeSheetIndex;
    private bool _dirty;
    private bool _touched;

    private WorkbookTab(XLWorkbook workbook, string? path, string name)
    {
        Workbook = workbook;
        Path = path;
        Name = name;
        RefreshSheetNames();
    }

    /// <summary>Boş bir kitap: "Kitap{n}", tek sayfa "Sayfa1".</summary>
    public static WorkbookTab CreateNew(int number)
    {
        var workbook = new XLWorkbook();
        workbook.AddWorksheet("Sayfa1");
        SheetFunctions.Install(workbook);
        return new WorkbookTab(workbook, null, "Kitap" + number);
    }

    /// <summary>Reads .xlsx/.xlsm (ClosedXML), .xls (values only) or .csv (';'); sheet is the sheet shown first.</summary>
    public static WorkbookTab Open(string path, int sheet)
    {
        var extension = System.IO.Path.GetExtension(path).ToLowerInvariant();
        XLWorkbook workbook;
        string? notice = null;
        var unsupported = false;
        switch (extension)
        {
            case ".xls":
                workbook = LegacyXls.Read(path);
                notice = LegacyXls.Notice;
                break;
            case ".csv":
                workbook = ReadCsv(path);
                break;
            default:
            {
                var bytes = ReadShared(path);
                workbook = new XLWorkbook(new MemoryStream(bytes));
                InCellPictures.Load(workbook, bytes);
                unsupported = HasChartsOrPivots(bytes);
                break;
            }
        }
        SheetFunctions.Install(workbook);
        return new WorkbookTab(workbook, path, System.IO.Path.GetFileName(path))
        {
            LegacyNotice = notice,
            HasUnsupportedContent = unsupported,
            _activeSheetIndex = Math.Clamp(sheet, 0, workbook.Worksheets.Count - 1)
        };
    }

    public XLWorkbook Workbook { get; }
    public string Name { get; private set; }
    public string? Path { get; private set; }
    public string? LegacyNotice { get; private init; }
    public bool HasUnsupportedContent { get; private init; }
    public bool UnsupportedWarningShown { get; set; }

    public string Title => IsDirty ? Name + " •" : Name;
    public string ToolTip => Path ?? Name;

    public bool IsDirty => _dirty;
    /// <summary>Hiç dokunulmamış, kaydedilmemiş yeni kitap: açılan dosya onun yerini alır.</summary>
    public bool IsPristine => Path is null && !_touched;
    public bool IsClosed { get; private set; }
    public bool CanUndo => _undo.Count > 0;
    public bool CanRedo => _redo.Count > 0;

    public event EventHandler? Changed;
    public event EventHandler<IXLWorksheet>? StructureChanged;

    /// <summary>Set by the view: checks a grid edit before it is written; false drops it.</summary>
    public Func<CellEdit, bool>? Validate { get; set; }

    // ---- parts the view keeps here ----------------------------------------------------------

    public SheetGrid Grid { get; set; }
    public SheetGrid TopGrid { get; set; }
    public SheetGrid ActiveGrid { get; set; }
    public Dictionary<IXLWorksheet, SheetGrids> SheetGrids => _sheetGrids ??= new();
    public TabItem? Item { get; set; }
    public double Zoom { get; set; } = 1;

    /// <summary>A scratch workbook that keeps the cell areas undo puts back.</summary>
    public XLWorkbook Store => _store ??= new XLWorkbook();

    // ---- sheets -----------------------------------------------------------------------------

    public IReadOnlyList<string> SheetNames => _sheetNames;

    /// <summary>Brings the name list in step with the workbook, changing only what differs.</summary>
    public void RefreshSheetNames()
    {
        var names = Workbook.Worksheets.OrderBy(w => w.Position).Select(w => w.Name).ToList();
        for (var i = 0; i < names.Count; i++)
        {
            if (i >= _sheetNames.Count) _sheetNames.Add(names[i]);
            else if (_sheetNames[i] != names[i]) _sheetNames[i] = names[i];
        }
        while (_sheetNames.Count > names.Count) _sheetNames.RemoveAt(_sheetNames.Count - 1);
    }

    public int ActiveSheetIndex
    {
        get => Math.Min(_activeSheetIndex, Workbook.Worksheets.Count - 1);
        set => _activeSheetIndex = Math.Clamp(value, 0, Workbook.Worksheets.Count - 1);
    }

    public IXLWorksheet ActiveWorksheet => Workbook.Worksheet(ActiveSheetIndex + 1);

    public SheetModel ActiveSheet => ModelOf(ActiveWorksheet);

    private SheetModel ModelOf(IXLWorksheet worksheet)
    {
        if (!_models.TryGetValue(worksheet, out var model))
        {
            _models[worksheet] = model = new SheetModel(worksheet);
            model.Edited += (_, edit) => OnEdited(model, edit);
        }
        return model;
    }

    /// <summary>A grid edit: checked by the view, then written as an undoable step.</summary>
    private void OnEdited(SheetModel model, CellEdit edit)
    {
        if (Validate is { } validate && !validate(edit))
        {
            // The grid still shows the rejected text; the cell is read again.
            model.Cell(edit.Row, edit.Column).Refresh();
            return;
        }
        Apply(edit);
    }

    // ---- changes and history ----------------------------------------------------------------

    /// <summary>Makes the step and keeps it for undo; a new step drops what could be redone.</summary>
    public void Do(ActionStep step)
    {
        FormulaChain.Guard(Workbook, step.Redo);
        _undo.Push(step);
        _redo.Clear();
        AfterStep(step);
    }

    public void Undo()
    {
        if (_undo.Count == 0) return;
        var step = _undo.Pop();
        FormulaChain.Guard(Workbook, step.Undo);
        _redo.Push(step);
        AfterStep(step);
    }

    public void Redo()
    {
        if (_redo.Count == 0) return;
        var step = _redo.Pop();
        FormulaChain.Guard(Workbook, step.Redo);
        _undo.Push(step);
        AfterStep(step);
    }

    public void Apply(CellEdit edit) => Apply([edit]);

    public void Apply(RecordedChange<CellEdit> change) => Apply(change.Change);

    /// <summary>
    /// Cell edits as one step: redo writes each After text through the Turkish input rules, undo
    /// writes the Before texts back in reverse order.
    /// </summary>
    public void Apply(IEnumerable<CellEdit> edits)
    {
        var list = edits.ToList();
        if (list.Count == 0) return;
        BulkEdit.Prepare(Workbook, list.Count(e => e.After.StartsWith('=') || e.Worksheet.Cell(e.Row, e.Column).HasFormula));
        Do(new ActionStep(list[0].Worksheet,
            () => { for (var i = list.Count - 1; i >= 0; i--) CellInput.Apply(list[i].Worksheet.Cell(list[i].Row, list[i].Column), list[i].Before); },
            () => { foreach (var e in list) CellInput.Apply(e.Worksheet.Cell(e.Row, e.Column), e.After); })
        {
            Cells = list.Select(e => (e.Row, e.Column)).ToList()
        });
    }

    /// <summary>Puts the text into the open cell editor; with no editor open it is a plain edit.</summary>
    public void Apply(TypeEdit edit)
    {
        if (ActiveGrid is { CurrentColumn: { } column, CurrentItem: { } item } grid
            && column.GetCellContent(item) is TextBox box)
        {
            box.Text = edit.Text;
            box.CaretIndex = box.Text.Length;
            grid.CommitEdit();
            return;
        }
        var cell = edit.Worksheet.Cell(edit.Row, edit.Column);
        Apply(new CellEdit(edit.Worksheet, edit.Row, edit.Column, CellInput.EditText(cell), edit.Text));
    }

    /// <summary>
    /// Runs a change on a box of cells and keeps the box as it was before and after, so undo and
    /// redo put those back. Reset rebuilds the sheet's grids afterwards (merges may have changed).
    /// </summary>
    public void Change(IXLWorksheet ws, int top, int left, int bottom, int right, Action change, bool reset = false)
        => Change(ws, top, left, bottom, right, change, null, null, reset);

    /// <summary>As above; undo and redo also run their own action (undo before the area is put back, redo after).</summary>
    public void Change(IXLWorksheet ws, int top, int left, int bottom, int right, Action change, Action? undo, Action? redo)
        => Change(ws, top, left, bottom, right, change, undo, redo, false);

    private void Change(IXLWorksheet ws, int top, int left, int bottom, int right, Action change, Action? undo, Action? redo, bool reset)
    {
        if (top < 1 || left < 1 || bottom < top || right < left) return;
        var before = AreaSnapshot.Capture(ws, top, left, bottom, right, Store);
        BulkEdit.Prepare(Workbook, BulkEdit.Formulas(ws, top, left, bottom, right));
        FormulaChain.Guard(Workbook, change);
        var after = AreaSnapshot.Capture(ws, top, left, bottom, right, Store);
        var step = new ActionStep(ws,
            () => { undo?.Invoke(); before.Restore(); },
            () => { after.Restore(); redo?.Invoke(); }, reset);
        _undo.Push(step);
        _redo.Clear();
        AfterStep(step);
    }

    /// <summary>Marks a change that bypasses the history (sheet added, renamed, widths).</summary>
    public void MarkChanged()
    {
        _touched = true;
        if (!_dirty)
        {
            _dirty = true;
            OnPropertyChanged(nameof(Title));
        }
        Changed?.Invoke(this, EventArgs.Empty);
    }

    private void AfterStep(ActionStep step)
    {
        SheetHousekeeping.Tidy(step.Worksheet);
        if (step.Structural) StructureChanged?.Invoke(this, step.Worksheet);
        else if (_models.TryGetValue(step.Worksheet, out var model))
        {
            if (step.Cells is { } cells) model.RefreshValues(cells);
            else model.RefreshAll();
        }
        MarkChanged();
    }

    // ---- saving -----------------------------------------------------------------------------

    /// <summary>.csv writes the active sheet's shown values with ';'; anything else is written as .xlsx.</summary>
    public void Save(string path)
    {
        if (System.IO.Path.GetExtension(path).Equals(".csv", StringComparison.OrdinalIgnoreCase))
            WriteCsv(ActiveWorksheet, path);
        else
        {
            byte[] bytes;
            // Cells that lost their in-cell picture must not carry its index into the file.
            using (InCellPictures.HideStale(Workbook))
            using (var stream = new MemoryStream())
            {
                Workbook.SaveAs(stream);
                // An opened .xlsm keeps its macro-enabled type (and macros) in ClosedXML; an .xlsx
                // must be a plain workbook.
                using (var document = SpreadsheetDocument.Open(stream, true))
                    if (document.DocumentType != SpreadsheetDocumentType.Workbook)
                    {
                        if (document.WorkbookPart?.VbaProjectPart is { } macros) document.WorkbookPart.DeletePart(macros);
                        document.ChangeDocumentType(SpreadsheetDocumentType.Workbook);
                    }
                bytes = stream.ToArray();
            }
            File.WriteAllBytes(path, PictureNames.Fix(bytes));
        }
        Path = path;
        Name = System.IO.Path.GetFileName(path);
        _dirty = false;
        _touched = true;
        OnPropertyChanged(nameof(Name));
        OnPropertyChanged(nameof(Title));
        OnPropertyChanged(nameof(ToolTip));
        Changed?.Invoke(this, EventArgs.Empty);
    }

    // ---- closing ----------------------------------------------------------------------------

    public void OnClose(Action cleanup) => _onClose.Add(cleanup);

    public void Close()
    {
        if (IsClosed) return;
        IsClosed = true;
        foreach (var cleanup in _onClose) cleanup();
        _onClose.Clear();
        _undo.Clear();
        _redo.Clear();
        _models.Clear();
        Workbook.Dispose();
        _store?.Dispose();
    }

    // ---- files ------------------------------------------------------------------------------

    private static byte[] ReadShared(string path)
    {
        // A workbook still open in another program can be read.
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        var bytes = new byte[stream.Length];
        stream.ReadExactly(bytes);
        return bytes;
    }

    private static bool HasChartsOrPivots(byte[] package)
    {
        try
        {
            using var zip = new ZipArchive(new MemoryStream(package), ZipArchiveMode.Read);
            return zip.Entries.Any(e => e.FullName.StartsWith("xl/charts/", StringComparison.OrdinalIgnoreCase)
                                        || e.FullName.StartsWith("xl/pivotTables/", StringComparison.OrdinalIgnoreCase));
        }
        catch (InvalidDataException)
        {
            return false;
        }
    }

    /// <summary>';'-separated, "-quoted fields; UTF-8, or Windows-1254 when the bytes are not UTF-8.</summary>
    private static XLWorkbook ReadCsv(string path)
    {
        var bytes = ReadShared(path);
        string text;
        try { text = new UTF8Encoding(false, true).GetString(bytes); }
        catch (DecoderFallbackException) { text = Encoding.GetEncoding(1254).GetString(bytes); }
        if (text.Length > 0 && text[0] == '\uFEFF') text = text[1..];

        var workbook = new XLWorkbook();
        var sheet = workbook.AddWorksheet("Sayfa1");
        var row = 1;
        var column = 1;
        var field = new StringBuilder();
        var quoted = false;
        var any = false;

        void Put()
        {
            if (field.Length > 0)
            {
                var value = field.ToString();
                // A field is a value, never a formula.
                CellInput.Apply(sheet.Cell(row, column), value.StartsWith('=') ? "'" + value : value);
            }
            field.Clear();
            any = false;
        }

        for (var i = 0; i < text.Length; i++)
        {
            var ch = text[i];
            if (quoted)
            {
                if (ch == '"' && i + 1 < text.Length && text[i + 1] == '"') { field.Append('"'); i++; }
                else if (ch == '"') quoted = false;
                else field.Append(ch);
                continue;
            }
            switch (ch)
            {
                case '"' when field.Length == 0:
                    quoted = true;
                    any = true;
                    break;
                case ';':
                    Put();
                    column++;
                    break;
                case '\r':
                    break;
                case '\n':
                    Put();
                    row++;
                    column = 1;
                    break;
                default:
                    field.Append(ch);
                    any = true;
                    break;
            }
        }
        if (any || field.Length > 0) Put();
        return workbook;
    }

    private static void WriteCsv(IXLWorksheet sheet, string path)
    {
        var builder = new StringBuilder();
        var lastRow = sheet.LastRowUsed(XLCellsUsedOptions.Contents)?.RowNumber() ?? 0;
        var lastColumn = sheet.LastColumnUsed(XLCellsUsedOptions.Contents)?.ColumnNumber() ?? 0;
        for (var r = 1; r <= lastRow; r++)
        {
            for (var c = 1; c <= lastColumn; c++)
            {
                if (c > 1) builder.Append(';');
                var text = CellDisplay.Format(sheet.Cell(r, c));
                if (text.IndexOfAny([';', '"', '\n', '\r']) >= 0) text = "\"" + text.Replace("\"", "\"\"") + "\"";
                builder.Append(text);
            }
            builder.Append("\r\n");
        }
        File.WriteAllText(path, builder.ToString(), new UTF8Encoding(true));
    }
}
