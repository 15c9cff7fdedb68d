/*
 * Exercises the spreadsheet module on real ClosedXML workbooks under the tr-TR culture. It covers
 * opening, editing, undo/redo and saving of xlsx, xlsm, csv and legacy xls files through
 * WorkbookTab, and the static helpers for Turkish cell input, formula translation, display, series
 * fill, validation, names and conditional formats. The constructor switches the culture and
 * registers code-page encodings before any test body runs. Dispose restores the culture and
 * deletes the temp folder. xUnit builds a new instance per test, so each test gets its own folder.
 * Tests that only need a sheet use NewBook, which installs SheetFunctions so Turkish and added
 * functions evaluate.
 */
using System.Globalization;
using System.Text;
using ClosedXML.Excel;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using Zenmetix.App.Modules.Spreadsheet;

namespace Zenmetix.Tests;

/// <summary>Tablo modülünün kuralları: WPF türlerine dokunmadan, tr-TR kültürüyle.</summary>
public sealed class SpreadsheetTests : IDisposable
{
    /// <summary>
    /// The GUID gives each test instance its own folder under the system temp path; Dispose removes
    /// it with everything written into it.
    /// </summary>
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "zenmetix-tablo-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Field initializers run before the constructor body, so this holds the culture in effect
    /// before the switch to tr-TR, for Dispose to put back.
    /// </summary>
    private readonly CultureInfo _culture = CultureInfo.CurrentCulture;

    public SpreadsheetTests()
    {
        // The calculation engine keeps the culture it was created under.
        CultureInfo.CurrentCulture = CultureInfo.GetCultureInfo("tr-TR");
        // Makes code-page encodings beyond the built-in .NET set resolvable while these tests run.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        Directory.CreateDirectory(_folder);
    }

    /// <summary>
    /// Restores the culture first, then deletes the folder recursively, including every file the
    /// test wrote.
    /// </summary>
    public void Dispose()
    {
        CultureInfo.CurrentCulture = _culture;
        Directory.Delete(_folder, true);
    }

    /// <summary>
    /// Returns a fresh workbook with one sheet named Sayfa1, with the module's functions installed;
    /// the caller disposes the workbook. The sheet name matters: the name-rules test refers to
    /// Sayfa1!$A$1.
    /// </summary>
    private static XLWorkbook NewBook(out IXLWorksheet ws)
    {
        var wb = new XLWorkbook();
        ws = wb.AddWorksheet("Sayfa1");
        SheetFunctions.Install(wb);
        return wb;
    }

    [Fact]
    public void Xlsx_is_opened_edited_undone_redone_saved_and_reopened()
    {
        var source = Path.Combine(_folder, "kaynak.xlsx");
        using (var wb = new XLWorkbook())
        {
            var ws = wb.AddWorksheet("Veri");
            ws.Cell(1, 1).Value = 2;
            ws.Cell(2, 1).FormulaA1 = "A1*10";
            wb.SaveAs(source);
        }

        var tab = WorkbookTab.Open(source, 0);
        Assert.Equal("kaynak.xlsx", tab.Name);
        Assert.False(tab.IsDirty);
        var sheet = tab.ActiveWorksheet;
        // A2 holds A1*10. The edit carries the old text 2 and the Turkish input 1.234,5, which
        // parses to 1234.5, so A2 recalculates to 12345. It also marks the tab dirty.
        tab.Apply(new CellEdit(sheet, 1, 1, "2", "1.234,5"));
        Assert.True(tab.IsDirty);
        Assert.Equal(12345d, sheet.Cell(2, 1).Value.GetNumber());
        // Undo puts A1 back to 2, so A2 returns to 20, and a redo becomes available; redo brings
        // 1234.5 back.
        tab.Undo();
        Assert.Equal(20d, sheet.Cell(2, 1).Value.GetNumber());
        Assert.True(tab.CanRedo);
        tab.Redo();
        Assert.Equal(1234.5, sheet.Cell(1, 1).Value.GetNumber());

        var target = Path.Combine(_folder, "kayit.xlsx");
        // Saving under a new path clears IsDirty and makes that path the tab's Path; the tab is
        // closed before the file is reopened below.
        tab.Save(target);
        Assert.False(tab.IsDirty);
        Assert.Equal(target, tab.Path);
        tab.Close();

        var again = WorkbookTab.Open(target, 0);
        Assert.Equal(1234.5, again.ActiveWorksheet.Cell(1, 1).Value.GetNumber());
        // The formula itself survives the round trip as standard A1*10 text, not only its result.
        Assert.Equal("A1*10", again.ActiveWorksheet.Cell(2, 1).FormulaA1);
        again.Close();
    }

