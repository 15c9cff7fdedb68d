using System.Globalization;
using System.Text.RegularExpressions;

namespace Zenmetix.App.Modules.TextTools;

/// <summary>Bir metnin sayımları: karakter, kelime, cümle, paragraf, satır sayısı ve okuma süresi.</summary>
/// <param name="Characters">Satır sonları hariç, boşluklar dâhil karakterler.</param>
/// <param name="CharactersNoSpaces">Boşluksuz karakterler.</param>
public sealed partial record TextStats(
    int Characters,
    int CharactersNoSpaces,
    int Words,
    int Sentences,
    int Paragraphs,
    int Lines)
{
    /// <summary>Dakikada 200 kelime okuyan bir okuyucu için okuma süresi.</summary>
    public TimeSpan ReadingTime => TimeSpan.FromMinutes(Words / 200.0);

    /// <summary>Dakikada 130 kelimelik tempoyla sesli okuma süresi.</summary>
    public TimeSpan SpeakingTime => TimeSpan.FromMinutes(Words / 130.0);

    /// <summary>
    /// <paramref name="text"/> için sayımları hesaplar; karakterleri metin öğesi
    /// (grafem) olarak sayar.
    /// </summary>
    public static TextStats Of(string text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return new TextStats(0, 0, 0, 0, 0, 0);
        }

        var normalized = text.Replace("\r\n", "\n").Replace('\r', '\n');

        // Line breaks are excluded from the character count. A character such as an emoji with a
        // modifier counts as one text element.
        int characters = new StringInfo(normalized.Replace("\n", "")).LengthInTextElements;
        int charactersNoSpaces = new StringInfo(WhiteSpace().Replace(normalized, "")).LengthInTextElements;
        int words = WordPattern().Count(normalized);
        // A terminator must follow a letter, digit or closing quote and be followed, after any
        // closing quotes, by whitespace or the end. So "3.5" and a lone "..." add no sentence.
        int sentences = SentenceEnd().Count(normalized);
        // A final sentence without a terminator still counts. For example, "Hi. There" gives 1
        // match + 1 = 2.
        if (words > 0 && !TrailingTerminator().IsMatch(normalized))
        {
            sentences++;
        }

        int paragraphs = ParagraphBreak().Split(normalized).Count(p => p.Trim().Length > 0);
        // A trailing newline adds an empty line, so "a\n" counts as 2 lines.
        int lines = normalized.Split('\n').Length;

        return new TextStats(characters, charactersNoSpaces, words, sentences, paragraphs, lines);
    }

    /// <summary>Süreyi <c>1 dk 25 sn</c> gibi okunabilir metin olarak biçimlendirir.</summary>
    public static string Duration(TimeSpan time)
    {
        // Rounded to whole seconds. For example, 85 s gives "1 dk 25 sn" and 120 s gives "2 dk".
        var seconds = (int)Math.Round(time.TotalSeconds);
        if (seconds == 0)
        {
            return "0 sn";
        }

        return seconds >= 60
            ? seconds % 60 == 0 ? $"{seconds / 60} dk" : $"{seconds / 60} dk {seconds % 60} sn"
            : $"{seconds} sn";
    }

    [GeneratedRegex(@"\s")]
    private static partial Regex WhiteSpace();

    [GeneratedRegex(@"\S*[\p{L}\p{N}]\S*")]
    private static partial Regex WordPattern();

    [GeneratedRegex(@"[\p{L}\p{N})""”’][.!?…]+[)""”’]*(?=\s|$)")]
    private static partial Regex SentenceEnd();

    [GeneratedRegex(@"[.!?…][)""”’]*\s*$")]
    private static partial Regex TrailingTerminator();

    [GeneratedRegex(@"\n\s*\n")]
    private static partial Regex ParagraphBreak();
}
