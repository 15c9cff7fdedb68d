/*
 * Builds WPF DataGrid views over a DataTable and exports a table's default view to CSV or Excel.
 * Create adds one text column per DataColumn, each bound by column name through CellConverter,
 * which renders values in invariant formats and shows DBNull as a grey italic "NULL". While a cell
 * is being edited, CellColumn swaps in a converter that knows whether the cell started out null.
 * ConvertBack turns the edited text into the column's type through Parse, which tries the
 * invariant and tr-TR cultures in an order picked from the text's separators. Both exporters walk
 * table.DefaultView, so its sort and row filter decide which rows are written and in what order.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Controls;
using ClosedXML.Excel;

namespace Zenmetix.App.Modules.Database
{
    public static class ResultGrid
    {
        /// <summary>
        /// Each brush is frozen so that one instance can be shared by every column style and grid.
        /// </summary>
        private static readonly Brush NullBrush = Frozen(Color.FromRgb(160, 160, 160));
        private static readonly Brush Grid = Frozen(Color.FromRgb(228, 228, 228));

        private static SolidColorBrush Frozen(Color color) { var b = new SolidColorBrush(color); b.Freeze(); return b; }

        /// <summary>
        /// editable turns on editing and row adding and deleting; columns named in readOnlyColumns
        /// stay locked even when editable, and a null set locks none.
        /// </summary>
        public static DataGrid Create(DataTable table, bool editable, IReadOnlySet<string>? readOnlyColumns = null)
        {
            var grid = new DataGrid
            {
                AutoGenerateColumns = false,
                IsReadOnly = !editable,
                CanUserAddRows = editable,
                CanUserDeleteRows = editable,
                CanUserReorderColumns = true,
                CanUserSortColumns = true,
                SelectionUnit = DataGridSelectionUnit.CellOrRowHeader,
                SelectionMode = DataGridSelectionMode.Extended,
                HeadersVisibility = DataGridHeadersVisibility.All,
                GridLinesVisibility = DataGridGridLinesVisibility.All,
                HorizontalGridLinesBrush = Grid, VerticalGridLinesBrush = Grid,
                RowHeaderWidth = 14,
                FontFamily = new FontFamily("Segoe UI"), FontSize = 13,
                BorderThickness = new Thickness(0),
                Background = System.Windows.Media.Brushes.White,

                EnableRowVirtualization = true, EnableColumnVirtualization = true,
                ClipboardCopyMode = DataGridClipboardCopyMode.IncludeHeader,
            };
            // Recycling reuses row containers while scrolling, so cell appearance has to follow
            // the bound value, as the null trigger below does.
            VirtualizingPanel.SetVirtualizationMode(grid, VirtualizationMode.Recycling);

            foreach (DataColumn col in table.Columns)
            {
                var converter = new CellConverter(col);
                // Passing the column name as a path parameter to the "[(0)]" indexer reads the
                // DataRowView by name, so names with spaces, dots or brackets need no escaping.
                var binding = new Binding
                {
                    Path = new PropertyPath("[(0)]", col.ColumnName),
                    Converter = converter,
                    UpdateSourceTrigger = UpdateSourceTrigger.LostFocus,
                };

                var style = new Style(typeof(TextBlock));
                style.Setters.Add(new Setter(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis));
                // MaxHeight together with ellipsis trimming keeps multi-line values from making
                // rows taller than 40.
                style.Setters.Add(new Setter(FrameworkElement.MaxHeightProperty, 40.0));
                style.Setters.Add(new Setter(TextBlock.PaddingProperty, new Thickness(3, 0, 3, 0)));
                if (IsNumeric(col.DataType)) style.Setters.Add(new Setter(TextBlock.TextAlignmentProperty, TextAlignment.Right));
                // The trigger binds the same value through IsNullConverter, so a real DBNull shows
                // grey italic while a stored string "NULL" shows in normal text.
                var nullTrigger = new DataTrigger { Binding = new Binding { Path = new PropertyPath("[(0)]", col.ColumnName), Converter = IsNullConverter.Instance }, Value = true };
                nullTrigger.Setters.Add(new Setter(TextBlock.ForegroundProperty, NullBrush));
                nullTrigger.Setters.Add(new Setter(TextBlock.FontStyleProperty, FontStyles.Italic));
                style.Triggers.Add(nullTrigger);

                grid.Columns.Add(new CellColumn(col)
                {
                    Header = col.ColumnName,
                    Binding = binding,
                    ElementStyle = style,
                    SortMemberPath = col.ColumnName,
                    IsReadOnly = readOnlyColumns?.Contains(col.ColumnName) ?? false,
                    MaxWidth = 600,
                });
            }

            grid.ItemsSource = table.DefaultView;
            return grid;
        }

        private sealed class CellColumn : DataGridTextColumn
        {
            private readonly DataColumn _column;
            public CellColumn(DataColumn column) { _column = column; }

            /// <summary>
            /// Replaces the column's editing binding so that its converter knows whether the cell
            /// was null before editing began.
            /// </summary>
            protected override FrameworkElement GenerateEditingElement(DataGridCell cell, object dataItem)
            {
                var box = (TextBox)base.GenerateEditingElement(cell, dataItem);
                // Any item that is not a DataRowView is treated as null.
                var wasNull = dataItem is not DataRowView row || row[_column.ColumnName] is DBNull;
                // In editing mode Convert yields "" for null, so the editor opens empty instead of
                // holding the word NULL.
                BindingOperations.SetBinding(box, TextBox.TextProperty,
                    new Binding
                    {
                        Path = new PropertyPath("[(0)]", _column.ColumnName),
                        Converter = new CellConverter(_column, editing: true, wasNull),
                        UpdateSourceTrigger = UpdateSourceTrigger.LostFocus,
                    });
                return box;
            }
        }

        public sealed class CellConverter : IValueConverter
        {
            private readonly DataColumn _column;
            private readonly bool _editing;
            private readonly bool _wasNull;

            public CellConverter(DataColumn column, bool editing = false, bool wasNull = false)
            {
                _column = column; _editing = editing; _wasNull = wasNull;
            }

            public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
            {
                // In the editing converter, null becomes an empty string; in the display converter
                // it becomes the text "NULL".
                if (value is DBNull or null) return _editing ? "" : "NULL";
                // Formats are culture-independent: a decimal 1234.5 always shows "1234.5", and FFF
                // drops trailing zeros of the fraction.
                return value switch
                {
                    DateTime d => d.ToString("yyyy-MM-dd HH:mm:ss.FFF", CultureInfo.InvariantCulture),
                    DateTimeOffset d => d.ToString("yyyy-MM-dd HH:mm:ss.FFF zzz", CultureInfo.InvariantCulture),
                    IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
                    _ => value.ToString() ?? "",
                };
            }

            public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
            {
                var text = value as string ?? "";
                // Typing "NULL" always stores DBNull, even in a string column. Empty text stores
                // DBNull for non-string columns, and for a string column only when the cell was
                // null before editing, so clearing a non-empty string stores "".
                if (text == "NULL" || (text.Length == 0 && (_column.DataType != typeof(string) || _wasNull)))
                    return DBNull.Value;
                return Parse(text, _column.DataType);
            }
        }

        private sealed class IsNullConverter : IValueConverter
        {
            public static readonly IsNullConverter Instance = new();
            public object Convert(object? v, Type t, object? p, CultureInfo c) => v is DBNull or null;
            public object ConvertBack(object? v, Type t, object? p, CultureInfo c) => Binding.DoNothing;
        }

        private static bool IsNumeric(Type type) =>
            type == typeof(int) || type == typeof(long) || type == typeof(short) || type == typeof(byte)
            || type == typeof(decimal) || type == typeof(double) || type == typeof(float)
            || type == typeof(uint) || type == typeof(ulong) || type == typeof(ushort) || type == typeof(sbyte);

        /// <summary>
        /// Parsing runs up to two passes, one per culture; a FormatException or OverflowException
        /// moves on to the next culture, and only the failure of both raises the final error.
        /// </summary>
        public static object Parse(string text, Type type)
        {
            // Strings are returned unchanged, with no trimming.
            if (type == typeof(string)) return text;
            var tr = CultureInfo.GetCultureInfo("tr-TR");
            // Düzenleme kültürü: tarih/sayı TR formatında ("24.05.2026 09:30"), ama metin tutarlıysa anlaşılır.
            var dottedDate = (type == typeof(DateTime) || type == typeof(DateTimeOffset)) && text.IndexOf('.') >= 0 && (text.IndexOf(':') < 0 || text.IndexOf('.') < text.IndexOf(':'));
            // tr-TR goes first for a dotted date or when the last comma comes after the last dot:
            // "1.234,5" parses in tr-TR as 1234.5, while "1,234.5" and "42" try invariant first.
            foreach (var culture in dottedDate || text.LastIndexOf(',') > text.LastIndexOf('.') ? new[] { tr, CultureInfo.InvariantCulture } : new[] { CultureInfo.InvariantCulture, tr })
            {
                try
                {
                    if (type == typeof(bool))
                    {
                        // 1, true or evet in the listed spellings give true, and 0, false or hayır
                        // give false; any other text falls to bool.Parse, whose FormatException is
                        // caught like the others.
                        var truthy = text is "1" or "true" or "True" or "TRUE" or "evet";
                        return truthy ? true : text is not ("0" or "false" or "False" or "FALSE" or "hayır") && bool.Parse(text);
                    }
                    // Guid parsing ignores culture, so the second pass fails the same way as the
                    // first.
                    if (type == typeof(Guid)) return Guid.Parse(text);
                    if (type == typeof(DateTime)) return DateTime.Parse(text, culture);
                    if (type == typeof(DateTimeOffset)) return DateTimeOffset.Parse(text, culture);
                    if (type == typeof(TimeSpan)) return TimeSpan.Parse(text, culture);
                    // Numbers and other convertible types rely on the culture for separators;
                    // exceptions other than the two caught ones propagate to the caller.
                    return Convert.ChangeType(text, type, culture);
                }
                catch (FormatException) { continue; }
                catch (OverflowException) { continue; }
            }
            throw new FormatException($"\"{text}\" bu sütun için geçerli bir değer değil ({type.Name}).");
        }

        // =====================================================================
        // Dışa aktarma
        // =====================================================================

        public static void ExportCsv(DataTable table, string path)
        {
            // The header row comes first, and fields are joined with ';' so that the comma stays
            // free as the decimal separator in the tr-TR values.
            var sb = new StringBuilder();
            sb.AppendJoin(';', table.Columns.Cast<DataColumn>().Select(c => Csv(c.ColumnName))).Append("\r\n");
            var tr = CultureInfo.GetCultureInfo("tr-TR");
            foreach (DataRowView drv in table.DefaultView)
            {
                // DBNull is written as an empty field, dates in day.month.year order and
                // formattable values in tr-TR, so 1234.5 becomes "1234,5"; every field passes
                // through Csv.
                sb.AppendJoin(';', drv.Row.ItemArray!.Select(v => Csv(v switch
                {
                    DBNull or null => "",
                    DateTime d => d.ToString("dd.MM.yyyy HH:mm:ss", tr),
                    IFormattable f => f.ToString(null, tr),
                    _ => v.ToString() ?? "",
                }))).Append("\r\n");
            }
            // The UTF8Encoding(true) argument writes a byte order mark at the start of the file.
            File.WriteAllText(path, sb.ToString(), new UTF8Encoding(true));
        }

        public static void ExportXlsx(DataTable table, string path, string sheetName = "Sonuç")
        {
            using var wb = new XLWorkbook();
            // Excel caps sheet names at 31 characters, so longer names are cut.
            var ws = wb.AddWorksheet(sheetName.Length > 31 ? sheetName[..31] : sheetName);
            // ClosedXML indexes from 1, so row 1 holds the headers and data starts at row 2.
            for (var c = 0; c < table.Columns.Count; c++) ws.Cell(1, c + 1).Value = table.Columns[c].ColumnName;

            var row = 2;
            foreach (DataRowView drv in table.DefaultView)
            {
                var values = drv.Row.ItemArray!;
                for (var c = 0; c < values.Length; c++)
                {
                    var cell = ws.Cell(row, c + 1);
                    // Null leaves the cell empty, and a date whose time is exactly midnight gets a
                    // date-only format.
                    switch (values[c])
                    {
                        case DBNull or null: break;
                        case DateTime d:
                            cell.Value = d;
                            cell.Style.DateFormat.Format = d.TimeOfDay == TimeSpan.Zero ? "dd.MM.yyyy" : "dd.MM.yyyy HH:mm:ss";
                            break;
                        case bool b: cell.Value = b; break;
                        case byte or short or int or long or float or double or decimal or sbyte or ushort or uint or ulong:
                            // Every numeric type is written as a double.
                            cell.Value = Convert.ToDouble(values[c], CultureInfo.InvariantCulture); break;
                        // Any other type, such as Guid or TimeSpan, is written as its ToString
                        // text.
                        default: cell.Value = values[c]?.ToString() ?? ""; break;
                    }
                }
                row++;
            }
            // Math.Max keeps the header range valid when the table has no columns.
            var used = ws.Range(1, 1, 1, Math.Max(1, table.Columns.Count));
            used.Style.Font.Bold = true;
            used.Style.Fill.BackgroundColor = XLColor.FromHtml("#F2F2F2");
            // row ends one past the last data row, so row - 1 bounds the filter; with no data rows
            // it covers only the header.
            if (table.Columns.Count > 0) ws.Range(1, 1, Math.Max(1, row - 1), table.Columns.Count).SetAutoFilter();
            ws.SheetView.FreezeRows(1);
            // Widths are measured over the first 200 rows at most and held between 6 and 60.
            ws.Columns(1, Math.Max(1, table.Columns.Count)).AdjustToContents(1, Math.Min(row, 200), 6, 60);
            wb.SaveAs(path);
        }

        /// <summary>
        /// Fields containing ';', a quote or a line break are wrapped in quotes with inner quotes
        /// doubled, so a"b becomes "a""b"; a comma alone needs no quoting.
        /// </summary>
        internal static string Csv(string s) => s.IndexOfAny(new[] { ';', '"', '\n', '\r' }) < 0 ? s : "\"" + s.Replace("\"", "\"\"") + "\"";
    }
}
