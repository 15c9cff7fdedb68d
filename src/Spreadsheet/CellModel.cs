using System;
using System.Windows;
using System.Windows.Media;
using ClosedXML.Excel;
using Zenmetix.App.Core;

namespace Zenmetix.App.Modules.Spreadsheet;

/// <summary>
/// A grid cell, read live from its sheet: value, style, and merge, so the grid
/// and the file are the same model without a copy to fall out of step with.
/// </summary>
public sealed class CellModel : ObservableObject
{
    private readonly SheetModel _sheet;

    /// <summary>The conditional-format verdict, cached under the sheet's edit version.</summary>
    private CfVisual _conditional;
    /// <summary>
    /// Minus one marks that no verdict has been cached yet, so the first read of Conditional
    /// evaluates the rules.
    /// </summary>
    private int _conditionalVersion = -1;

    public CellModel(SheetModel sheet, int row, int column)
    {
        _sheet = sheet;
        Row = row;
        Column = column;
    }

    public int Row { get; }
    public int Column { get; }

    internal int Generation { get; set; }

    public string Address => SheetModel.ColumnLetter(Column) + Row;

    private IXLCell XL => _sheet.Worksheet.Cell(Row, Column);

    /// <summary>True for a merged cell that is not the merge's top-left cell.</summary>
    private bool IsMergeInterior
    {
        get
        {
            var merge = _sheet.MergeAt(Row, Column);
            return merge is not null &&
                   (merge.FirstAddress.RowNumber != Row || merge.FirstAddress.ColumnNumber != Column);
        }
    }

    /// <summary>
    /// What the grid shows: the formula itself when formulas are shown, otherwise
    /// the formatted value; nothing for a merge's inner cells or a picture.
    /// </summary>
    public string Text
    {
        get
        {
            try
            {
                // The top-left cell shows a merge's content, and a picture replaces the text
                // entirely.
                if (IsMergeInterior || Picture is not null) return "";
                return CellDisplay.ShowFormulas && XL.HasFormula
                    ? "=" + FormulaText.ToLocal(XL.FormulaA1)
                    : CellDisplay.Format(XL);
            }
            catch (InvalidOperationException ex) when
                (ex.Message.Contains("cycle", StringComparison.Ordinal))
            {
                return "0";
            }
            catch (Exception)
            {
                // Any other failure to read or format shows this fixed error text, so one bad cell
                // never stops the grid from painting.
                return "#HATA!";
            }
        }
        set
        {
            // Writing the shown text back unchanged would replace a value with
            // its formatted text.
            if (value == Text && !XL.HasFormula) return;
            // The edit is only reported here with the before and after text, and null is stored as
            // an empty string so undo has text to restore.
            _sheet.RaiseEdited(new CellEdit(_sheet.Worksheet, Row, Column, EditText, value ?? ""));
        }
    }

    public string EditText => Picture is null ? CellInput.EditText(XL) : "";

    /// <summary>
    /// The picture placed in the cell, if there is one; none for a merge's inner cells.
    /// </summary>
    public ImageSource Picture
    {
        get
        {
            try
            {
                var pictures = InCellPictures.For(_sheet.Worksheet.Workbook);
                // A workbook with no in-cell pictures yields null here, and then no cell has a
                // picture.
                return pictures is null || IsMergeInterior ? null : pictures.Picture(XL);
            }
            catch (ObjectDisposedException)
            {
                return null;
            }
        }
    }

    /// <summary>
    /// Tells bindings that every property of the cell may have changed.
    /// Nothing is recalculated by this.
    /// </summary>
    public void Refresh()
    {
        OnPropertyChanged(nameof(Text));
        OnPropertyChanged(nameof(FontWeight));
        OnPropertyChanged(nameof(FontStyle));
        OnPropertyChanged(nameof(Underline));
        OnPropertyChanged(nameof(Foreground));
        OnPropertyChanged(nameof(Background));
        OnPropertyChanged(nameof(SpanBackground));
        OnPropertyChanged(nameof(Alignment));
        OnPropertyChanged(nameof(VerticalAlignment));
        OnPropertyChanged(nameof(Wrap));
        OnPropertyChanged(nameof(BorderThickness));
        OnPropertyChanged(nameof(BorderBrush));
        OnPropertyChanged(nameof(FontSize));
        OnPropertyChanged(nameof(FontFamily));
        OnPropertyChanged(nameof(SpanWidth));
        OnPropertyChanged(nameof(HasFilterButton));
        OnPropertyChanged(nameof(IsFiltered));
        OnPropertyChanged(nameof(DataBar));
        OnPropertyChanged(nameof(DataBarBrush));
        OnPropertyChanged(nameof(HasNote));
        OnPropertyChanged(nameof(NoteText));
        OnPropertyChanged(nameof(HasDropDown));
        OnPropertyChanged(nameof(Picture));
    }

