using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;
using System.Windows;
using Windows.Globalization;
using Windows.Graphics.Imaging;
using Windows.Media.Ocr;
using Windows.Storage.Streams;

namespace Zenmetix.App.Modules.PdfTools
{
    /// <summary>One recognized word: its text and position as a fraction of the page (0–1), so it
    /// can be laid over the rendered image at any zoom, plus a reading-order line number.</summary>
    public sealed record OcrWord(string Text, Rect Box, int Line = 0);

    /// <summary>
    /// Text out of images — for scans and photographs, which have no text layer for the normal
    /// extraction to read. Runs on Windows' own recognizer, so it is free and needs no models.
    /// </summary>
    public static class PdfOcr
    {
        /// <summary>
        /// The recognizer is installed per Windows language pack, so a Turkish document wants the
        /// Turkish one — falls back to the system's languages when that pack isn't there.
        /// </summary>
        public static OcrEngine? Engine() =>
            OcrEngine.TryCreateFromLanguage(new Language("tr")) ?? OcrEngine.TryCreateFromUserProfileLanguages();

        public static string LanguageName(OcrEngine engine) => engine.RecognizerLanguage.DisplayName;

        /// <summary>Recognizes one page, returning every word with its position.</summary>
        public static async Task<List<OcrWord>> RecognizeAsync(OcrEngine engine, PdfSource source, int index)
        {
            // Rendered bigger than normal — recognition reads small type better up close. Very
            // large pages are capped so the bitmap stays a manageable size.
            var pageSize = source.PageSize(index);
            // 300 pixels per inch: a 612-point page gives 2550 pixels; results are held between
            // 800 and 4000.
            int width = (int)Math.Clamp(pageSize.Width / 72d * 300, 800, 4000);

            using SoftwareBitmap bitmap = await source.RenderForOcrAsync(index, width);

            var result = await engine.RecognizeAsync(bitmap);
            // Boxes are divided by the bitmap's actual size, not the requested width, since the
            // render may have been capped.
            double w = bitmap.PixelWidth, h = bitmap.PixelHeight;

            var words = new List<OcrWord>();
            int line = 0;
            foreach (var l in result.Lines)
            {
                // Line numbers start at 1, so words left at the record's default 0 are apart from
                // recognized lines.
                line++;
                foreach (var word in l.Words)
                {
                    var b = word.BoundingRect;
                    // Dividing by pixel size turns the box into page fractions, so a word at x
                    // 1275 on a 2550-wide bitmap lands at 0.5.
                    words.Add(new OcrWord(word.Text, new Rect(b.X / w, b.Y / h, b.Width / w, b.Height / h), line));
                }
            }
            return words;
        }

        /// <summary>Words back into reading order — one line of text per recognized line.</summary>
        public static string ToText(IEnumerable<OcrWord> words)
        {
            // Grouping keeps the order in which each line number first appears, so words must
            // arrive in reading order; an empty list gives an empty string.
            return string.Join(Environment.NewLine,
                words
                    .GroupBy(w => w.Line)
                    .Select(g => string.Join(" ", g.Select(w => w.Text))));
        }
    }
}
