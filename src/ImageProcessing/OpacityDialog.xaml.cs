/*
 * Modal dialog that previews the image beside an opacity slider. Percent returns the slider value
 * truncated to an int, and OK sets DialogResult to true, which closes the dialog.
 */
using System.Windows;
using System.Windows.Media.Imaging;

namespace Zenmetix.App.Modules.ImageProcessing;

public partial class OpacityDialog : Window
{
    public OpacityDialog(BitmapSource image)
    {
        InitializeComponent();
        Preview.Source = image;
        Loaded += (_, _) => OpacitySlider.Focus();
    }

    public int Percent => (int)OpacitySlider.Value;

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = true;
    }
}