    /// <summary>
    /// Tells bindings that only the span's width may have changed.
    /// </summary>
    public void RefreshSpan() => OnPropertyChanged(nameof(SpanWidth));

    /// <summary>
    /// A value changed: text and alignment when the cell has a formula, width when
    /// it has one or the change was in its row, and the conditional-format
    /// properties when a rule covers the cell.
    /// </summary>
    internal void RefreshValue(bool sameRow)
    {
        bool formula;
        // A cell whose formula state cannot be read is treated as a formula, so its text and width
        // are refreshed rather than left stale.
        try { formula = XL.HasFormula; }
        catch (Exception) { formula = true; }
        if (formula)
        {
            OnPropertyChanged(nameof(Text));
            OnPropertyChanged(nameof(Alignment));
        }
        // The non-short-circuit or still evaluates both operands, and the width changes when
        // either is true.
        if (formula | sameRow) OnPropertyChanged(nameof(SpanWidth));
        // Only cells covered by a rule refresh their conditional properties, which keeps a single
        // edit from repainting every cell.
        if (_sheet.HasConditionalFormat(Row, Column))
        {
            OnPropertyChanged(nameof(FontWeight));
            OnPropertyChanged(nameof(Foreground));
            OnPropertyChanged(nameof(Background));
            OnPropertyChanged(nameof(DataBar));
            OnPropertyChanged(nameof(DataBarBrush));
        }
    }

