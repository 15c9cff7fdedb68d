using System.Windows;
using System.Windows.Controls;

namespace Zenmetix.App.Modules.Spreadsheet;

/// <summary>Tablo iletişim kutularının ortak parçaları: başlık, düğme satırı, etiketli satır.</summary>
internal static class DialogParts
{
    public static void Setup(Window window, string title, double width)
    {
        window.Title = title; window.Width = width; window.SizeToContent = SizeToContent.Height;
        window.ResizeMode = ResizeMode.NoResize; window.ShowInTaskbar = false;
        window.WindowStartupLocation = WindowStartupLocation.CenterOwner;
    }

    /// <summary>Tamam / İptal; onAccept false dönerse pencere açık kalır.</summary>
    public static StackPanel Buttons(Window window, Func<bool>? onAccept = null, params Button[] extra)
    {
        var ok = new Button { Content = "Tamam", Width = 80, IsDefault = true, Margin = new Thickness(8, 0, 0, 0) };
        var cancel = new Button { Content = "İptal", Width = 80, IsCancel = true, Margin = new Thickness(8, 0, 0, 0) };
        ok.Click += (_, _) => { if (onAccept?.Invoke() != false) window.DialogResult = true; };
        var panel = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 12, 0, 0) };
        foreach (var button in extra) { button.Margin = new Thickness(8, 0, 0, 0); panel.Children.Add(button); }
        panel.Children.Add(ok);
        panel.Children.Add(cancel);
        return panel;
    }

    public static FrameworkElement Row(string label, FrameworkElement field)
    {
        var grid = new Grid { Margin = new Thickness(0, 4, 0, 0) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(120) });
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        var text = new TextBlock { Text = label, VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(field, 1);
        grid.Children.Add(text);
        grid.Children.Add(field);
        return grid;
    }
}
