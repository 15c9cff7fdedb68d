using ClosedXML.Excel;

namespace Zenmetix.App.Modules.Spreadsheet
{
    /// Aranan değeri içeren tek bir hücre. Sheet tutulur ki seçili sayfaya atlayınca
    /// tam orası bulunsun.
    public sealed record FoundCell(IXLWorksheet Sheet, int Row, int Column, string Value, string Formula)
    {
        public string SheetName => Sheet.Name;
        /// <summary>
        /// Built from the column letter plus the row number, e.g. column 3, row 12 gives C12 when
        /// ColumnLetter maps 3 to C.
        /// </summary>
        public string Address => SheetModel.ColumnLetter(Column) + Row;
    }
}