    /// <summary>
    /// Sits on the filtered span's first cell, in the row the header is on.
    /// </summary>
    public bool HasFilterButton
    {
        get
        {
            try
            {
                var range = _sheet.FilterRange;
                return range is not null && range.FirstAddress.RowNumber == Row &&
                       Column >= range.FirstAddress.ColumnNumber && Column <= range.LastAddress.ColumnNumber;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }

    /// <summary>
    /// True when the cell has a filter button and its column has a filter set.
    /// </summary>
    public bool IsFiltered => HasFilterButton && _sheet.Filters.ContainsKey(Column);

    // ---- Style: read from the cell on every get

    private IXLStyle Style => XL.Style;
    private XLWorkbook Workbook => _sheet.Worksheet.Workbook;

    public FontWeight FontWeight =>
        Style.Font.Bold || (Conditional?.Bold ?? false) ? FontWeights.Bold : FontWeights.Normal;

    public FontStyle FontStyle => Style.Font.Italic ? FontStyles.Italic : FontStyles.Normal;

    /// <summary>
    /// Null when there is nothing to draw, which assigning a value to
    /// TextDecorations says better than the None singleton does.
    /// </summary>
    public TextDecorationCollection Underline
    {
        get
        {
            if (Style.Font.Underline == XLFontUnderlineValues.None)
                return Style.Font.Strikethrough ? TextDecorations.Strikethrough : null;
            return TextDecorations.Underline;
        }
    }

    /// <summary>
    /// Points, which WPF measures as pixels, so at 96 dpi rather than the 72 a
    /// spreadsheet is measured in.
    /// </summary>
    public double FontSize
    {
        get
        {
            var points = Style.Font.FontSize;
            // A size of zero or below falls back to 11 points, which at 96/72 becomes about 14.67
            // pixels, and 12 points becomes 16.
            return (points > 0 ? points : 11) * 96.0 / 72.0;
        }
    }

    public FontFamily FontFamily
    {
        get
        {
            var name = string.IsNullOrWhiteSpace(Style.Font.FontName) ? "Calibri" : Style.Font.FontName;
            // One FontFamily per name is kept for all cells, so every cell in a font shares a
            // single instance; Calibri and Segoe UI follow as fallbacks when the named font is not
            // installed.
            if (!Families.TryGetValue(name, out var f))
                Families[name] = f = new FontFamily(name + ", Calibri, Segoe UI");
            return f;
        }
    }

    private static readonly System.Collections.Generic.Dictionary<string, FontFamily> Families = new();

    public Brush Foreground =>
        Conditional?.Font ?? SheetColors.Brush(Style.Font.FontColor, Workbook) ?? Brushes.Black;

    /// <summary>
    /// The verdict for this cell, computed once per edit rather than once per
    /// binding: FontWeight, Foreground and Background would otherwise each walk
    /// every rule of every affected cell when it was painted.
    /// </summary>
    private CfVisual Conditional
    {
        get
        {
            // The sheet's rule version advances on edits, so a verdict computed under an older
            // version is recomputed once and then reused by every property read until the next
            // edit.
            if (_conditionalVersion != _sheet.Cf.Version)
            {
                _conditionalVersion = _sheet.Cf.Version;
                // Inner cells of a merge get no verdict, matching their empty text.
                try { _conditional = IsMergeInterior ? null : _sheet.Cf.Evaluate(Row, Column); }
                catch (Exception)
                {
                    // A rule that will not evaluate is no reason to fail painting the cell.
                    _conditional = null;
                }
            }
            return _conditional;
        }
    }

    /// <summary>The level a data bar fills to, or zero for no bar.</summary>
    public double DataBar => Conditional?.Bar ?? 0;

    public Brush DataBarBrush => Conditional?.BarBrush;

    /// <summary>
    /// Whether the cell carries a note; a read that fails counts as none.
    /// </summary>
    public bool HasNote => SafeGet(() => XL.HasComment);

    /// <summary>
    /// The text of the note, or null when there is none.
    /// </summary>
    public string NoteText => HasNote ? SafeGet(() => XL.GetComment().Text) : null;

    /// <summary>Whether the cell has a list validation shown as an in-cell drop-down.</summary>
    public bool HasDropDown =>
        SafeGet(() => XL.HasDataValidation is var has && has &&
            XL.GetDataValidation() is { AllowedValues: XLAllowedValues.List, InCellDropdown: true });

    private static T SafeGet<T>(Func<T> read)
    {
        // Any failure gives the type's default value, which is false for a flag and null for text.
        try { return read(); }
        catch (Exception)
        {
            return default;
        }
    }

    private Brush Fill
    {
        get
        {
            // a solid fill shows its background colour, any other pattern its pattern colour
            var f = Style.Fill;
            // No fill, or an explicit no-pattern fill, leaves the background to the conditional
            // brush or transparency.
            if (f is null || f.PatternType == XLFillPatternValues.None) return null;
            var colour = f.PatternType == XLFillPatternValues.Solid ? f.BackgroundColor : f.PatternColor;
            // When the chosen colour does not resolve to a brush, the background colour is tried
            // before giving up.
            return SheetColors.Brush(colour, Workbook) ?? SheetColors.Brush(f.BackgroundColor, Workbook);
        }
    }

    /// <summary>
    /// Transparent for merged cells, whose fill the span paints; otherwise the
    /// conditional fill, then the cell's own.
    /// </summary>
    public Brush Background
        => _sheet.MergeAt(Row, Column) is not null ? Brushes.Transparent : Conditional?.Fill ?? Fill ?? Brushes.Transparent;

    /// <summary>
    /// A merged span sits in the cell that owns it and extends over the cells
    /// beside it, so it fills from there rather than in each of its own cells.
    /// </summary>
    public Brush SpanBackground => _sheet.MergeAt(Row, Column) is null || IsMergeInterior ? null : Fill;

    public TextAlignment Alignment
    {
        get
        {
            var horizontal = Style.Alignment.Horizontal;
            // A centred-across-selection alignment is drawn as plain centring within the cell.
            if (horizontal is XLAlignmentHorizontalValues.Center or XLAlignmentHorizontalValues.CenterContinuous)
                return TextAlignment.Center;
            if (horizontal == XLAlignmentHorizontalValues.Right) return TextAlignment.Right;
            if (horizontal == XLAlignmentHorizontalValues.Fill ||
                horizontal == XLAlignmentHorizontalValues.Left)
                return TextAlignment.Left;
            if (horizontal == XLAlignmentHorizontalValues.Justify) return TextAlignment.Justify;

            // General: a number lines up right, a boolean or an error centred,
            // the rest is text and lines up left
            try
            {
                var value = XL.Value;
                if (value.IsNumber || value.IsDateTime || value.IsTimeSpan) return TextAlignment.Right;
                if (value.IsBoolean || value.IsError) return TextAlignment.Center;
            }
            catch (Exception)
            {
                // A value that cannot be read is aligned like a number, on the right.
                return TextAlignment.Right;
            }
            return TextAlignment.Left;
        }
    }

    public VerticalAlignment VerticalAlignment => Style.Alignment.Vertical switch
    {
        XLAlignmentVerticalValues.Top => System.Windows.VerticalAlignment.Top,
        XLAlignmentVerticalValues.Center or XLAlignmentVerticalValues.Distributed or
            XLAlignmentVerticalValues.Justify => System.Windows.VerticalAlignment.Center,
        _ => System.Windows.VerticalAlignment.Bottom
    };

    public TextWrapping Wrap => Style.Alignment.WrapText ? TextWrapping.Wrap : TextWrapping.NoWrap;

    /// <summary>
    /// The width the sheet gives this cell's span, or NaN when it cannot be measured.
    /// </summary>
    public double SpanWidth
    {
        get
        {
            // The sheet measures the span, which may include the next cells when text overflows
            // into them.
            try { return _sheet.SpanWidth(this, XL); }
            catch (Exception)
            {
                return double.NaN;
            }
        }
    }

    /// <summary>
    /// Widths are in device-independent pixels: three for thick, two for medium or double styles,
    /// one for every other line.
    /// </summary>
    private static double Width(XLBorderStyleValues s) => s switch
    {
        XLBorderStyleValues.None => 0,
        XLBorderStyleValues.Thick => 3,
        XLBorderStyleValues.Double or XLBorderStyleValues.Medium or XLBorderStyleValues.MediumDashDot or
            XLBorderStyleValues.MediumDashDotDot or XLBorderStyleValues.MediumDashed => 2,
        _ => 1
    };

    /// <summary>
    /// A cell draws its right and bottom edges, taking the neighbour's facing line
    /// too, and its left and top only where the neighbour draws none there, so a
    /// shared line is not drawn twice.
    /// </summary>
    public Thickness BorderThickness
    {
        get
        {
            var sheet = _sheet.Worksheet;
            var b = Style.Border;
            // The right neighbour's left line and this cell's right line share an edge, so the
            // thicker of the two is drawn here. For example, Thin against Thick gives 3.
            var right = Math.Max(Width(b.RightBorder), Width(sheet.Cell(Row, Column + 1).Style.Border.LeftBorder));
            var bottom = Math.Max(Width(b.BottomBorder), Width(sheet.Cell(Row + 1, Column).Style.Border.TopBorder));
            // Thickness order is Left, Top, Right, Bottom
            var left = Width(b.LeftBorder) > 0 && Column == 1
                ? Width(b.LeftBorder) : 0;
            // Row one has no row above, so its top line is always its own to draw.
            var top = Width(b.TopBorder) > 0 && Row == 1
                ? Width(b.TopBorder) : 0;
            return new Thickness(left, top, right, bottom);
        }
    }

    /// <summary>
    /// The colour of the first side that has a line, right, bottom, left, then top;
    /// black when no colour resolves.
    /// </summary>
    public Brush BorderBrush
    {
        get
        {
            var b = Style.Border;
            // When no side has a line, the top colour is used, and with zero thickness on every
            // side it draws nothing.
            var side = b.RightBorder != XLBorderStyleValues.None ? b.RightBorderColor
                     : b.BottomBorder != XLBorderStyleValues.None ? b.BottomBorderColor
                     : b.LeftBorder != XLBorderStyleValues.None ? b.LeftBorderColor
                     : b.TopBorderColor;
            // A colour that does not resolve to a brush, such as an unset one, falls back to
            // black.
            return SheetColors.Brush(side, Workbook) ?? Brushes.Black;
        }
    }
}