    [Fact]
    public void Xlsm_saved_as_xlsx_is_written_as_a_plain_workbook()
    {
        var source = Path.Combine(_folder, "makro.xlsm");
        using (var wb = new XLWorkbook())
        {
            wb.AddWorksheet("Sayfa1").Cell(1, 1).Value = 1;
            wb.SaveAs(source);
        }
        // The OpenXml SDK sees the ClosedXML-written .xlsm as a macro-enabled package; a
        // three-byte VBA project part is added so the source really carries macros.
        using (var doc = SpreadsheetDocument.Open(source, true))
        {
            Assert.Equal(SpreadsheetDocumentType.MacroEnabledWorkbook, doc.DocumentType);
            using var macros = doc.WorkbookPart!.AddNewPart<VbaProjectPart>().GetStream();
            macros.Write([1, 2, 3]);
        }

        var tab = WorkbookTab.Open(source, 0);
        var target = Path.Combine(_folder, "duz.xlsx");
        tab.Save(target);
        tab.Close();
        // Saving to an .xlsx path must turn the package into a plain workbook and leave no VBA
        // part, checked by reading the saved file with the SDK.
        using (var doc = SpreadsheetDocument.Open(target, false))
        {
            Assert.Equal(SpreadsheetDocumentType.Workbook, doc.DocumentType);
            Assert.Null(doc.WorkbookPart!.VbaProjectPart);
        }
    }

    [Fact]
    public void Csv_is_read_with_semicolons_and_Turkish_values_and_written_back()
    {
        var source = Path.Combine(_folder, "liste.csv");
        // UTF-8 with BOM, semicolon separators, CRLF rows, a quoted field that contains the
        // separator and a percent written with a leading %.
        File.WriteAllText(source, "Ad;Tutar\r\nElma;1.234,5\r\n\"a;b\";%25\r\n", new UTF8Encoding(true));

        var tab = WorkbookTab.Open(source, 0);
        var ws = tab.ActiveWorksheet;
        Assert.Equal("Ad", ws.Cell(1, 1).Value.GetText());
        // 1.234,5 becomes 1234.5 and %25 becomes 0.25, so csv values go through the same Turkish
        // parsing as typed input.
        Assert.Equal(1234.5, ws.Cell(2, 2).Value.GetNumber());
        Assert.Equal("a;b", ws.Cell(3, 1).Value.GetText());
        Assert.Equal(0.25, ws.Cell(3, 2).Value.GetNumber());

        // Only A2 changes, from Elma to Armut. The written file keeps semicolons, re-quotes a;b
        // and writes the percent as 25% rather than the input's %25.
        tab.Apply(new CellEdit(ws, 2, 1, "Elma", "Armut"));
        var target = Path.Combine(_folder, "cikti.csv");
        tab.Save(target);
        var lines = File.ReadAllLines(target);
        Assert.Equal("Ad;Tutar", lines[0]);
        Assert.StartsWith("Armut;", lines[1]);
        Assert.Equal("\"a;b\";25%", lines[2]);
        tab.Close();
    }

    [Fact]
    public void Box_change_is_undone_and_redone()
    {
        var tab = WorkbookTab.CreateNew(1);
        var ws = tab.ActiveWorksheet;
        ws.Cell(1, 1).Value = "a";
        // The box covers rows 1–2 and columns 1–2 and contains every cell the action touches. Undo
        // brings back A1's old text and B2's empty fill; redo reapplies both.
        tab.Change(ws, 1, 1, 2, 2, () =>
        {
            ws.Cell(1, 1).Value = "b";
            ws.Cell(2, 2).Style.Fill.BackgroundColor = XLColor.Red;
        });
        tab.Undo();
        Assert.Equal("a", ws.Cell(1, 1).Value.GetText());
        Assert.Equal(XLFillPatternValues.None, ws.Cell(2, 2).Style.Fill.PatternType);
        tab.Redo();
        Assert.Equal("b", ws.Cell(1, 1).Value.GetText());
        Assert.Equal(XLColor.Red, ws.Cell(2, 2).Style.Fill.BackgroundColor);
        tab.Close();
    }

