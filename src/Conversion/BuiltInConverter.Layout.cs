using UglyToad.PdfPig.Content;

namespace Zenmetix.App.Modules.Conversion;

public sealed partial class BuiltInConverter
{
    /// <summary>
    /// Bir sayfanın kelimelerini satırlara, satırları da paragraf ve tablo öğelerine ayırır.
    /// Kararlar yalnızca kelimelerin sayfadaki konumuna dayanır.
    /// </summary>
    internal static partial class Layout
    {
        /// <summary>
        /// Aynı satırda kelimeler arasında punto boyunun bu katından fazla boşluk varsa
        /// iki ayrı sütun sayılır, birlikte akıtılmaz.
        /// </summary>
        private const double ColumnGapEm = 1.5;

        /// <summary>
        /// Baseline and size come from the first letter only; callers must pass words with at least
        /// one letter.
        /// </summary>
        private static double BaselineOf(Word w) => w.Letters[0].StartBaseLine.Y;

        /// <summary>
        /// Letters with no point size fall back to the box height, never below 1.
        /// </summary>
        private static double SizeOf(Word w) =>
            w.Letters[0].PointSize > 0 ? w.Letters[0].PointSize : Math.Max(1, w.BoundingBox.Height);

        /// <summary>
        /// Kelimeler taban çizgisine göre yukarıdan aşağıya (PDF'te y yukarı doğru artar),
        /// aynı taban çizgisindekiler soldan sağa sıralanır. Taban çizgisi punto boyunun
        /// %35'inden fazla değişince yeni satır başlar.
        /// </summary>
        public static List<Line> BuildLines(List<Word> words)
        {
            var lines = new List<Line>();
            var current = new List<Word>();
            double baseline = 0;
            double size = 0;

            // Descending baseline gives top-to-bottom order because PDF y grows upward.
            foreach (var word in words
                .OrderByDescending(BaselineOf)
                .ThenBy(w => w.BoundingBox.Left))
            {
                double b = BaselineOf(word);
                double s = SizeOf(word);
                // The tolerance uses the larger of the line's starting size and this word's size,
                // so 10 pt text allows 3.5 pt drift.
                if (current.Count > 0 && Math.Abs(b - baseline) > Math.Max(size, s) * 0.35)
                {
                    lines.Add(MakeLine(current));
                    current = [];
                }
                if (current.Count == 0)
                {
                    // The line's baseline is fixed by its first word and does not drift with later
                    // words.
                    baseline = b;
                    size = s;
                }
                current.Add(word);
            }
            if (current.Count > 0)
            {
                lines.Add(MakeLine(current));
            }
            return lines;
        }

        private static Line MakeLine(List<Word> words)
        {
            // Words are re-sorted by left edge, since words inside the tolerance may arrive out of
            // x order.
            words.Sort((a, b) => a.BoundingBox.Left.CompareTo(b.BoundingBox.Left));

            // Eşik, satırdaki baskın punto boyuna (karakter sayısına göre) dayanır.
            double size = words
                .GroupBy(w => Math.Round(SizeOf(w) * 2) / 2)
                .OrderByDescending(g => g.Sum(w => w.Text.Length))
                .First().Key;

            var segments = new List<Segment> { new([words[0]]) };
            var current = segments;
            for (int i = 1; i < words.Count; i++)
            {
                // Gaps wider than 1.5 em split segments: 15 pt at 10 pt size.
                if (words[i].BoundingBox.Left - words[i - 1].BoundingBox.Right
                    > size * ColumnGapEm)
                {
                    // Sütun arası: yeni öbek başlar.
                    current.Add(new Segment([words[i]]));
                }
                else
                {
                    current[^1].Words.Add(words[i]);
                }
            }

            return new Line(segments, BaselineOf(words[0]),
                words.Max(w => w.BoundingBox.Top),
                words.Min(w => w.BoundingBox.Bottom),
                size);
        }

        /// <summary>Satırların kapladığı yatay alan; satır yoksa sayfanın tamamı.</summary>
        public static Area TextArea(List<Line> lines, double pageWidth) => lines.Count == 0
            ? new Area(0, pageWidth)
            : new Area(
                lines.Min(l => l.Left), lines.Max(l => l.Right));

