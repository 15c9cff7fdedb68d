/*
 * Adds a private three-value HeaderPick enum to the SpreadsheetView partial class.
 */
using System.Windows;
using System.Windows.Controls;
using ClosedXML.Excel;

namespace Zenmetix.App.Modules.Spreadsheet
{
    public partial class SpreadsheetView : UserControl
    {
        private enum HeaderPick { None, Rows, Columns }
    }
}