    [Fact]
    public void Duplicated_sheet_is_listed_where_it_is_shown()
    {
        var tab = WorkbookTab.CreateNew(1);
        tab.Workbook.AddWorksheet("Sayfa2");
        // SheetNames is refreshed on demand, so each structural change is followed by
        // RefreshSheetNames before it is read.
        tab.RefreshSheetNames();
        // As "Sayfayı çoğalt": the copy goes right after the active sheet.
        tab.ActiveWorksheet.CopyTo("Sayfa1 (2)", tab.ActiveSheetIndex + 2);
        tab.RefreshSheetNames();
        Assert.Equal(["Sayfa1", "Sayfa1 (2)", "Sayfa2"], tab.SheetNames);
        // The index into SheetNames and the active worksheet must agree for each sheet, so the
        // listed order matches the workbook's positions.
        for (var i = 0; i < tab.SheetNames.Count; i++)
        {
            tab.ActiveSheetIndex = i;
            Assert.Equal(tab.SheetNames[i], tab.ActiveWorksheet.Name);
        }
        tab.Close();
    }

    [Fact]
    public void Legacy_xls_opens_with_values_formats_widths_and_merges()
    {
        // The sample is read from Data/Spreadsheet under the test output directory; opening a
        // legacy file sets LegacyNotice to LegacyXls.Notice.
        var tab = WorkbookTab.Open(Path.Combine(AppContext.BaseDirectory, "Data", "Spreadsheet", "kucuk.xls"), 0);
        Assert.Equal(LegacyXls.Notice, tab.LegacyNotice);
        var ws = tab.ActiveWorksheet;
        Assert.Equal("Satışlar", ws.Name);
        Assert.Equal("Çay", ws.Cell(2, 1).Value.GetText());
        Assert.Equal(1234.5, ws.Cell(2, 2).Value.GetNumber());
        // The cell's number format is rendered in Turkish form: 1234.5 shows as 1.234,50.
        Assert.Equal("1.234,50", CellDisplay.Format(ws.Cell(2, 2)));
        // A formula arrives as its last result.
        Assert.False(ws.Cell(3, 2).HasFormula);
        Assert.Equal(2469d, ws.Cell(3, 2).Value.GetNumber());
        Assert.Single(ws.MergedRanges);
        // A width above 15 shows the column width was carried over rather than left at a default.
        Assert.True(ws.Column(1).Width > 15);
        tab.Close();
    }

    [Fact]
    public void Cell_input_follows_Turkish_rules()
    {
        using var wb = NewBook(out var ws);
        // Each pair is typed text and the value it must give. The cases are a thousands dot with
        // decimal comma, a leading percent, parentheses for a negative, an exponent with comma,
        // and day.month.year (03.04.2024 is 3 April). They also cover Turkish true/false words in
        // either case, and a leading apostrophe forcing text.
        var cases = new (string Text, XLCellValue Expected)[]
        {
            ("1.234,56", 1234.56), ("%25", 0.25), ("(5)", -5), ("1,5E+03", 1500),
            ("03.04.2024", new DateTime(2024, 4, 3)), ("DOĞRU", true), ("yanlış", false),
            ("'=1", "=1")
        };
        var row = 1;
        foreach (var (text, expected) in cases)
        {
            var cell = ws.Cell(row++, 1);
            CellInput.Apply(cell, text);
            Assert.Equal(expected, cell.Value);
        }
        var time = ws.Cell(20, 1);
        // A time is stored as a fraction of a day, so 12:00 is 0.5. EditText turns it back into
        // 12:00 rather than a number.
        CellInput.Apply(time, "12:00");
        Assert.Equal(0.5, time.Value.GetNumber());
        Assert.Equal("12:00", CellInput.EditText(time));

        var formula = ws.Cell(21, 1);
        // A formula is typed with Turkish names and ; separators and stored in standard form.
        // EditText gives back the Turkish form with its leading =.
        CellInput.Apply(formula, "=TOPLA(A1;2)");
        Assert.Equal("SUM(A1,2)", formula.FormulaA1);
        Assert.Equal("=TOPLA(A1;2)", CellInput.EditText(formula));

        // FormulaProblem returns null for a valid formula and a message for an unbalanced one;
        // Apply then keeps such input as plain text.
        Assert.Null(CellInput.FormulaProblem("=TOPLA(1;2)"));
        Assert.NotNull(CellInput.FormulaProblem("=TOPLA(1;"));
        // A formula with a problem is kept as text.
        var broken = ws.Cell(22, 1);
        CellInput.Apply(broken, "=TOPLA(1;");
        Assert.False(broken.HasFormula);
    }

