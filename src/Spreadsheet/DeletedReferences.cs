/*
 * Rewrites A1-style references in workbook formulas when rows or columns are deleted or a range is
 * moved. Capture records every formula cell by sheet, row and column, and Restore later writes
 * back any recorded formula the cell no longer holds. Mark walks every formula in the workbook
 * and, through Rewrite, turns references lying wholly within a deleted span of one sheet into
 * #REF!. Shift offsets references lying wholly within a moved box. Both find references with a
 * regex, skip text inside string literals, resolve an optional sheet prefix by case-insensitive
 * name, and write formulas through FormulaChain.Guard.
 */
namespace Zenmetix.App.Modules.Spreadsheet;

using ClosedXML.Excel;

using System.Text.RegularExpressions;

internal static partial class DeletedReferences {
  /// <summary>
  /// Positions are kept as numbers rather than cell objects, so Restore looks the cell up again at
  /// the same row and column.
  /// </summary>
  public static List<(IXLWorksheet, int, int, string)> Capture(IXLWorkbook workbook) {
    List<(IXLWorksheet, int, int, string)> formulas = new();

    foreach (IXLWorksheet worksheet in workbook.Worksheets) {
      foreach (IXLCell cell in worksheet.CellsUsed(
          XLCellsUsedOptions.Contents, c => c.HasFormula
      )) {
        formulas.Add(
            (worksheet, cell.Address.RowNumber, cell.Address.ColumnNumber,
                cell.FormulaA1)
        );
      }
    }

    return formulas;
  }

  public static void Restore(
      List<(IXLWorksheet worksheet, int row, int column, string formula)
      > formulas
  ) {
    foreach ((IXLWorksheet worksheet, int row, int column, string formula) in
        formulas) {
      IXLCell cell = worksheet.Cell(row, column);

      // Cells already holding the recorded formula are skipped, so only cells that differ are
      // written.
      if (!cell.HasFormula || cell.FormulaA1 != formula) {
        FormulaChain.Guard(worksheet.Workbook, () => { cell.FormulaA1 = formula; });
      }
    }
  }

  public static void Mark(
      IXLWorksheet deletedSheet, bool rows, int first, int count
  ) {
    // The span is inclusive: deleting 3 rows starting at row 3 gives first 3 and last 5.
    int last = first + count - 1;

    foreach (IXLWorksheet worksheet in deletedSheet.Workbook.Worksheets) {
      // Snapshot first: single-cell SetValue concurrently with CellsUsed
      // enumeration corrupts the collection; ToList closes the window.
      foreach (IXLCell cell in worksheet.CellsUsed(
          XLCellsUsedOptions.Contents, c => c.HasFormula
      ).ToList()) {
        string formula = cell.FormulaA1;
        string updated = Rewrite(
            formula, worksheet, deletedSheet, rows, first, last
        );

        // Rewrite returns the same instance when nothing matched, so the reference check skips
        // unchanged formulas without comparing text.
        if (!ReferenceEquals(updated, formula) && updated != formula) {
          FormulaChain.Guard(
              worksheet.Workbook, () => { cell.FormulaA1 = updated; }
          );
        }
      }
    }
  }

  /// <summary>
  /// Replaces each matching reference with #REF! and copies the text between matches unchanged;
  /// rows selects whether row numbers or column numbers are compared with first..last. With rows
  /// set, first 3 and last 5, "=SUM(A3:B4)+C6" becomes "=SUM(#REF!)+C6": A3:B4 spans rows 3 to 4,
  /// while C6 lies past 5. A range only partly inside the span is left as written.
  /// </summary>
  private static string Rewrite(
      string formula,
      IXLWorksheet owner,
      IXLWorksheet deletedSheet,
      bool rows,
      int first,
      int last
  ) {
    // Built only on the first hit, so a formula with no hit allocates nothing and comes back as
    // the same string.
    System.Text.StringBuilder? output = null;
    int copied = 0;

    foreach (Match reference in Reference().Matches(formula)) {
      // Text inside a string and names followed by '(' (function calls)
      // aren't references.
      if (InsideString(formula, reference.Index)) {
        continue;
      }

      int after = reference.Index + reference.Length;

      if (after < formula.Length && formula[after] == '(') {
        continue;
      }

      // Quoted names lose their surrounding quotes and doubled quotes collapse, so 'Q1''s data'
      // resolves to Q1's data.
      string? sheetName = reference.Groups["sheet"].Success
          ? reference.Groups["sheet"].Value.Trim('\'').Replace("''", "'")
          : null;

      // A prefix naming no worksheet yields null, which never equals deletedSheet, so such
      // references are left alone.
      IXLWorksheet addressed = sheetName is null
          ? owner
          : owner.Workbook.Worksheets.FirstOrDefault(
              item => string.Equals(
                  item.Name, sheetName, StringComparison.OrdinalIgnoreCase
              )
          )!;

      if (!ReferenceEquals(addressed, deletedSheet)) {
        continue;
      }

      int lo = rows
          ? int.Parse(reference.Groups["r1"].Value)
          : ColumnNumber(reference.Groups["c1"].Value);
      int hi = reference.Groups["r2"].Success
          ? rows
              ? int.Parse(reference.Groups["r2"].Value)
              : ColumnNumber(reference.Groups["c2"].Value)
          : lo;

      // Min and Max let a reversed range such as A5:A3 be tested the same way.
      if (Math.Min(lo, hi) < first || Math.Max(lo, hi) > last) {
        continue;
      }

      output ??= new(formula.Length);
      // Copies everything since the previous match, then replaces the whole match, sheet prefix
      // included, with #REF!.
      output.Append(formula, copied, reference.Index - copied).Append("#REF!");
      copied = after;
    }

    if (output is null) {
      return formula;
    }

    output.Append(formula, copied, formula.Length - copied);
    return output.ToString();
  }

