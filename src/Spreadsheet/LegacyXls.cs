using System.Data;
using System.IO;
using System.Text;
using ClosedXML.Excel;
using ExcelDataReader;

namespace Zenmetix.App.Modules.Spreadsheet;

/// <summary>
/// .xls (BIFF) reader. ClosedXML only opens .xlsx, so a legacy workbook is
/// read into a new workbook with its values (a formula shows its last
/// calculated result), number formats, horizontal alignment, indents, row
/// heights, column widths and merged ranges.
/// </summary>
public static class LegacyXls
{
    /// <summary>
    /// Shown after import: values only, formulas as last results, no colours or fonts, saved as
    /// .xlsx.
    /// </summary>
    public const string Notice = "Bu eski Excel kitabı (.xls) değerleriyle açıldı: formüller son hesaplanan sonuçlarıyla, renk ve yazı tipleri olmadan geldi. Kaydederken .xlsx olarak kaydedilir.";

    public static XLWorkbook Read(string path)
    {
        byte[] bytes;
        // The whole file is read up front with sharing open to writers and deleters, so a workbook
        // open in another program can still be imported.
        using (var fileStream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
        {
            bytes = new byte[fileStream.Length];
            fileStream.ReadExactly(bytes);
        }

        var workbook = new XLWorkbook();
        try
        {
            using var stream = new MemoryStream(bytes);
            // Windows-1254 is the fallback when the file names no code page; on .NET this needs
            // the code-pages encoding provider to be registered.
            using var reader = ExcelReaderFactory.CreateReader(stream, new ExcelReaderConfiguration
            {
                FallbackEncoding = Encoding.GetEncoding(1254),
            });
            do
            {
                var worksheet = workbook.AddWorksheet(UniqueName(workbook, reader.Name));
                var rowIndex = 0;
                while (reader.Read())
                {
                    rowIndex++;
                    // Only heights more than half a point from 15 are set, so rows at the default
                    // height stay unset.
                    if (reader.RowHeight is > 0 and var height && Math.Abs(height - 15) > 0.5)
                    {
                        worksheet.Row(rowIndex).Height = height;
                    }

                    for (var columnIndex = 0; columnIndex < reader.FieldCount; columnIndex++)
                    {
                        var value = reader.GetValue(columnIndex);
                        if (value is null)
                        {
                            continue;
                        }

                        var cell = worksheet.Cell(rowIndex, columnIndex + 1);
                        cell.Value = value switch
                        {
                            double d => (XLCellValue)d,
                            int i => (XLCellValue)i,
                            bool b => (XLCellValue)b,
                            DateTime date => (XLCellValue)date,
                            TimeSpan time => (XLCellValue)time.TotalDays,
                            _ => (XLCellValue)value.ToString()!,
                        };

                        var format = reader.GetNumberFormatString(columnIndex);
                        // "General" is already the default; "@" is written as built-in format 49
                        // (text) rather than as a custom string.
                        if (!string.IsNullOrEmpty(format) && format != "General" && format != "@")
                        {
                            cell.Style.NumberFormat.Format = format;
                        }
                        else if (format == "@")
                        {
                            cell.Style.NumberFormat.NumberFormatId = 49;
                        }

                        // ExcelDataReader 3.6.0, the served version, has no GetCellStyle.
#if EXCELDATAREADER_CELL_STYLE
                        var style = reader.GetCellStyle(columnIndex);
                        if (style.HorizontalAlignment != ExcelDataReader.HorizontalAlignment.General)
                        {
                            cell.Style.Alignment.Horizontal = style.HorizontalAlignment switch
                            {
                                ExcelDataReader.HorizontalAlignment.Centered => XLAlignmentHorizontalValues.Center,
                                ExcelDataReader.HorizontalAlignment.Right => XLAlignmentHorizontalValues.Right,
                                ExcelDataReader.HorizontalAlignment.Justified => XLAlignmentHorizontalValues.Justify,
                                _ => XLAlignmentHorizontalValues.Left,
                            };
                        }

                        if (style.IndentLevel > 0)
                        {
                            cell.Style.Alignment.Indent = style.IndentLevel;
                        }
#endif
                    }
                }

                // FieldCount here is that of the sheet just read, so only columns that held fields
                // get widths.
                for (var columnIndex = 0; columnIndex < reader.FieldCount; columnIndex++)
                {
                    // Widths within 0.1 of 8.43 are taken as default and left unset.
                    if (reader.GetColumnWidth(columnIndex) is > 0 and var width
                        && Math.Abs(width - 8.43) > 0.1)
                    {
                        worksheet.Column(columnIndex + 1).Width = width;
                    }
                }

                foreach (var merge in reader.MergeCells ?? Array.Empty<CellRange>())
                {
                    // The reader's bounds are 0-based; ClosedXML's are 1-based.
                    worksheet.Range(merge.FromRow + 1, merge.FromColumn + 1,
                        merge.ToRow + 1, merge.ToColumn + 1).Merge();
                }
            }
            while (reader.NextResult());
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            workbook.Dispose();
            throw new InvalidDataException("Eski Excel kitabı (.xls) açılamadı: dosya bozuk ya da parola korumalı olabilir. Excel'de .xlsx olarak kaydedip yeniden deneyin.", ex);
        }

        // A workbook needs at least one sheet.
        if (workbook.Worksheets.Count == 0)
        {
            workbook.AddWorksheet("Sayfa1");
        }

        return workbook;
    }

    private static string UniqueName(XLWorkbook workbook, string? name)
    {
        // Characters not allowed in sheet names are dropped, and leading or trailing apostrophes
        // trimmed; an empty result falls back to "Sayfa".
        var baseName = new string((name ?? "Sayfa").Where(ch => ch is not ('*' or '?' or '/' or '\\' or '[' or ']' or ':')).ToArray());
        baseName = baseName.Trim('\'');
        if (baseName.Length == 0)
        {
            baseName = "Sayfa";
        }

        // Sheet names are limited to 31 characters.
        if (baseName.Length > 31)
        {
            baseName = baseName[..31];
        }

        var candidate = baseName;
        var suffix = 2;
        while (workbook.Worksheets.Any(w => w.Name.Equals(candidate, StringComparison.OrdinalIgnoreCase)))
        {
            // The base is cut to 28 so that a space and a suffix fit in 31 for suffixes up to 99;
            // e.g. a second "Sayfa" becomes "Sayfa 2". Names are compared case-insensitively.
            candidate = $"{baseName[..Math.Min(baseName.Length, 28)]} {suffix}";
            suffix++;
        }

        return candidate;
    }
}