        /// <summary>
        /// Aynı sayıda ve hizalı öbekten oluşan, birbirine yakın en az iki ardışık satır
        /// tablo olur; kalan satırlar paragraflara toplanır.
        /// </summary>
        public static List<Item> Group(List<Line> lines, Area area)
        {
            var items = new List<Item>();
            int i = 0;
            while (i < lines.Count)
            {
                // A table needs at least two segments per row and at least two consecutive
                // matching rows.
                if (lines[i].Segments.Count >= 2)
                {
                    int end = i + 1;
                    while (end < lines.Count)
                    {
                        var a = lines[end - 1];
                        var b = lines[end];
                        // Rows are compared against the table's first row, not the previous one,
                        // so alignment cannot drift gradually.
                        if (b.Segments.Count != lines[i].Segments.Count ||
                            !ColumnsAligned(lines[i], b) ||
                            a.Baseline - b.Baseline >= lines[i].Size * 3) break;
                        end++;
                    }
                    if (end - i >= 2)
                    {
                        items.Add(new TableItem(lines.GetRange(i, end - i)));
                        i = end;
                        continue;
                    }
                }

                // A line that fails the table test always starts a paragraph, so the loop always
                // advances.
                var paragraph = new List<Line> { lines[i++] };
                while (i < lines.Count && !StartsNewParagraph(paragraph[^1], lines[i], area))
                {
                    paragraph.Add(lines[i++]);
                }
                items.Add(new ParagraphItem(paragraph));
            }
            return items;
        }

        private static bool ColumnsAligned(Line a, Line b)
        {
            for (int i = 0; i < a.Segments.Count; i++)
            {
                var ca = a.Segments[i];
                var cb = b.Segments[i];
                // 20 pt tolerance, absolute and not scaled by font size.
                bool leftAligned = Math.Abs(ca.Left - cb.Left) < 20;
                bool rightAligned = Math.Abs(ca.Right - cb.Right) < 20;
                // Ortaya hizalı sütunlar (ör. kısa sayılar) merkezden eşleşir.
                bool centerAligned = Math.Abs((ca.Left + ca.Right) / 2 - (cb.Left + cb.Right) / 2) < 20;
                if (!leftAligned && !rightAligned && !centerAligned)
                {
                    return false;
                }
            }
            return true;
        }

        private static bool StartsNewParagraph(Line previous, Line next, Area area)
        {
            // && binds tighter than ||, so the first condition is a single-segment line followed
            // by a multi-segment one.
            return next.Segments.Count >= 2 && previous.Segments.Count == 1 ||
                   previous.Baseline - next.Baseline > previous.Size * 1.6 ||
                   Math.Abs(previous.Size - next.Size) >= 1 ||
                   previous.AllBold != next.AllBold ||
                   previous.Right < area.Right - previous.Size * 4 || // kısa kalan satır paragrafı bitirir
                   next.Left > previous.Left + next.Size * ColumnGapEm ||
                   ListMarker().IsMatch(next.FirstText);
        }

        /// <summary>Madde işareti ile başlayan satır yeni paragraf açar.</summary>
        [System.Text.RegularExpressions.GeneratedRegex(@"^([•●▪◦■□➢►\-–—*]|\d{1,3}[.)]|[a-zA-Z][.)])$")]
        private static partial System.Text.RegularExpressions.Regex ListMarker();

        /// <summary>Bir satırda aynı sütuna düşen ardışık kelimeler.</summary>
        internal sealed class Segment(List<Word> words)
        {
            public List<Word> Words { get; } = words;
            public double Left => Words[0].BoundingBox.Left;
            public double Right => Words[^1].BoundingBox.Right;
        }

        /// <summary>Aynı taban çizgisindeki kelimeler; sütun aralarından öbeklere bölünür.</summary>
        internal sealed class Line(List<Segment> segments, double baseline, double top, double bottom, double size)
        {
            public List<Segment> Segments { get; } = segments;
            public double Baseline { get; } = baseline;
            public double Top { get; } = top;
            public double Bottom { get; } = bottom;
            public double Size { get; } = size;
            public double Left => Segments[0].Left;
            public double Right => Segments[^1].Right;

            public IEnumerable<Word> Words => Segments.SelectMany(s => s.Words);
            public bool AllBold => Words.All(w => RunStyle.From(w).Bold);
            public string FirstText => Segments[0].Words[0].Text;
        }

        /// <summary>Sayfadaki bir öğe (paragraf ya da tablo); Top üst kenarıdır.</summary>
        internal abstract record Item(double Top);
        /// <summary>
        /// Top comes from the first line; Group never builds an empty item.
        /// </summary>
        internal sealed record ParagraphItem(List<Line> Lines) : Item(Lines[0].Top);
        internal sealed record TableItem(List<Line> Rows) : Item(Rows[0].Top);

        internal readonly record struct Area(double Left, double Right)
        {
            public double Width => Right - Left;
            public double Center => (Left + Right) / 2;
        }
    }
}
