/*
 * Tests the text editor's parts that run without WPF. SearchQuery turns search text and its case,
 * whole-word and regex switches into a Regex, or null. TextFiles detects a file's encoding and
 * line ending on load and reproduces the bytes on save. The opener test ties the program's
 * registered text extensions to TextFiles.Extensions.
 */
using System.Text;
using System.Text.RegularExpressions;
using Zenmetix.App.Core;
using Zenmetix.App.Modules.TextEditor;

namespace Zenmetix.Tests;

public class SearchQueryTests
{
    /// <summary>
    /// Counts matches of the built Regex; only used with queries that yield a non-null Regex.
    /// </summary>
    private static int Count(SearchQuery query, string text) => query.ToRegex()!.Matches(text).Count;

    [Fact]
    public void LiteralTextIsEscapedAndCaseFollowsTheSwitch()
    {
        // Without regex mode, metacharacters are literal, so a.b does not match axb.
        // Case-insensitive Kedi finds kedi and Kedi but not KEDİ with its dotted İ; with case on,
        // only Kedi matches.
        Assert.Equal(1, Count(new SearchQuery("a.b", false, false, false), "axb a.b"));
        Assert.Equal(1, Count(new SearchQuery("(1+1)$", false, false, false), "x (1+1)$ y"));
        Assert.Equal(2, Count(new SearchQuery("Kedi", false, false, false), "kedi KEDİ Kedi"));
        Assert.Equal(1, Count(new SearchQuery("Kedi", true, false, false), "kedi KEDI Kedi"));
    }

    [Fact]
    public void WholeWordSkipsPartsOfWordsAlsoForNonWordEnds()
    {
        // Whole word rejects matches touching a word character even when the query ends in a
        // non-word character, so only the standalone a.b counts. In regex mode it applies to both
        // sides of x|y, matching x and y but nothing inside xy.
        Assert.Equal(1, Count(new SearchQuery("cat", false, true, false), "cat concat cats"));
        Assert.Equal(1, Count(new SearchQuery("a.b", false, true, false), "a.b xa.b a.bc"));
        Assert.Equal(2, Count(new SearchQuery("x|y", false, true, true), "x y xy"));
    }

    [Fact]
    public void RegexModeWorksPerLineAndBadOrEmptyTextGivesNull()
    {
        // ^ matches at each line start: two of the three CRLF lines begin with a. An unbalanced or
        // empty pattern in regex mode gives null, while ( as literal text is valid. Regex mode
        // also sets a finite match timeout.
        Assert.Equal(2, Count(new SearchQuery("^a", false, false, true), "ab\r\nac\r\nba"));
        Assert.Null(new SearchQuery("(", false, false, true).ToRegex());
        Assert.Null(new SearchQuery("", false, false, true).ToRegex());
        Assert.NotNull(new SearchQuery("(", false, false, false).ToRegex());
        Assert.NotEqual(Regex.InfiniteMatchTimeout, new SearchQuery("a", false, false, true).ToRegex()!.MatchTimeout);
    }
}

public class TextFilesTests
{
    /// <summary>
    /// Code page 1254 is taken straight from the provider instance, so this class needs no global
    /// registration.
    /// </summary>
    private static readonly Encoding Turkish = CodePagesEncodingProvider.Instance.GetEncoding(1254)!;

    /// <summary>
    /// Each row holds a file name, the exact bytes, the expected encoding name and the expected
    /// line-ending name. BOMs are written explicitly, so the save must reproduce them.
    /// </summary>
    public static TheoryData<string, byte[], string, string> Files => new()
    {
        { "UTF-8", Encoding.UTF8.GetBytes("ağaç\r\nşiş"), "UTF-8", "CRLF" },
        { "UTF-8 BOM", [0xEF, 0xBB, 0xBF, .. Encoding.UTF8.GetBytes("ağaç\nşiş")], "UTF-8 (BOM)", "LF" },
        { "UTF-16 LE", [0xFF, 0xFE, .. Encoding.Unicode.GetBytes("ağaç\r\nşiş")], "UTF-16 LE", "CRLF" },
        { "UTF-16 BE", [0xFE, 0xFF, .. Encoding.BigEndianUnicode.GetBytes("ağaç\nşiş")], "UTF-16 BE", "LF" },
        { "1254", Turkish.GetBytes("ağaç\r\nŞİŞ ı"), "Türkçe (Windows-1254)", "CRLF" },
    };

    [Theory]
    [MemberData(nameof(Files))]
    public void LoadDetectsTheEncodingAndSaveWritesTheSameBytes(string name, byte[] bytes, string encodingName, string newLine)
    {
        // A fresh folder per case; the final single-file check shows the save leaves nothing else
        // beside the target.
        var folder = Directory.CreateTempSubdirectory().FullName;
        var path = Path.Combine(folder, name + ".txt");
        File.WriteAllBytes(path, bytes);

        var (text, encoding) = TextFiles.Load(path);

        Assert.StartsWith("ağaç", text);
        Assert.Equal(encodingName, TextFiles.EncodingName(encoding));
        Assert.Equal(newLine, TextFiles.NewLineName(text));
        // Saving with the detected encoding and the text's own newline must give back the original
        // bytes, BOM included.
        TextFiles.Save(path, text, encoding, TextFiles.NewLineOf(text)!);
        Assert.Equal(bytes, File.ReadAllBytes(path));
        Assert.Single(Directory.GetFiles(folder));
    }

    [Fact]
    public void SaveWritesEveryLineWithTheFilesLineEnding()
    {
        // The editor inserts CRLF on Enter; an LF file stays LF.
        var path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "a.log");
        // Mixed \n, \r\n and \r breaks are all written with the newline passed in.
        TextFiles.Save(path, "bir\nki\r\nüç\rdört", new UTF8Encoding(false), "\n");
        Assert.Equal("bir\nki\nüç\ndört", File.ReadAllText(path));
        // Text with no line break is named CRLF, and a\rb\nc, whose first break is \r, is named
        // CR.
        Assert.Equal("CRLF", TextFiles.NewLineName("tek satır"));
        Assert.Equal("CR", TextFiles.NewLineName("a\rb\nc"));
    }
}

public class TextEditorOpenerTests
{
    [Fact]
    public void TextFilesTheProgramRegistersOpenInTheEditor()
    {
        // TextEditorModule.CanOpen takes what TextFiles.Extensions holds (the module itself needs WPF).
        var text = FileAssociations.ProgIds.Where(p => p.Value == "Zenmetix.Metin").Select(p => p.Key).ToList();
        Assert.NotEmpty(text);
        Assert.All(text, extension => Assert.Contains(extension.ToUpperInvariant(), TextFiles.Extensions));
        Assert.DoesNotContain(".docx", TextFiles.Extensions);
        Assert.DoesNotContain(".pdf", TextFiles.Extensions);
    }
}
