using System.Windows;

namespace Zenmetix.App.Modules.Presentation.Render;

/// <summary>
/// Büyütme/küçültme dikdörtgeni tüketirse boş dikdörtgen yerine özgün konumu,
/// en az 1 birimlik boyutla döndürür.
/// </summary>
internal static class RectExtensions
{
    /// <summary>
    /// Inflating an empty or negative-sized Rect would yield Rect.Empty, so the original position
    /// is kept with each side at least 1 unit; a 0x5 rect shrunk by 3 gives 1x5 at the same origin.
    /// </summary>
    public static Rect InflateNonEmpty(this Rect r, double dx, double dy)
    {
        var t = r;
        t.Inflate(dx, dy);
        if (t.IsEmpty || t.Width < 0 || t.Height < 0)
            return new Rect(r.X, r.Y, Math.Max(1, r.Width), Math.Max(1, r.Height));
        return t;
    }
}
