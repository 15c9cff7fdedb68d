/*
 * Shared building blocks for the page setup, hyperlink and header/footer windows. The window setup
 * fixes the width while the height follows the content, and it returns the same window. The
 * OK/Cancel row can run an optional check before OK closes the dialog. The labelled row places a
 * caption in a fixed left column beside a field.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Zenmetix.App.Modules.DocumentEditor;

/// <summary>Sayfa düzeni / bağlantı / üst-alt bilgi pencerelerinin ortak parçaları.</summary>
internal static class DialogParts
{
    /// <summary>
    /// Returns the same window it was given. Because the height follows the content, each dialog
    /// only has to choose a width.
    /// </summary>
    public static Window Setup(Window window, string title, double width)
    {
        window.Title = title;
        window.Width = width;
        window.SizeToContent = SizeToContent.Height;
        window.ResizeMode = ResizeMode.NoResize;
        window.WindowStartupLocation = WindowStartupLocation.CenterOwner;
        window.ShowInTaskbar = false;
        return window;
    }

    /// <summary>
    /// The top margin of 10 separates each caption from the field above it, and the bottom margin
    /// of 4 keeps it close to its own field.
    /// </summary>
    public static TextBlock Label(string text) =>
        new() { Text = text, Margin = new Thickness(0, 10, 0, 4), Foreground = Brushes.DimGray, FontSize = 12 };

    /// <summary>Tamam / İptal düğmeleri; Tamam onaylanıp DialogResult = true yapar.</summary>
    public static StackPanel Buttons(Window window, Func<bool>? validate = null)
    {
        // IsDefault lets Enter trigger OK. When no validate function is given, the null check
        // counts as true, so OK always sets DialogResult.
        var ok = new Button { Content = "Tamam", Width = 90, IsDefault = true };
        ok.Click += (_, _) => { if (validate?.Invoke() ?? true) window.DialogResult = true; };
        // IsCancel lets Escape close the dialog as well as this button, which needs no Click
        // handler.
        var cancel = new Button { Content = "İptal", Width = 90, Margin = new Thickness(8, 0, 0, 0), IsCancel = true };

        return new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 16, 0, 0),
            Children = { ok, cancel },
        };
    }

    /// <summary>Etiketli satır: solda 120 piksellik etiket, sağda alan (tablo pencereleri).</summary>
    public static FrameworkElement Row(string label, FrameworkElement field)
    {
        // Column 0 is fixed at 120 so the fields of stacked rows line up. Column 1 has the default
        // star width and takes the rest.
        var grid = new Grid { Margin = new Thickness(0, 4, 0, 0) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(120) });
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        var text = new TextBlock { Text = label, VerticalAlignment = VerticalAlignment.Center };
        // The label keeps the default column 0, so only the field needs a column set.
        Grid.SetColumn(field, 1);
        grid.Children.Add(text);
        grid.Children.Add(field);
        return grid;
    }
}
