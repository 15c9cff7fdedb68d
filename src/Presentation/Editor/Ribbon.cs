using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace Zenmetix.App.Modules.Presentation.Editor;

/// <summary>Sunum düzenleyicisinin şerit yapı taşları: sekmeler, gruplar, büyük/küçük düğmeler, açılır menüler ve ortak fırçalar.</summary>
public static class Ribbon
{
    public static readonly SolidColorBrush Accent = Frozen(Color.FromRgb(0xB7, 0x47, 0x2A));
    public static readonly SolidColorBrush Back = Frozen(Color.FromRgb(0xF3, 0xF3, 0xF3));
    public static readonly SolidColorBrush Line = Frozen(Color.FromRgb(0xD6, 0xD6, 0xD6));
    public static readonly SolidColorBrush Muted = Frozen(Color.FromRgb(0x6B, 0x6B, 0x6B));
    public static readonly SolidColorBrush Hover = Frozen(Color.FromRgb(0xE5, 0xE5, 0xE5));

    /// <summary>Simge yazı tipi (Segoe MDL2 / Fluent simgeleri).</summary>
    public static readonly FontFamily Icons = new("Segoe Fluent Icons, Segoe MDL2 Assets");

    public static SolidColorBrush Frozen(Color color) => Render.TextRenderer.Frozen(color);

    /// <summary>Şerit sekmeleri; başlıklar TextBlock'tur (sekme adıyla aranır).</summary>
    public static TabControl Tabs(IReadOnlyList<(string Header, UIElement Content)> tabs)
    {
        var control = new TabControl { Background = Back, BorderThickness = new Thickness(0, 0, 0, 1), BorderBrush = Line, Padding = new Thickness(0) };
        foreach (var (header, content) in tabs)
            control.Items.Add(new TabItem
            {
                Header = new TextBlock { Text = header, Margin = new Thickness(6, 1, 6, 1) },
                Content = content,
            });
        control.SelectedIndex = tabs.Count > 1 ? 1 : 0;
        return control;
    }

    /// <summary>Bir sekmenin içeriği: grupları yan yana dizen, taşınca kayan şerit.</summary>
    public static UIElement Strip(params UIElement?[] groups)
    {
        var panel = new StackPanel { Orientation = Orientation.Horizontal, Height = 96 };
        foreach (var g in groups.OfType<UIElement>()) panel.Children.Add(g);
        return new ScrollViewer
        {
            Content = panel,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Background = Back,
        };
    }

    /// <summary>Başlığı altta, sağında ayırıcı çizgi olan düğme grubu.</summary>
    public static UIElement Group(string title, params UIElement?[] items)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Top };
        foreach (var item in items.OfType<UIElement>()) row.Children.Add(item);
        var dock = new DockPanel { Margin = new Thickness(4, 2, 4, 0) };
        var caption = new TextBlock { Text = title, FontSize = 11, Foreground = Muted, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 2, 0, 2) };
        DockPanel.SetDock(caption, Dock.Bottom);
        dock.Children.Add(caption);
        dock.Children.Add(row);
        return new Border { Child = dock, BorderBrush = Line, BorderThickness = new Thickness(0, 0, 1, 0), Padding = new Thickness(2, 0, 2, 0) };
    }

    public static UIElement Column(params UIElement?[] items)
    {
        var panel = new StackPanel { Orientation = Orientation.Vertical, VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(2, 0, 2, 0) };
        foreach (var item in items.OfType<UIElement>()) panel.Children.Add(item);
        return panel;
    }

    public static UIElement Row(params UIElement?[] items)
    {
        var panel = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 1, 0, 1) };
        foreach (var item in items.OfType<UIElement>()) panel.Children.Add(item);
        return panel;
    }

    /// <summary>Simge üstte, etiket altta büyük düğme. Simge bir glif dizesi ya da hazır bir öğedir.</summary>
    public static Button Large(object icon, string label, string tip, Action click)
    {
        var content = new StackPanel { Orientation = Orientation.Vertical };
        var glyph = Glyph(icon, 24);
        if (glyph is FrameworkElement fe) fe.HorizontalAlignment = HorizontalAlignment.Center;
        content.Children.Add(glyph);
        content.Children.Add(new TextBlock
        {
            Text = label, FontSize = 11, TextAlignment = TextAlignment.Center, TextWrapping = TextWrapping.Wrap,
            MaxWidth = 70, Margin = new Thickness(0, 3, 0, 0),
        });
        return Plain(content, tip, click, new Thickness(4, 3, 4, 3), 48);
    }

    /// <summary>Simgesi solda, etiketi (varsa) sağda küçük düğme.</summary>
    public static Button Small(object icon, string? label, string tip, Action click)
    {
        var content = new StackPanel { Orientation = Orientation.Horizontal };
        content.Children.Add(Glyph(icon, 14));
        if (!string.IsNullOrEmpty(label))
            content.Children.Add(new TextBlock { Text = label, FontSize = 12, Margin = new Thickness(5, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center });
        return Plain(content, tip, click, new Thickness(4, 2, 4, 2), 0);
    }

    /// <summary>Basılı kalabilen küçük simge düğmesi (kalın, italik…).</summary>
    public static ToggleButton Toggle(string glyph, string tip, Action click)
    {
        var button = new ToggleButton
        {
            Content = Glyph(glyph, 14), ToolTip = tip, Padding = new Thickness(4, 2, 4, 2), Margin = new Thickness(1),
            Background = Brushes.Transparent, BorderThickness = new Thickness(0), Focusable = false,
        };
        button.Click += (_, _) => click();
        return button;
    }

    /// <summary>Düğmeye her tıklanışta yeniden kurulan bir menü bağlar ve aynı düğmeyi döndürür.</summary>
    public static Button Menu(Button button, Func<ContextMenu> menu)
    {
        button.Click += (_, _) =>
        {
            var m = menu();
            m.PlacementTarget = button;
            m.Placement = PlacementMode.Bottom;
            m.IsOpen = true;
        };
        return button;
    }

    public static MenuItem Item(string header, Action click, string? glyph = null, string? inputGesture = null)
    {
        var item = new MenuItem { Header = header, InputGestureText = inputGesture ?? "" };
        if (glyph != null) item.Icon = new TextBlock { Text = glyph, FontFamily = Icons, FontSize = 14 };
        item.Click += (_, _) => click();
        return item;
    }

    private static UIElement Glyph(object icon, double size) => icon as UIElement
        ?? new TextBlock { Text = icon?.ToString() ?? "", FontFamily = Icons, FontSize = size, VerticalAlignment = VerticalAlignment.Center };

    private static Button Plain(UIElement content, string tip, Action click, Thickness padding, double minWidth)
    {
        var button = new Button
        {
            Content = content, ToolTip = tip, Padding = padding, Margin = new Thickness(1), MinWidth = minWidth,
            Background = Brushes.Transparent, BorderThickness = new Thickness(0), Focusable = false,
            VerticalAlignment = VerticalAlignment.Top, Cursor = System.Windows.Input.Cursors.Hand,
        };
        button.Click += (_, _) => click();
        return button;
    }
}
