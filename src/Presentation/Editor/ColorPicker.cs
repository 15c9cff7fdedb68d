/*
 * Opens a popup colour palette below an anchor element and reports the choice through a single
 * callback. Each theme cell pairs a scheme name with a luminance pair from one of three tint lists
 * and builds a scheme-colour element, and the optional resolver is used only to paint that swatch.
 * The standard row and the custom dialog produce RGB elements instead. Swatches, the none button
 * and the dialog all close the popup before calling back, and the none button reports two nulls.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Xml.Linq;
using Zenmetix.App.Modules.Presentation.Model;
using Zenmetix.App.Modules.Presentation.Render;

namespace Zenmetix.App.Modules.Presentation.Editor;

/// <summary>
/// PowerPoint'in renk seçicisi: "Tema renkleri" (başlığın altındaki tonlarla birlikte),
/// "Standart renkler", "Renksiz" ve "Diğer renkler…". Seçim tema adına
/// (<c>schemeClr</c>) verilir; sunum teması değişince renk de değişir. Standart renkler
/// sabit sRGB olduğundan aynen kalır.
/// </summary>
public static class ColorPicker
{
    /// <summary>Tema renkleri ızgarasındaki 10 sütun (slaytlardaki olağan sırayla).</summary>
    private static readonly string[] SchemeNames =
        ["bg1", "tx1", "bg2", "tx2", "accent1", "accent2", "accent3", "accent4", "accent5", "accent6"];

    /// <summary>Açık renk sütunlarının tonları.</summary>
    private static readonly (int? Lum, int? Off)[] LightTints =
        [(null, null), (95000, null), (85000, null), (75000, null), (65000, null), (50000, null)];

    /// <summary>Koyu renk sütunlarının tonları.</summary>
    private static readonly (int? Lum, int? Off)[] DarkTints =
    [
        (null, null), (50000, 50000), (65000, 35000), (75000, 25000), (85000, 15000), (95000, 5000),
    ];

    /// <summary>Vurgu sütunlarının tonları.</summary>
    private static readonly (int? Lum, int? Off)[] AccentTints =
        [(null, null), (20000, 80000), (40000, 60000), (60000, 40000), (75000, null), (50000, null)];

    /// <summary>
    /// Ten fixed sRGB colours that fill the single 10-column standard row; each becomes an RGB
    /// element when picked.
    /// </summary>
    private static readonly System.Windows.Media.Color[] Standard =
    [
        System.Windows.Media.Color.FromRgb(0xC0, 0x00, 0x00),
        System.Windows.Media.Color.FromRgb(0xFF, 0x00, 0x00),
        System.Windows.Media.Color.FromRgb(0xFF, 0xC0, 0x00),
        System.Windows.Media.Color.FromRgb(0xFF, 0xFF, 0x00),
        System.Windows.Media.Color.FromRgb(0x92, 0xD0, 0x50),
        System.Windows.Media.Color.FromRgb(0x00, 0xB0, 0x50),
        System.Windows.Media.Color.FromRgb(0x00, 0xB0, 0xF0),
        System.Windows.Media.Color.FromRgb(0x00, 0x70, 0xC0),
        System.Windows.Media.Color.FromRgb(0x00, 0x20, 0x60),
        System.Windows.Media.Color.FromRgb(0x70, 0x30, 0xA0),
    ];

    public static void Show(FrameworkElement anchor, ColorResolver? colors, string noneText,
        Action<XElement?, System.Windows.Media.Color?> picked)
    {
        // With StaysOpen false, a click outside closes the popup without calling the callback.
        Popup popup = new()
        {
            PlacementTarget = anchor,
            Placement = PlacementMode.Bottom,
            StaysOpen = false,
            AllowsTransparency = true,
        };

        // Shared by the theme and standard swatches, this closes the popup before the caller's
        // callback runs.
        void Pick(XElement? element, System.Windows.Media.Color? color)
        {
            popup.IsOpen = false;
            picked(element, color);
        }

        StackPanel panel = new() { Margin = new Thickness(8) };
        panel.Children.Add(Header("Tema Renkleri"));

        // The grid is filled row by row, so with 10 columns each row is one tint level and each
        // column one scheme name: columns 0 and 2 use the light list, columns 1 and 3 the dark
        // list, and columns 4 to 9 the accent list.
        UniformGrid theme = new() { Columns = 10 };
        for (int tint = 0; tint < 6; tint++)
        {
            for (int name = 0; name < 10; name++)
            {
                string scheme = SchemeNames[name];
                (int? Lum, int? Off) shade = name is 0 or 2
                    ? LightTints[tint]
                    : name is 1 or 3 ? DarkTints[tint] : AccentTints[tint];
                if (name is 0 or 2 && tint == 0)
                {
                    shade = (null, null);
                }

                // The Lum and Off pair is passed through unchanged; for example, accent1 in row 1
                // gets 20000 and 80000.
                XElement element = ShapeOps.Scheme(scheme, shade.Lum, shade.Off);
                // Without a resolver every theme swatch is gray, and gray is also the colour
                // reported when one is picked.
                System.Windows.Media.Color color = colors?.Resolve(element, null) ?? Colors.Gray;
                // A 4-pixel gap under the first row separates the base colours from their tints.
                double gap = tint == 0 ? 4 : 0;
                // Tooltip examples: accent3 in row 2 reads "Vurgu 3, daha açık", tx1 in row 2
                // reads "Metin 1, ton", and row 0 shows the name alone. Since element and color
                // are declared inside the loop body, each lambda captures the values of its own
                // cell.
                theme.Children.Add(Swatch(color, Display(scheme)
                    + (tint == 0 ? "" : tint <= 3 && name >= 4 ? ", daha açık" : ", ton"),
                    () => Pick(element, color), gap));
            }
        }

        panel.Children.Add(theme);

        panel.Children.Add(Header("Standart Renkler"));
        UniformGrid standard = new() { Columns = 10 };
        foreach (System.Windows.Media.Color color in Standard)
        {
            // The tooltip shows the colour as '#' plus six upper-case hex digits, and foreach
            // gives each lambda its own color.
            standard.Children.Add(Swatch(color, $"#{color.R:X2}{color.G:X2}{color.B:X2}",
                () => Pick(ShapeOps.Rgb(color), color), 0));
        }

        panel.Children.Add(standard);

        Button none = new()
        {
            Content = noneText,
            Margin = new Thickness(0, 8, 0, 0),
            Padding = new Thickness(6, 3, 6, 3),
            HorizontalContentAlignment = System.Windows.HorizontalAlignment.Left,
            Background = Brushes.White,
            BorderBrush = Ribbon.Line,
        };
        // The none button reports null for both the element and the colour, and the caller
        // supplies its label as noneText.
        none.Click += (_, _) => { popup.IsOpen = false; picked(null, null); };
        panel.Children.Add(none);

        Button custom = new()
        {
            Content = "Diğer renkler…",
            Margin = new Thickness(0, 4, 0, 0),
            Padding = new Thickness(6, 3, 6, 3),
            HorizontalContentAlignment = System.Windows.HorizontalAlignment.Left,
            Background = Brushes.White,
            BorderBrush = Ribbon.Line,
        };
        custom.Click += (_, _) =>
        {
            // The popup closes before the modal dialog opens, and cancelling the dialog leaves the
            // callback uncalled.
            popup.IsOpen = false;
            using System.Windows.Forms.ColorDialog dialog = new() { FullOpen = true, AnyColor = true };
            if (dialog.ShowDialog() != System.Windows.Forms.DialogResult.OK)
            {
                return;
            }

            // Only the red, green and blue channels are copied, so the reported colour is always
            // fully opaque.
            System.Windows.Media.Color color = System.Windows.Media.Color.FromRgb(
                dialog.Color.R, dialog.Color.G, dialog.Color.B);
            picked(ShapeOps.Rgb(color), color);
        };
        panel.Children.Add(custom);

        popup.Child = new Border
        {
            Background = Brushes.White,
            BorderBrush = Ribbon.Line,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(4),
            Child = panel,
        };
        popup.IsOpen = true;
    }

    private static TextBlock Header(string text) => new()
    {
        Text = text,
        FontWeight = FontWeights.SemiBold,
        FontSize = 12,
        Margin = new Thickness(0, 4, 0, 4),
    };

    /// <summary>Tema adının okunaklı biçimi (PowerPoint'in açıklama kutucuğundaki gibi).</summary>
    private static string Display(string scheme) => scheme switch
    {
        "bg1" => "Arka plan 1",
        "tx1" => "Metin 1",
        "bg2" => "Arka plan 2",
        "tx2" => "Metin 2",
        _ => "Vurgu " + scheme[^1],
    };

    /// <summary>
    /// Builds an 18 by 15 swatch whose bottom margin grows by gapBelow; hovering turns the border
    /// dark orange until the mouse leaves.
    /// </summary>
    private static FrameworkElement Swatch(System.Windows.Media.Color color, string tip,
        Action click, double gapBelow)
    {
        Border border = new()
        {
            Width = 18,
            Height = 15,
            Margin = new Thickness(1.5, 0.5, 1.5, 0.5 + gapBelow),
            Background = Ribbon.Frozen(color),
            BorderBrush = Ribbon.Line,
            BorderThickness = new Thickness(1),
            Cursor = Cursors.Hand,
            ToolTip = tip,
        };
        // Picking happens when the left button is released over the swatch.
        border.MouseLeftButtonUp += (_, _) => click();
        border.MouseEnter += (_, _) => border.BorderBrush = Brushes.DarkOrange;
        border.MouseLeave += (_, _) => border.BorderBrush = Ribbon.Line;
        return border;
    }
}