    [Fact]
    public void Formula_text_swaps_names_separators_and_decimals_but_not_quoted_text()
    {
        // The decimal 0,5 becomes 0.5 and ; separators become commas, while the ; inside the
        // quoted "x;y" is left alone; ToLocal reverses this exactly.
        var standard = FormulaText.ToStandard("EĞER(A1>0,5;\"x;y\";TOPLA(B1:B3))");
        Assert.Equal("IF(A1>0.5,\"x;y\",SUM(B1:B3))", standard);
        Assert.Equal("EĞER(A1>0,5;\"x;y\";TOPLA(B1:B3))", FormulaText.ToLocal(standard));
    }

    [Fact]
    public void Added_and_wrapped_worksheet_functions_evaluate()
    {
        using var wb = NewBook(out var ws);
        ws.Cell(1, 1).Value = "elma"; ws.Cell(1, 2).Value = 3;
        ws.Cell(2, 1).Value = "armut"; ws.Cell(2, 2).Value = 7;
        // DÜŞEYARA finds armut in A1:B2 and returns column 2, which is 7. METNEÇEVİR takes a
        // Turkish format code. XLOOKUP and IFS are set directly in standard form. XLOOKUP finds
        // elma and returns 3. IFS skips B1>5 because B1 is 3 and returns orta.
        CellInput.Apply(ws.Cell(1, 4), "=DÜŞEYARA(\"armut\";A1:B2;2;YANLIŞ)");
        CellInput.Apply(ws.Cell(2, 4), "=METNEÇEVİR(1234,5;\"#.##0,00\")");
        ws.Cell(3, 4).FormulaA1 = "XLOOKUP(\"elma\",A1:A2,B1:B2)";
        ws.Cell(4, 4).FormulaA1 = "IFS(B1>5,\"büyük\",B1>1,\"orta\")";
        Assert.Equal(7d, ws.Cell(1, 4).Value.GetNumber());
        Assert.Equal("1.234,50", ws.Cell(2, 4).Value.GetText());
        Assert.Equal(3d, ws.Cell(3, 4).Value.GetNumber());
        Assert.Equal("orta", ws.Cell(4, 4).Value.GetText());
    }

    [Fact]
    public void Circular_formula_is_found_and_reads_as_zero()
    {
        using var wb = NewBook(out var ws);
        CellInput.Apply(ws.Cell(1, 1), "=B1+1");
        CellInput.Apply(ws.Cell(1, 2), "=A1");
        // A1 depends on B1 and B1 on A1, so IsCircular reports the loop and SafeCell.Value reads
        // A1 as 0.
        Assert.True(CellInput.IsCircular(ws.Cell(1, 1)));
        Assert.Equal(0d, SafeCell.Value(ws.Cell(1, 1)).GetNumber());
        // Replacing B1's formula with 5 breaks the loop, and A1 becomes 5+1 = 6.
        CellInput.Apply(ws.Cell(1, 2), "5");
        // The broken cycle leaves a stale calculation chain: the safe read resets it.
        Assert.Equal(6d, SafeCell.Value(ws.Cell(1, 1)).GetNumber());
        Assert.False(CellInput.IsCircular(ws.Cell(1, 1)));
    }

    [Fact]
    public void Deleted_row_marks_references_and_undo_puts_cells_and_formulas_back()
    {
        using var wb = NewBook(out var ws);
        // A separate workbook passed to AreaSnapshot.Capture as the store for the saved area.
        var store = new XLWorkbook();
        ws.Cell(2, 1).Value = 4;
        ws.Cell(2, 1).Style.Font.Bold = true;
        ws.Cell(2, 1).CreateComment().AddText("not");
        ws.Cell(5, 1).FormulaA1 = "A2*2";

        // Both captures happen before the delete: row 2, columns 1–3 with A2's value, bold font
        // and comment, and the workbook's formulas.
        var saved = AreaSnapshot.Capture(ws, 2, 1, 2, 3, store);
        var formulas = DeletedReferences.Capture(wb);
        // Marking is done before the row is removed; afterwards A5's formula, now in A4, contains
        // #REF! for the deleted A2.
        DeletedReferences.Mark(ws, true, 2, 1);
        ws.Rows(2, 2).Delete();
        Assert.Contains("#REF!", ws.Cell(4, 1).FormulaA1);

        // Undo order: insert an empty row 2 first, then restore the saved cells into it, then the
        // captured formulas. This gives A2 = 4 with bold and comment, and A5 = A2*2 = 8.
        ws.Row(2).InsertRowsAbove(1);
        saved.Restore();
        DeletedReferences.Restore(formulas);
        Assert.Equal(4d, ws.Cell(2, 1).Value.GetNumber());
        Assert.True(ws.Cell(2, 1).Style.Font.Bold);
        Assert.Equal("not", ws.Cell(2, 1).GetComment().Text);
        Assert.Equal("A2*2", ws.Cell(5, 1).FormulaA1);
        Assert.Equal(8d, ws.Cell(5, 1).Value.GetNumber());
    }

