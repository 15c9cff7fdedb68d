using System.Windows.Media;
using ClosedXML.Excel;

namespace Zenmetix.App.Modules.Spreadsheet;

/// <summary>
/// Excel colours as WPF colours: RGB, indexed and theme colours (with their tint). Null when the
/// colour is unset or cannot be resolved, so callers fall back to their own default.
/// </summary>
public static class SheetColors
{
    // One frozen brush per colour, shared by every cell that uses it.
    private static readonly Dictionary<Color, SolidColorBrush> Brushes = new();

    public static Brush? Brush(XLColor? c, XLWorkbook wb)
    {
        if (Resolve(c, wb) is not { } color) return null;
        lock (Brushes)
        {
            if (!Brushes.TryGetValue(color, out var brush))
            {
                brush = new SolidColorBrush(color);
                brush.Freeze();
                Brushes[color] = brush;
            }
            return brush;
        }
    }

    public static Color? Resolve(XLColor? c, XLWorkbook wb)
    {
        if (c is null || !c.HasValue) return null;
        try
        {
            System.Drawing.Color rgb;
            var tint = 0d;
            switch (c.ColorType)
            {
                case XLColorType.Theme:
                    rgb = wb.Theme.ResolveThemeColor(c.ThemeColor).Color;
                    tint = c.ThemeTint;
                    break;
                case XLColorType.Indexed:
                    // 64 and 65 are the system foreground and background: no colour of their own.
                    if (c.Indexed >= 64) return null;
                    rgb = c.Color;
                    break;
                default:
                    rgb = c.Color;
                    break;
            }
            if (rgb.IsEmpty) return null;
            return Color.FromRgb(Tint(rgb.R, tint), Tint(rgb.G, tint), Tint(rgb.B, tint));
        }
        catch (Exception ex) when (ex is InvalidOperationException or ArgumentException or KeyNotFoundException or NullReferenceException)
        {
            return null;
        }
    }

    /// <summary>Negative tint darkens towards black, positive lightens towards white.</summary>
    private static byte Tint(byte channel, double tint) => tint switch
    {
        < 0 => (byte)Math.Round(channel * (1 + tint)),
        > 0 => (byte)Math.Round(channel + (255 - channel) * tint),
        _ => channel
    };
}
