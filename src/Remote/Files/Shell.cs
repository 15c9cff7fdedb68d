using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Zenmetix.App.Modules.Remote.Files;

/// <summary>Dosya panellerinin ortak görünüm parçaları.</summary>
internal static class Shell
{
    public static readonly Brush Gray = Freeze(new SolidColorBrush(Color.FromRgb(0x6B, 0x6B, 0x6B)));
    public static readonly Brush Border = Freeze(new SolidColorBrush(Color.FromRgb(0xD0, 0xD0, 0xD0)));

    /// <summary>Boşken soluk bir ipucu gösteren yol kutusu.</summary>
    public static TextBox Field(string placeholder)
    {
        var hint = new VisualBrush(new TextBlock { Text = placeholder, Foreground = Gray, Margin = new Thickness(6, 0, 0, 0) })
        {
            AlignmentX = AlignmentX.Left,
            AlignmentY = AlignmentY.Center,
            Stretch = Stretch.None,
        };
        var box = new TextBox
        {
            Padding = new Thickness(6, 4, 6, 4),
            VerticalContentAlignment = VerticalAlignment.Center,
            ToolTip = placeholder,
            Background = hint,
        };
        box.TextChanged += (_, _) => box.Background = box.Text.Length == 0 ? hint : Brushes.White;
        return box;
    }

    private static Brush Freeze(Brush brush)
    {
        brush.Freeze();
        return brush;
    }
}