    [Fact]
    public void Conditional_rules_and_presets_are_described_in_Turkish()
    {
        using var wb = NewBook(out var ws);
        var range = ws.Range("A1:A10");
        var between = range.AddConditionalFormat().WhenBetween(1234.5, 2000);
        // Looks[0] gives the between rule the fill #FFC7CE; rules are read back in the order they
        // were added.
        CfPresets.ApplyLook(between, CfPresets.Looks[0]);
        range.AddConditionalFormat().WhenIsTop(3, XLTopBottomType.Items);
        CfPresets.AddColorScale(range, CfPresets.Scales[0].Colors);
        CfPresets.AddDataBar(range, CfPresets.BarColors[0].Hex);

        var rules = ws.ConditionalFormats.ToList();
        // Describe writes numbers in Turkish form: 1234.5 as 1.234,5 and 2000 as 2.000.
        Assert.Equal("Hücre değeri 1.234,5 ile 2.000 arasında", CfPresets.Describe(rules[0]));
        Assert.Equal(XLColor.FromHtml("#FFC7CE"), rules[0].Style.Fill.BackgroundColor);
        Assert.Equal("İlk 3 öğe", CfPresets.Describe(rules[1]));
        Assert.Equal("Renk ölçeği", CfPresets.Describe(rules[2]));
        Assert.Equal("Veri çubuğu", CfPresets.Describe(rules[3]));
    }

    [Fact]
    public void Validation_rules_accept_only_matching_entries()
    {
        using var wb = NewBook(out var ws);
        var number = ws.Range("A1:A5").CreateDataValidation();
        number.AllowedValues = XLAllowedValues.WholeNumber;
        number.Operator = XLOperator.Between;
        number.MinValue = "1";
        number.MaxValue = "10";
        var cell = ws.Cell(1, 1);
        var rule = ValidationRules.RuleOf(cell)!;
        // A whole-number rule between 1 and 10: 5 passes, 11 is out of range, 2,5 is not whole and
        // beş is not a number.
        Assert.True(ValidationRules.Accepts(cell, rule, "5"));
        Assert.False(ValidationRules.Accepts(cell, rule, "11"));
        Assert.False(ValidationRules.Accepts(cell, rule, "2,5"));
        Assert.False(ValidationRules.Accepts(cell, rule, "beş"));
        Assert.Contains("1 ile 10 arasında", ValidationRules.Describe(ws, rule));

        var list = ws.Range("B1:B5").CreateDataValidation();
        // A literal quoted list. ListItems splits it into two items, and Accepts ignores case, so
        // hayır passes while Belki does not.
        list.List("\"Evet,Hayır\"", true);
        var listed = ws.Cell(1, 2);
        var listRule = ValidationRules.RuleOf(listed)!;
        Assert.Equal(["Evet", "Hayır"], ValidationRules.ListItems(ws, listRule));
        Assert.True(ValidationRules.Accepts(listed, listRule, "hayır"));
        Assert.False(ValidationRules.Accepts(listed, listRule, "Belki"));
        // A cell outside every validated range has no rule.
        Assert.Null(ValidationRules.RuleOf(ws.Cell(9, 9)));
    }

    [Fact]
    public void Name_rules_reject_bad_names()
    {
        using var wb = NewBook(out var ws);
        // Gelir is defined first, so gelir is rejected as a duplicate despite the different case.
        // The other rejections are empty, a leading digit, a space, and AB12 and R1C1, which read
        // as cell references.
        wb.DefinedNames.Add("Gelir", "Sayfa1!$A$1");
        Assert.Null(NameRules.Problem(wb, "Satış_2024"));
        Assert.NotNull(NameRules.Problem(wb, ""));
        Assert.NotNull(NameRules.Problem(wb, "1abc"));
        Assert.NotNull(NameRules.Problem(wb, "iki kelime"));
        Assert.NotNull(NameRules.Problem(wb, "AB12"));
        Assert.NotNull(NameRules.Problem(wb, "R1C1"));
        Assert.NotNull(NameRules.Problem(wb, "gelir"));
    }

