/*
 * Tests here cover PdfWriter's page-range parser, its image-to-PDF conversion and the rule for
 * when PdfSaveOptions encrypts. ParseRanges turns one-based text ranges into zero-based inclusive
 * pairs, or returns null for anything invalid. The output of ImageToPdf is read back with PdfPig
 * to check its page count, size and shape.
 */
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using Zenmetix.App.Modules.PdfTools;

namespace Zenmetix.Tests;

public class PdfToolsTests
{
    [Fact]
    public void RangesAreOneBasedInclusiveAndSplitOnCommasOrSemicolons()
    {
        // "1-3,5" with 6 pages gives (0,2) and (4,4): each bound minus one, and a single page
        // becomes a pair with equal ends.
        Assert.Equal(new (int, int)[] { (0, 2), (4, 4) }, PdfWriter.ParseRanges("1-3,5", 6)!);
        // Spaces around numbers and dashes are ignored, and so is a trailing separator.
        Assert.Equal(new (int, int)[] { (1, 3), (5, 5) }, PdfWriter.ParseRanges(" 2 - 4 ; 6 ,", 6)!);
    }

    /// <summary>
    /// Each case must give null for a 6-page document: an extra dash, a missing start, page 0, a
    /// reversed range, pages past 6, text that is not a number, or separators only.
    /// </summary>
    [Theory]
    [InlineData("1-2-3")]
    [InlineData("-3")]
    [InlineData("0")]
    [InlineData("5-3")]
    [InlineData("7")]
    [InlineData("2-7")]
    [InlineData("a")]
    [InlineData(" , ")]
    public void MalformedOrOutOfRangeTextIsRefused(string text) => Assert.Null(PdfWriter.ParseRanges(text, 6));

    [Theory]
    [InlineData(3000, 1500)]
    [InlineData(1000, 3000)]
    public void LargeImageBecomesOnePageCappedNearA4WithItsShape(int width, int height)
    {
        using var image = new Image<Rgb24>(width, height, new Rgb24(20, 120, 220));
        using var png = new MemoryStream();
        image.SaveAsPng(png);

        var pdf = PdfWriter.ImageToPdf(png.ToArray());

        using var document = UglyToad.PdfPig.PdfDocument.Open(pdf);
        var page = Assert.Single(document.GetPages());
        Assert.Single(page.GetImages());
        // The longer side is 842 points, the long side of A4, and the shorter side is at most 595.
        Assert.Equal(842, Math.Max(page.Width, page.Height), 0);
        Assert.True(Math.Min(page.Width, page.Height) <= 595);
        // The image's shape is kept to two decimals; for example, 3000×1500 becomes 842×421
        // points.
        Assert.Equal((double)width / height, page.Width / page.Height, 2);
    }

    [Fact]
    public void AnyWithheldPermissionEncryptsEvenWithoutAPassword()
    {
        // The defaults allow everything and set no password, so they are not encrypted.
        Assert.False(new PdfSaveOptions().Encrypted);
        Assert.True(new PdfSaveOptions { UserPassword = "gizli" }.Encrypted);
        Assert.True(new PdfSaveOptions { AllowPrint = false }.Encrypted);
        Assert.True(new PdfSaveOptions { AllowCopy = false }.Encrypted);
        Assert.True(new PdfSaveOptions { AllowEdit = false }.Encrypted);
    }
}
