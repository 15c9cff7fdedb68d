/*
 * Converts the WPF message composer's FlowDocument to HTML for sending, and turns received
 * MimeMessage bodies into a display page, plain text or a reply/forward quote. Composition walks
 * the block tree recursively (paragraphs, lists, sections, image containers) and writes HTML with
 * inline styles. Each embedded image becomes an InlineImage that is added to the caller's list and
 * referenced by a cid: URL, so the caller must attach those images under the same Content-Id. For
 * reading, cid references are replaced by base64 data URLs and a head with charset, script policy
 * and base styles is injected. Plain-text and quote output strip tags with the generated regexes
 * below.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using MimeKit;
using MimeKit.Utils;
namespace Zenmetix.App.Modules.Mail;

/// <summary>
/// A paste image extracted from the editor: sent along as an inline attachment referenced
/// through a CID link in the body HTML.
/// </summary>
public sealed class InlineImage
{
    public InlineImage(byte[] data, string mimeType, string fileName)
    {
        Data = data;
        MimeType = mimeType;
        FileName = fileName;
        // Each instance gets a new message-id-style identifier when it is built, so two images
        // with identical bytes still get distinct cid references.
        ContentId = MimeUtils.GenerateMessageId("zenmetix.local");
    }

    public byte[] Data { get; }
    public string MimeType { get; }
    public string FileName { get; }
    public string ContentId { get; }

    /// <summary>
    /// Returns null when there is no bitmap; otherwise it encodes the image as a single-frame PNG
    /// whatever its source format was, so MimeType is always image/png here.
    /// </summary>
    public static InlineImage? FromBitmap(System.Windows.Media.Imaging.BitmapSource? bitmap)
    {
        if (bitmap is null)
            return null;
        var encoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
        encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(bitmap));
        using var ms = new MemoryStream();
        encoder.Save(ms);
        return new InlineImage(ms.ToArray(), "image/png", "resim.png");
    }
}

/// <summary>Conversions between HTML, plain text and WPF RichTextBox content.</summary>
public static partial class MailHtml
{
    /// <summary>Serializes the message composer document to HTML, collecting its images.</summary>
    public static string FromDocument(FlowDocument document, List<InlineImage> images)
    {
        var html = new StringBuilder(
            "<div style=\"font-family:Calibri,Segoe UI,Arial,sans-serif;font-size:11pt;color:#000\">");
        AppendBlocks(html, document.Blocks, images);
        html.Append("</div>");
        return html.ToString();
    }

    private static void AppendImage(StringBuilder html, System.Windows.Controls.Image image, List<InlineImage> images)
    {
        // The InlineImage cached in Tag is reused, so serializing the same document again keeps
        // the same ContentId and does not re-encode the bitmap.
        var img = image.Tag as InlineImage
            ?? InlineImage.FromBitmap(image.Source as System.Windows.Media.Imaging.BitmapSource);
        if (img is null)
            return;
        // Writing the cache back means FromDocument changes the image controls of the document it
        // serializes.
        image.Tag = img;
        images.Add(img);
        // A NaN Width means the image sizes itself, so the laid-out ActualWidth is used; for
        // example ActualWidth 320.7 gives width="320". An image that has not been laid out has
        // ActualWidth 0 and gets no width attribute.
        var width = double.IsNaN(image.Width) ? (int)image.ActualWidth : (int)image.Width;
        html.Append($"<img src=\"cid:{img.ContentId}\" alt=\"{WebUtility.HtmlEncode(img.FileName)}\"" +
            $"{(width > 0 ? $" width=\"{width}\"" : "")} style=\"max-width:100%;height:auto\">");
    }

    /// <summary>
    /// Recurses through Sections, so nested sections are flattened into one sequence of paragraphs.
    /// Block types not matched below, and containers holding anything other than an Image, produce
    /// no output.
    /// </summary>
    private static void AppendBlocks(StringBuilder html, BlockCollection blocks, List<InlineImage> images)
    {
        foreach (var block in blocks)
        {
            switch (block)
            {
                case Paragraph p:
                    // Left alignment and any other value map to an empty string, because left is
                    // already the HTML default.
                    var align = p.TextAlignment switch
                    {
                        TextAlignment.Center => "center",
                        TextAlignment.Right => "right",
                        TextAlignment.Justify => "justify",
                        _ => "",
                    };
                    html.Append(align.Length > 0
                        ? $"<p style=\"margin:0;text-align:{align}\">"
                        : "<p style=\"margin:0\">");
                    // The builder length is compared before and after, so a paragraph that writes
                    // nothing (no inlines, or only empty runs) gets a <br>; without it the empty
                    // <p> would collapse to zero height.
                    var before = html.Length;
                    AppendInlines(html, p.Inlines, images);
                    if (html.Length == before)
                        html.Append("<br>"); // keep empty lines
                    html.Append("</p>");
                    break;
                case List list:
                    AppendList(html, list, images);
                    break;
                case Section s:
                    AppendBlocks(html, s.Blocks, images);
                    break;
                case BlockUIContainer { Child: System.Windows.Controls.Image img }:
                    html.Append("<p style=\"margin:0\">");
                    AppendImage(html, img, images);
                    html.Append("</p>");
                    break;
            }
        }
    }

    private static void AppendList(StringBuilder html, List list, List<InlineImage> images)
    {
        // Only the four bullet styles produce <ul>; every other marker style, including None,
        // produces an ordered list.
        var ordered = list.MarkerStyle is not (TextMarkerStyle.Disc or TextMarkerStyle.Circle
            or TextMarkerStyle.Square or TextMarkerStyle.Box);
        html.Append(ordered ? "<ol style=\"margin:0 0 0 24px\">" : "<ul style=\"margin:0 0 0 24px\">");
        foreach (ListItem item in list.ListItems)
        {
            html.Append("<li>");
            // Only paragraphs and nested lists inside an item are written. Several paragraphs in
            // one item run together with no separator, and each nested list adds another 24px
            // indent.
            foreach (var block in item.Blocks)
            {
                if (block is Paragraph p)
                    AppendInlines(html, p.Inlines, images);
                else if (block is List nested)
                    AppendList(html, nested, images);
            }

            html.Append("</li>");
        }

        html.Append(ordered ? "</ol>" : "</ul>");
    }

    private static void AppendInlines(StringBuilder html, InlineCollection inlines, List<InlineImage> images)
    {
        foreach (var inline in inlines)
        {
            switch (inline)
            {
                // Empty runs are skipped so they add no empty spans, which also lets an all-empty
                // paragraph trigger the <br> above.
                case Run run when run.Text.Length > 0:
                    var styles = new List<string>();
                    // Compares OpenType weights against SemiBold (600), so SemiBold, Bold and
                    // heavier become bold, while Medium (500) does not.
                    if (run.FontWeight.ToOpenTypeWeight() >= FontWeights.SemiBold.ToOpenTypeWeight())
                        styles.Add("font-weight:bold");
                    if (run.FontStyle == FontStyles.Italic)
                        styles.Add("font-style:italic");
                    if (run.TextDecorations?.Any(d => d.Location == TextDecorationLocation.Underline) == true)
                        styles.Add("text-decoration:underline");
                    // Black is omitted as the default text color. Only the RGB channels are
                    // written, so alpha on the brush is dropped.
                    if (run.Foreground is SolidColorBrush fore && fore.Color != Colors.Black)
                        styles.Add($"color:#{fore.Color.R:X2}{fore.Color.G:X2}{fore.Color.B:X2}");
                    if (run.Background is SolidColorBrush back && back.Color.A > 0)
                        styles.Add($"background-color:#{back.Color.R:X2}{back.Color.G:X2}{back.Color.B:X2}");
                    // Tabs become em spaces so they survive HTML rendering.
                    var text = WebUtility.HtmlEncode(run.Text).Replace("\t", "&emsp;");
                    // A bare run is written as encoded text with no span wrapper.
                    html.Append(styles.Count > 0
                        ? $"<span style=\"{string.Join(';', styles)}\">{text}</span>"
                        : text);
                    break;
                case LineBreak:
                    html.Append("<br>");
                    break;
                // A Hyperlink without NavigateUri does not match here and falls to the Span case,
                // because Hyperlink derives from Span. It keeps its text but loses the link, so
                // this case must stay above the Span case.
                case Hyperlink link when link.NavigateUri is not null:
                    html.Append($"<a href=\"{WebUtility.HtmlEncode(link.NavigateUri.ToString())}\">");
                    AppendInlines(html, link.Inlines, images);
                    html.Append("</a>");
                    break;
                case InlineUIContainer { Child: System.Windows.Controls.Image img }:
                    AppendImage(html, img, images);
                    break;
                // Bold, Italic and similar elements are Spans whose formatting reaches their Runs
                // through WPF property inheritance, so recursing is enough to keep it.
                case Span span: // formatting spans and links without a target
                    AppendInlines(html, span.Inlines, images);
                    break;
            }
        }
    }

    /// <summary>Escapes plain text for HTML, preserving line breaks.</summary>
    public static string FromPlainText(string text)
        => string.Join("<br>", WebUtility.HtmlEncode(text.Replace("\r\n", "\n")).Split('\n'));

    /// <summary>Plain-text version of an HTML body (used for quoting).</summary>
    public static string ToPlainText(string html)
    {
        // Style and script elements are removed together with their contents first; otherwise Tags
        // would strip only the tags and leave CSS or JS text behind.
        var t = StyleOrScript().Replace(html, "");
        // Only closing block tags and <br> become newlines, so "<p>a</p><p>b</p>" becomes
        // "a\nb\n", which is trimmed to "a\nb".
        t = LineBreakTags().Replace(t, "\n");
        t = Tags().Replace(t, "");
        // Decoding comes after tag stripping so an encoded "&lt;b&gt;" in the text survives as
        // literal text instead of being removed as a tag.
        t = WebUtility.HtmlDecode(t);
        // Three or more newlines, with whitespace between them, collapse to a single blank line.
        t = ManyBlankLines().Replace(t, "\n\n");
        return t.Trim();
    }

    /// <summary>
    /// The string to use as a message's sender/recipient/Cc header: "Name &lt;address&gt;" when
    /// the display name needs no quoting, MimeKit's own formatting otherwise.
    /// </summary>
    public static string Display(InternetAddress address)
    {
        // A name containing any of these characters, or an empty name, falls back to MimeKit's
        // ToString. Groups and other address types also take that path.
        if (address is MailboxAddress mailbox && address.Name is { Length: > 0 } name
            && name.IndexOfAny(new[] { ',', ';', '"', '<', '>' }) < 0)
            return name + " <" + mailbox.Address + ">";
        return address.ToString();
    }

    /// <summary>The message's body as readable plain text (HTML's plain version otherwise).</summary>
    public static string TextOf(MimeMessage message)
        => message.TextBody ?? ToPlainText(message.HtmlBody ?? "");

    /// <summary>A full HTML document for the reader WebView2, with cid: images inlined as data URLs.</summary>
    public static string ForDisplay(MimeMessage message)
    {
        // A text-only body is encoded into a pre block with pre-wrap, so its line breaks show and
        // long lines still wrap.
        var html = message.HtmlBody
            ?? $"<pre style=\"font-family:Consolas,monospace;white-space:pre-wrap\">" +
               $"{WebUtility.HtmlEncode(message.TextBody ?? "")}</pre>";

        // Only parts that carry a Content-Id and have content can be the target of a cid link.
        foreach (var part in message.BodyParts.OfType<MimePart>()
                     .Where(p => !string.IsNullOrEmpty(p.ContentId) && p.Content is not null))
        {
            using var ms = new MemoryStream();
            // DecodeTo removes the transfer encoding, so the base64 in the data URL is made from
            // the raw bytes.
            part.Content.DecodeTo(ms);
            var dataUrl = $"data:{part.ContentType.MimeType};base64,{Convert.ToBase64String(ms.ToArray())}";
            // Case-insensitive and applied to every occurrence, so an image referenced several
            // times is inlined at each place.
            html = html.Replace($"cid:{part.ContentId}", dataUrl, StringComparison.OrdinalIgnoreCase);
        }

        // Fragments without <html>/<body> get a wrapper document so the preview style is
        // applied the same way for fragments and complete documents.
        var hasBody = BodyTag().IsMatch(html);
        var hasHtml = HtmlTag().IsMatch(html);
        // The Content-Security-Policy meta disallows script execution in the displayed message.
        const string style = "<meta charset=\"utf-8\">" +
            "<meta http-equiv=\"Content-Security-Policy\" content=\"script-src 'none'\">" +
            "<style>body{font-family:'Segoe UI',Calibri,sans-serif;font-size:14px;margin:16px;" +
            "word-wrap:break-word}img{max-width:100%;height:auto}</style>";
        // There are three cases: a bare fragment is wrapped in a full document, markup with html
        // or body but no head gets a head in front, and otherwise the style is inserted after the
        // existing head tag.
        if (!hasBody && !hasHtml)
            return $"<!doctype html><html><head>{style}</head><body>{html}</body></html>";
        if (!HeadTag().IsMatch(html))
            return $"<html><head>{style}</head>{html}</html>";

        // The count of 1 inserts only after the first head tag, and m.Value keeps that tag's
        // original attributes.
        return HeadTag().Replace(html, m => m.Value + style, 1);
    }

    /// <summary>
    /// HTML for the end of a reply/forward: an Outlook-like attribution line followed by the
    /// original body (for replies, within a quoted indented block).
    /// </summary>
    public static string Quote(MimeMessage original, bool forward)
    {
        // The culture is fixed rather than taken from the current UI culture, so month and weekday
        // names in the attribution always come out in that culture.
        var culture = CultureInfo.GetCultureInfo("tr-TR");
        var when = original.Date.ToLocalTime().ToString("d MMMM yyyy dddd HH:mm", culture);
        // Address lists can contain angle brackets, so they are HTML-encoded before being placed
        // in the header.
        var from = WebUtility.HtmlEncode(original.From.ToString());
        var header = forward
            ? $"<p style=\"margin:0\">---------- İletilen ileti ----------<br><b>Kimden:</b> {from}<br><b>Tarih:</b> {when}<br>" +
              $"<b>Konu:</b> {WebUtility.HtmlEncode(original.Subject ?? "")}<br><b>Kime:</b> {WebUtility.HtmlEncode(original.To.ToString())}</p><br>"
            : $"<p style=\"margin:0\">{when} tarihinde {from} şunu yazdı:</p>";

        // Only the inner body of an HTML original is embedded, so its html/head/body tags and its
        // style/script blocks do not end up inside the new message.
        var body = original.HtmlBody is { } html ? InnerBody(html) : FromPlainText(original.TextBody ?? "");
        // A forward places the original body directly after the header, while a reply wraps it in
        // an indented blockquote with a grey left border.
        return forward
            ? $"<br><br>{header}{body}"
            : $"<br><br>{header}<blockquote style=\"margin:0 0 0 8px;padding-left:10px;border-left:2px solid #ccc;color:#444\">{body}</blockquote>";
    }

    private static string InnerBody(string html)
    {
        // The greedy group runs to the last </body>. If there is no match, the whole string is
        // treated as the body.
        var m = BodyContent().Match(html);
        var body = m.Success ? m.Groups[1].Value : html;
        return StyleOrScript().Replace(body, "");
    }

    /// <summary>
    /// The backreference requires the closing tag to match the opening one, and the lazy .*? stops
    /// at the first such closing tag.
    /// </summary>
    [GeneratedRegex("<(style|script)[^>]*>.*?</\\1>", RegexOptions.Singleline | RegexOptions.IgnoreCase)]
    private static partial Regex StyleOrScript();

    /// <summary>
    /// h\d covers the closing tags of headings h1 to h9.
    /// </summary>
    [GeneratedRegex("<(br|/p|/div|/tr|/li|/h\\d)[^>]*>", RegexOptions.IgnoreCase)]
    private static partial Regex LineBreakTags();

    [GeneratedRegex("<[^>]+>")]
    private static partial Regex Tags();

    /// <summary>
    /// This requires at least three newlines, so a single blank line between paragraphs is left as
    /// it is.
    /// </summary>
    [GeneratedRegex("\\n\\s*\\n\\s*\\n+")]
    private static partial Regex ManyBlankLines();

    [GeneratedRegex("<body", RegexOptions.IgnoreCase)]
    private static partial Regex BodyTag();

    [GeneratedRegex("<html", RegexOptions.IgnoreCase)]
    private static partial Regex HtmlTag();

    [GeneratedRegex("<head[^>]*>", RegexOptions.IgnoreCase)]
    private static partial Regex HeadTag();

    /// <summary>
    /// Singleline lets the captured body span many lines.
    /// </summary>
    [GeneratedRegex("<body[^>]*>(.*)</body>", RegexOptions.Singleline | RegexOptions.IgnoreCase)]
    private static partial Regex BodyContent();
}
