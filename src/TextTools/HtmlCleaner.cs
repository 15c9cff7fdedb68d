/*
 * Detects HTML and turns pasted HTML into plain text that keeps line, list and table structure.
 * Clean runs a fixed regex pipeline: hidden content goes first, structural tags become newlines,
 * bullets or tabs, the remaining tags are dropped, and then entities are decoded and whitespace is
 * tidied per line.
 */
using System.Net;
using System.Text.RegularExpressions;

namespace Zenmetix.App.Modules.TextTools;

/// <summary>
/// Metinde HTML etiketi olup olmadığını denetler ve yapıştırılan HTML'i
/// satır ve liste yapısı korunarak düz metne dönüştürür.
/// </summary>
public static partial class HtmlCleaner
{
    /// <summary>
    /// Metinde bir HTML etiketi, yorum başlangıcı, DOCTYPE bildirimi ya da
    /// tanınan bir HTML varlığı olup olmadığını sezer.
    /// </summary>
    public static bool ContainsHtml(string text) =>
        TagPattern().IsMatch(text)
        || EntityPattern().IsMatch(text);

    public static string Clean(string html)
    {
        // Folds CRLF and lone CR into LF so the later split on '\n' sees every line.
        var text = html.Replace("\r\n", "\n").Replace('\r', '\n');

        // 1. Görünmeyen blokları ve etiketleri ayıkla.
        text = Comments().Replace(text, "");
        // Drops script, style and similar blocks with their contents; if TagPattern ran first,
        // only the tags would go and their code would leak into the text.
        text = HiddenBlocks().Replace(text, "");
        text = LineBreaks().Replace(text, "\n");
        text = ListItems().Replace(text, "\n• ");
        // A closing cell becomes a tab, so "<td>a</td><td>b</td>" gives "a\tb\t"; the trailing tab
        // is trimmed per line later.
        text = Cells().Replace(text, "\t");
        text = Blocks().Replace(text, "\n");
        text = TagPattern().Replace(text, "");

        // 2. Varlıkları çöz, sonra boşlukları düzelt.
        text = WebUtility.HtmlDecode(text).Replace('\u00A0', ' ');

        // Per line, space runs collapse to one space, then a tab with its neighbouring spaces
        // becomes one tab: "a  \t  b" → "a \t b" → "a\tb".
        var lines = text
            .Split('\n')
            .Select(line => Tabs().Replace(Spaces().Replace(line, " "), "\t").Trim([' ', '\t']));
        text = string.Join("\n", lines);
        text = ManyBlankLines().Replace(text, "\n\n");
        // Pulls a bullet onto text left on the following line: "<li><p>x</p>" ends up as "•\nx"
        // after trimming, which becomes "• x".
        text = BulletGap().Replace(text, "• ");
        return text.Trim('\n', ' ').Replace("\n", Environment.NewLine);
    }

    [GeneratedRegex(@"<\s*/?\s*[a-zA-Z][a-zA-Z0-9-]*(\s[^<>]*)?/?\s*>|<!--|<!DOCTYPE[^>]*>", RegexOptions.IgnoreCase)]
    private static partial Regex TagPattern();

    [GeneratedRegex(@"&(#\d{1,7}|#x[0-9a-fA-F]{1,6}|[a-zA-Z][a-zA-Z0-9]{1,31});")]
    private static partial Regex EntityPattern();

    [GeneratedRegex(@"<!--.*?-->", RegexOptions.Singleline)]
    private static partial Regex Comments();

    [GeneratedRegex(@"<\s*(script|style|head|noscript|template|svg)\b[^>]*>.*?<\s*/\s*\1\s*>", RegexOptions.Singleline | RegexOptions.IgnoreCase)]
    private static partial Regex HiddenBlocks();

    [GeneratedRegex(@"<\s*br\s*/?\s*>", RegexOptions.IgnoreCase)]
    private static partial Regex LineBreaks();

    [GeneratedRegex(@"<\s*li\b[^>]*>", RegexOptions.IgnoreCase)]
    private static partial Regex ListItems();

    [GeneratedRegex(@"<\s*/\s*(td|th)\s*>", RegexOptions.IgnoreCase)]
    private static partial Regex Cells();

    [GeneratedRegex(@"<\s*/?\s*(p|div|h[1-6]|tr|table|thead|tbody|tfoot|ul|ol|blockquote|section|article|header|footer|nav|aside|main|pre|hr|dl|dt|dd|figure|figcaption|address|form|fieldset|title)\b[^>]*>", RegexOptions.IgnoreCase)]
    private static partial Regex Blocks();

    [GeneratedRegex(@"[ \f\v]+")]
    private static partial Regex Spaces();

    [GeneratedRegex(@" ?\t[ \t]*")]
    private static partial Regex Tabs();

    [GeneratedRegex(@"\n{3,}")]
    private static partial Regex ManyBlankLines();

    [GeneratedRegex(@"• *\n+ *")]
    private static partial Regex BulletGap();
}