  // A range move drags the references lying wholly inside it along, absolute
  // ones too; references reaching outside the range stay as they are.
  public static void Shift(
      IXLWorksheet movedSheet,
      (int r1, int c1, int r2, int c2) box,
      int dr,
      int dc
  ) {
    if (dr == 0 && dc == 0) {
      return;
    }

    foreach (IXLWorksheet worksheet in movedSheet.Workbook.Worksheets) {
      foreach (IXLCell cell in worksheet.CellsUsed(
          XLCellsUsedOptions.Contents, c => c.HasFormula
      ).ToList()) {
        string formula = cell.FormulaA1;
        System.Text.StringBuilder output = new(formula.Length);
        int copied = 0;
        bool changed = false;

        foreach (Match reference in ShiftReference().Matches(formula)) {
          if (InsideString(formula, reference.Index)) {
            continue;
          }

          int after = reference.Index + reference.Length;

          if (after < formula.Length && formula[after] == '(') {
            continue;
          }

          string? sheetName = reference.Groups["sheet"].Success
              ? reference.Groups["sheet"].Value.Trim('\'').Replace("''", "'")
              : null;

          IXLWorksheet addressed = sheetName is null
              ? worksheet
              : worksheet.Workbook.Worksheets.FirstOrDefault(
                  item => string.Equals(
                      item.Name, sheetName, StringComparison.OrdinalIgnoreCase
                  )
              )!;

          if (!ReferenceEquals(addressed, movedSheet)) {
            continue;
          }

          int r1 = int.Parse(reference.Groups["r1"].Value);
          int c1 = ColumnNumber(reference.Groups["c1"].Value);
          bool whole = reference.Groups["r2"].Success;
          int r2 = whole ? int.Parse(reference.Groups["r2"].Value) : r1;
          int c2 = whole ? ColumnNumber(reference.Groups["c2"].Value) : c1;

          // The reference must fall inside box in both rows and columns to move.
          if (Math.Min(r1, r2) < box.r1 || Math.Max(r1, r2) > box.r2
              || Math.Min(c1, c2) < box.c1 || Math.Max(c1, c2) > box.c2) {
            continue;
          }

          // Copying up to the first dollar group keeps any sheet prefix as written; with dr 1 and
          // dc 2, $A$1 inside the box becomes $C$2.
          output.Append(formula, copied, reference.Groups["c1d"].Index - copied);
          output.Append(Cell(reference.Groups["c1d"].Value, c1,
              reference.Groups["r1d"].Value, r1));

          if (whole) {
            output.Append(':').Append(Cell(reference.Groups["c2d"].Value, c2,
                reference.Groups["r2d"].Value, r2));
          }

          copied = after;
          changed = true;
        }

        if (!changed) {
          continue;
        }

        output.Append(formula, copied, formula.Length - copied);
        string updated = output.ToString();

        FormulaChain.Guard(
            worksheet.Workbook, () => { cell.FormulaA1 = updated; }
        );
      }
    }

    // Rebuilds one address with its original dollar signs, adding dc to the column number and dr
    // to the row.
    string Cell(string dollarColumn, int column, string dollarRow, int row) {
      return dollarColumn + SheetModel.ColumnLetter(column + dc)
          + dollarRow + (row + dr);
    }
  }

  // Like Reference(), but the dollars are captured so a shift keeps them
  // as they were written.
  [GeneratedRegex(
      @"(?<![A-Za-z0-9_.$])(?:(?<sheet>'(?:[^']|'')+'|[A-Za-z_À-ɏ][\w.À-ɏ]*)!)?"
      + @"(?<c1d>\$?)(?<c1>[A-Za-z]{1,3})(?<r1d>\$?)(?<r1>\d+)"
      + @"(?::(?<c2d>\$?)(?<c2>[A-Za-z]{1,3})(?<r2d>\$?)(?<r2>\d+))?"
      + @"(?![\w(])"
  )]
  private static partial Regex ShiftReference();

  /// <summary>
  /// Reads the letters as bijective base 26, ignoring case: AB gives 1 * 26 + 2 = 28.
  /// </summary>
  private static int ColumnNumber(string letters) {
    int result = 0;

    foreach (char c in letters.ToUpperInvariant()) {
      result = result * 26 + (c - 'A' + 1);
    }

    return result;
  }

  /// <summary>
  /// An odd count of double quotes before index means the position lies inside a string literal; a
  /// doubled quote toggles twice, so text after it stays inside.
  /// </summary>
  private static bool InsideString(string formula, int index) {
    bool inside = false;

    for (int i = 0; i < index; i++) {
      if (formula[i] == '"') {
        inside = !inside;
      }
    }

    return inside;
  }

  // An A1-style cell or range reference with an optional sheet prefix,
  // quoted or unquoted (accented letters allowed in the sheet name).
  [GeneratedRegex(
      @"(?<![A-Za-z0-9_.$])"
      + @"(?:(?<sheet>'(?:[^']|'')+'|[A-Za-z_À-ɏ][\w.À-ɏ]*)!)?"
      + @"\$?(?<c1>[A-Za-z]{1,3})\$?(?<r1>\d+)"
      + @"(?::\$?(?<c2>[A-Za-z]{1,3})\$?(?<r2>\d+))?"
      + @"(?![\w(])"
  )]
  private static partial Regex Reference();
}
