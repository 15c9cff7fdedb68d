/*
 * Dialog that collects new pixel dimensions. When keep-ratio is checked, editing either box
 * rewrites the other from the original aspect ratio, and _syncing stops that write from triggering
 * the reverse sync. OK accepts only whole numbers from 1 to MaxSize in both boxes, exposes them
 * through NewWidth and NewHeight, and otherwise warns and keeps the dialog open.
 */
using System.Windows;
using System.Windows.Controls;

namespace Zenmetix.App.Modules.ImageProcessing;

public partial class ResizeDialog : Window
{
    private const int MaxSize = 20000;
    private readonly int _originalWidth;
    private readonly int _originalHeight;
    private bool _syncing;

    public ResizeDialog(int width, int height)
    {
        InitializeComponent();
        _originalWidth = width;
        _originalHeight = height;
        CurrentSizeText.Text = $"Mevcut boyut: {width} × {height} px";
        // The flag is raised around the initial text assignments so their TextChanged events do
        // not run Sync.
        _syncing = true;
        WidthBox.Text = width.ToString();
        HeightBox.Text = height.ToString();
        _syncing = false;
        Loaded += (_, _) =>
        {
            WidthBox.Focus();
            WidthBox.SelectAll();
        };
    }

    public int NewWidth { get; private set; }
    public int NewHeight { get; private set; }

    private void WidthBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        // The ratio is always taken from the original size, not from the last typed values, so
        // repeated edits do not drift.
        Sync(WidthBox, HeightBox, (double)_originalHeight / _originalWidth);
    }

    private void HeightBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        Sync(HeightBox, WidthBox, (double)_originalWidth / _originalHeight);
    }

    private void Sync(TextBox source, TextBox target, double ratio)
    {
        // Text that is empty, non-numeric or not positive leaves the other box unchanged.
        if (_syncing || KeepRatioBox.IsChecked != true || !int.TryParse(source.Text, out int value) || value <= 0)
        {
            return;
        }

        _syncing = true;
        // For example, 1920×1080 with a width of 1000 gives 562.5, which Math.Round's default
        // to-even rounding makes 562. Math.Max(1) keeps very small results at 1.
        target.Text = Math.Max(1, (int)Math.Round(value * ratio)).ToString();
        _syncing = false;
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        if (!TryParseSize(WidthBox.Text, out int width) || !TryParseSize(HeightBox.Text, out int height))
        {
            MessageBox.Show(this, $"Geni\u015Flik ve y\u00FCkseklik 1 ile {MaxSize} aras\u0131nda bir tam say\u0131 olmal\u0131d\u0131r.",
                "Ge\u00E7ersiz boyut", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        NewWidth = width;
        NewHeight = height;
        DialogResult = true;
    }

    private static bool TryParseSize(string text, out int value)
    {
        // Values from 1 to MaxSize, that is 20000, pass.
        return int.TryParse(text, out value) && value >= 1 && value <= MaxSize;
    }
}
