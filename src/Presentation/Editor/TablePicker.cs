/*
 * Builds an 8-row by 10-column hover grid under a caption. Hovering a cell highlights the block
 * from the top-left corner to that cell and rewrites the caption. Releasing the left button on a
 * cell reports its row and column counts to the picked callback, and leaving the panel clears the
 * highlight.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace Zenmetix.App.Modules.Presentation.Editor;

/// <summary>Tablo ekle menüsündeki ızgara: fareyle satır × sütun seçilir, tıklanınca tablo eklenir.</summary>
public sealed class TablePicker : StackPanel
{
    private const int MaxRows = 8, MaxCols = 10;
    private readonly Rectangle[,] _cells = new Rectangle[MaxRows, MaxCols];
    private readonly TextBlock _label = new() { Text = "Tablo ekle", Margin = new Thickness(0, 0, 0, 4) };

    public TablePicker(Action<int, int> picked)
    {
        Children.Add(_label);
        var grid = new UniformGrid(MaxRows, MaxCols);
        for (int r = 0; r < MaxRows; r++)
            for (int c = 0; c < MaxCols; c++)
            {
                // The loop indices are copied for each cell, because handlers capturing r and c
                // would all see the loops' final values; cell r = 2, c = 4 reports 3 rows and 5
                // columns.
                int rows = r + 1, cols = c + 1;
                var cell = new Rectangle { Width = 16, Height = 16, Margin = new Thickness(1), Stroke = Ribbon.Line, Fill = Brushes.White };
                cell.MouseEnter += (_, _) => Highlight(rows, cols);
                // Marking the event handled stops it from bubbling past the cell.
                cell.MouseLeftButtonUp += (_, e) => { e.Handled = true; picked(rows, cols); };
                _cells[r, c] = cell;
                grid.Children.Add(cell);
            }
        Children.Add(grid);
        MouseLeave += (_, _) => Highlight(0, 0);
    }

    private void Highlight(int rows, int cols)
    {
        _label.Text = rows == 0 ? "Tablo ekle" : $"{cols} × {rows} Tablo";
        for (int r = 0; r < MaxRows; r++)
            for (int c = 0; c < MaxCols; c++)
            {
                bool on = r < rows && c < cols;
                _cells[r, c].Fill = on ? Ribbon.Frozen(Color.FromRgb(0xF6, 0xD8, 0xCF)) : Brushes.White;
                _cells[r, c].Stroke = on ? Ribbon.Accent : Ribbon.Line;
            }
    }

    private sealed class UniformGrid : System.Windows.Controls.Primitives.UniformGrid
    {
        public UniformGrid(int rows, int columns) { Rows = rows; Columns = columns; }
    }
}
