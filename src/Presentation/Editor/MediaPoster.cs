using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Zenmetix.App.Modules.Presentation.Editor;

/// <summary>Eklenen video ya da ses için kapak resmi: geçici bir PNG ve doğal boyutu (piksel). Dosyayı çağıran siler.</summary>
public static class MediaPoster
{
    /// <summary>Videonun ilk saniyesinden bir kare; açılamazsa 16:9 siyah kare.</summary>
    public static async Task<(string PosterPng, Size Natural)> Video(string path)
    {
        var player = new MediaPlayer { IsMuted = true, ScrubbingEnabled = true };
        var opened = new TaskCompletionSource<bool>();
        player.MediaOpened += (_, _) => opened.TrySetResult(true);
        player.MediaFailed += (_, _) => opened.TrySetResult(false);
        try
        {
            player.Open(new Uri(path, UriKind.Absolute));
            var ready = await Task.WhenAny(opened.Task, Task.Delay(8000)) == opened.Task && opened.Task.Result;
            int width = ready ? player.NaturalVideoWidth : 0, height = ready ? player.NaturalVideoHeight : 0;
            if (width <= 0 || height <= 0) return (Save(Blank(1280, 720)), new Size(1280, 720));
            // Pausing after a seek shows the frame; a short wait lets the decoder deliver it.
            player.Pause();
            player.Position = TimeSpan.FromSeconds(player.NaturalDuration.HasTimeSpan && player.NaturalDuration.TimeSpan.TotalSeconds < 2 ? 0 : 1);
            await Task.Delay(400);
            var visual = new DrawingVisual();
            using (var dc = visual.RenderOpen())
                dc.DrawVideo(player, new Rect(0, 0, width, height));
            var bitmap = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
            bitmap.Render(visual);
            return (Save(bitmap), new Size(width, height));
        }
        finally { player.Close(); }
    }

    /// <summary>Hoparlör simgesi.</summary>
    public static (string PosterPng, Size Natural) Audio()
    {
        const int size = 96;
        var visual = new DrawingVisual();
        using (var dc = visual.RenderOpen())
        {
            dc.DrawRoundedRectangle(Ribbon.Frozen(Color.FromRgb(0xF3, 0xF3, 0xF3)), null, new Rect(0, 0, size, size), 12, 12);
            var glyph = new FormattedText("\uE767", CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
                new Typeface(Ribbon.Icons, FontStyles.Normal, FontWeights.Normal, FontStretches.Normal), 60, Ribbon.Accent, 1.0);
            dc.DrawText(glyph, new Point((size - glyph.Width) / 2, (size - glyph.Height) / 2));
        }
        var bitmap = new RenderTargetBitmap(size, size, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(visual);
        return (Save(bitmap), new Size(size, size));
    }

    private static BitmapSource Blank(int width, int height)
    {
        var visual = new DrawingVisual();
        using (var dc = visual.RenderOpen())
            dc.DrawRectangle(Brushes.Black, null, new Rect(0, 0, width, height));
        var bitmap = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(visual);
        return bitmap;
    }

    private static string Save(BitmapSource image)
    {
        var file = Path.Combine(Path.GetTempPath(), $"zenmetix-kapak-{Guid.NewGuid():N}.png");
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(image));
        using var stream = File.Create(file);
        encoder.Save(stream);
        return file;
    }
}
