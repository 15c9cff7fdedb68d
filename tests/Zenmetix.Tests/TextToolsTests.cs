/*
 * Checks TextStats counts and duration text, and HtmlCleaner's HTML detection and conversion to
 * plain text, on Turkish sample text.
 */
using Zenmetix.App.Modules.TextTools;

namespace Zenmetix.Tests;

public class TextStatsTests
{
    [Fact]
    public void CountsTextTheWayTheSummaryShowsIt()
    {
        // İki paragraf; son cümlenin noktası yok, "3.5" cümle bitirmez, emoji tek karakterdir.
        var stats = TextStats.Of("Merhaba dünya. Puan 3.5 oldu!\r\n\r\nİkinci paragraf 👍🏽 burada");

        // 29 characters on the first line plus 24 on the last, with the emoji (four UTF-16 units)
        // counted once, gives 53. Dropping 7 spaces leaves 46.
        Assert.Equal(53, stats.Characters);              // satır sonları sayılmaz
        Assert.Equal(46, stats.CharactersNoSpaces);
        Assert.Equal(8, stats.Words);                    // emoji harf/rakam içermez: kelime değil
        // dünya. and oldu! end two sentences, 3.5 ends none, and the unterminated last paragraph
        // is the third; the empty middle line makes three lines.
        Assert.Equal(3, stats.Sentences);
        Assert.Equal(2, stats.Paragraphs);
        Assert.Equal(3, stats.Lines);
    }

    [Fact]
    public void EmptyTextAndTerminatorsWithoutWordsCountNoSentence()
    {
        // Empty text gives zero for all six counts; terminators with no word before them start no
        // sentence.
        Assert.Equal(new TextStats(0, 0, 0, 0, 0, 0), TextStats.Of(""));
        Assert.Equal(0, TextStats.Of("...").Sentences);
        // Sondaki satır sonu boş bir satır ekler.
        Assert.Equal(2, TextStats.Of("a\n").Lines);
        // Kapanan tırnaktan sonraki nokta cümleyi bitirir; noktasız son cümle de sayılır.
        Assert.Equal(2, TextStats.Of("Dedi ki \"geldi\". Sonra gitti").Sentences);
    }

    [Fact]
    public void ASentenceEndingInsideClosingQuotesIsCounted() =>
        Assert.Equal(2, TextStats.Of("Dedi ki \"Geldim.\" Sonra gitti.").Sentences);

    [Fact]
    public void ReadingAndSpeakingTimesUseTheirPaces()
    {
        // 260 words at 200 per minute is 78 seconds, shown as 1 dk 18 sn. At 130 per minute it is
        // exactly 120 seconds, shown as 2 dk with no seconds part.
        var stats = TextStats.Of(string.Join(' ', Enumerable.Repeat("kelime", 260)));
        Assert.Equal("1 dk 18 sn", TextStats.Duration(stats.ReadingTime));   // 260 / 200 dk
        Assert.Equal("2 dk", TextStats.Duration(stats.SpeakingTime));        // 260 / 130 dk
    }

    [Theory]
    [InlineData(0.2, "0 sn")]
    [InlineData(45, "45 sn")]
    [InlineData(85, "1 dk 25 sn")]
    [InlineData(120, "2 dk")]
    public void DurationRoundsToWholeSeconds(double seconds, string text) =>
        Assert.Equal(text, TextStats.Duration(TimeSpan.FromSeconds(seconds)));
}

public class HtmlCleanerTests
{
    [Theory]
    [InlineData("<b>kalın</b>", true)]
    [InlineData("a &amp; b", true)]
    [InlineData("<!DOCTYPE html>", true)]
    [InlineData("2 < 3 ve 5 > 4", false)]
    [InlineData("düz metin & işaret", false)]
    public void ContainsHtmlSpotsTagsAndEntities(string text, bool expected) =>
        Assert.Equal(expected, HtmlCleaner.ContainsHtml(text));

    [Fact]
    public void CleanKeepsLinesListsAndCellsAndDropsHiddenBlocks()
    {
        // Head, title, style, script and comment content vanish, and the three blank source lines
        // add nothing.
        var html = """
            <html><head><title>Başlık</title><style>p { color: red }</style></head>
            <body><script>alert('x')</script><!-- yorum -->
            <h1>Rapor</h1><p>Birinci&nbsp;satır<br>ikinci   satır</p>



            <ul><li><p>Elma</p></li><li>Armut &amp; ayva</li></ul>
            <table><tr><td>Ad</td><td>Fiyat</td></tr><tr><td>Kalem</td><td>5 &#8378;</td></tr></table>
            </body></html>
            """;

        // &nbsp; and runs of spaces become one space, and <br> splits a line. Blocks, list items
        // and table rows are separated by a blank line. Items get a bullet, cells are tab-joined,
        // and &#8378; decodes to ₺.
        var lines = HtmlCleaner.Clean(html).Split(Environment.NewLine);

        Assert.Equal(
            ["Rapor", "", "Birinci satır", "ikinci satır", "", "• Elma", "", "• Armut & ayva", "", "Ad\tFiyat", "", "Kalem\t5 ₺"],
            lines);
    }
}
