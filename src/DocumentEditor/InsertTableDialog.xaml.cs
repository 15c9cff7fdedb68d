/*
 * Modal dialog that reads a row and a column count and closes with a true result only when both
 * parse and fall in range.
 */
using System.Windows;

namespace Zenmetix.App.Modules.DocumentEditor;

public partial class InsertTableDialog : Window
{
    public int Rows { get; private set; }
    public int Columns { get; private set; }

    public InsertTableDialog()
    {
        InitializeComponent();
        Loaded += (_, _) => { RowsBox.Focus(); RowsBox.SelectAll(); };
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        // Rows must be 1–100 and columns 1–20; otherwise a warning appears, the dialog stays open
        // and Rows and Columns keep their previous values.
        if (!int.TryParse(RowsBox.Text, out int rows) || rows is < 1 or > 100
            || !int.TryParse(ColumnsBox.Text, out int columns) || columns is < 1 or > 20)
        {
            MessageBox.Show(this, "Satır 1–100, sütun 1–20 arasında olmalıdır.", "Geçersiz değer", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        Rows = rows;
        Columns = columns;
        DialogResult = true;
    }
}