    [Fact]
    public void Series_fill_continues_steps_dates_and_numbered_text()
    {
        using var wb = NewBook(out var ws);
        ws.Cell(1, 1).Value = 1; ws.Cell(2, 1).Value = 3;
        // From 1 and 3 the step is 2, so two more cells down give 5 and 7.
        SeriesFill.Fill(ws, 1, 1, 2, 1, FillDirection.Down, 2, false);
        Assert.Equal(5d, ws.Cell(3, 1).Value.GetNumber());
        Assert.Equal(7d, ws.Cell(4, 1).Value.GetNumber());

        ws.Cell(1, 2).Value = new DateTime(2024, 1, 31);
        // A single date steps one day, across a month end: 31 January 2024 is followed by 1
        // February 2024.
        SeriesFill.Fill(ws, 1, 2, 1, 2, FillDirection.Down, 1, false);
        Assert.Equal(new DateTime(2024, 2, 1), ws.Cell(2, 2).Value.GetDateTime());

        ws.Cell(5, 3).Value = 7;
        // With the last argument true, a single number counts by 1 in the fill direction: 7 going
        // up gives 6 then 5. With it false, filling right copies 7.
        SeriesFill.Fill(ws, 5, 3, 5, 3, FillDirection.Up, 2, true);
        Assert.Equal(6d, ws.Cell(4, 3).Value.GetNumber());
        Assert.Equal(5d, ws.Cell(3, 3).Value.GetNumber());
        SeriesFill.Fill(ws, 5, 3, 5, 3, FillDirection.Right, 1, false);
        Assert.Equal(7d, ws.Cell(5, 4).Value.GetNumber());

        ws.Cell(1, 5).Value = "Ürün 9";
        ws.Cell(1, 6).FormulaA1 = "E1&\"!\"";
        // Trailing numbers in text are incremented (Ürün 9 becomes Ürün 10), while a formula is
        // copied with its relative reference moved one row.
        SeriesFill.Fill(ws, 1, 5, 1, 6, FillDirection.Down, 1, false);
        Assert.Equal("Ürün 10", ws.Cell(2, 5).Value.GetText());
        Assert.Equal("E2&\"!\"", ws.Cell(2, 6).FormulaA1);
    }

    [Fact]
    public void Display_uses_number_format_and_Turkish_words()
    {
        using var wb = NewBook(out var ws);
        ws.Cell(1, 1).Value = 1234.5;
        ws.Cell(1, 1).Style.NumberFormat.Format = "#,##0.00";
        ws.Cell(2, 1).Value = true;
        Assert.Equal("1.234,50", CellDisplay.Format(ws.Cell(1, 1)));
        Assert.Equal("DOĞRU", CellDisplay.Format(ws.Cell(2, 1)));
        // An empty cell displays as the empty string.
        Assert.Equal("", CellDisplay.Format(ws.Cell(3, 1)));
    }

    [Fact]
    public void Text_that_looks_like_a_date_stays_text_when_its_edit_text_is_written_back()
    {
        using var wb = NewBook(out var ws);
        var cell = ws.Cell(1, 1);
        cell.Value = "03.04.2024";
        // Editing and committing a cell without change must not turn date-like text into a date.
        CellInput.Apply(cell, CellInput.EditText(cell));
        Assert.Equal("03.04.2024", cell.Value);
    }

    [Fact]
    public void Standard_form_comma_after_a_reference_stays_a_separator()
    {
        // Input already in standard form is left unchanged: the comma after A1 is read as a
        // separator, not a decimal comma.
        Assert.Equal("SUM(A1,2)", FormulaText.ToStandard("SUM(A1,2)"));
    }

    [Fact]
    public void Quoted_sheet_name_holds_no_cell_reference()
    {
        // Find returns nothing here, so the A1 inside the quoted sheet name is not taken as a
        // reference.
        Assert.Empty(FormulaRefs.Find("='Gelir A1'!B2"));
    }

    [Fact]
    public void Turkish_format_code_with_a_quoted_unit_keeps_its_decimal_comma()
    {
        // The Turkish thousands dot and decimal comma swap to , and . outside quotes, while the
        // quoted kg unit stays as written.
        Assert.Equal("#,##0.00 \"kg\"", SheetFunctions.TurkishFormatCode("#.##0,00 \"kg\""));
    }
}
