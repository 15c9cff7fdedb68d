using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using ICSharpCode.AvalonEdit.Document;

namespace Zenmetix.App.Modules.TextEditor;

/// <summary>
/// Text files for the editor: highlighting languages, encoding and line-ending names, and loading
/// with encoding detection / saving in the file's own encoding and line ending.
/// </summary>
public static class TextFiles
{
    public const string PlainText = "Düz metin";

    /// <summary>The legacy Turkish Windows code page, used for files that are not valid UTF-8.</summary>
    public static readonly Encoding Turkish = CodePagesEncodingProvider.Instance.GetEncoding(1254)!;

    private static readonly Dictionary<string, string> ByExtension = new(StringComparer.OrdinalIgnoreCase)
    {
        [".cs"] = "C#", [".cpp"] = "C++", [".h"] = "C++", [".c"] = "C++", [".css"] = "CSS",
        [".html"] = "HTML", [".htm"] = "HTML", [".java"] = "Java", [".js"] = "JavaScript",
        [".json"] = "Json", [".md"] = "MarkDown", [".php"] = "PHP", [".ps1"] = "PowerShell",
        [".py"] = "Python", [".sql"] = "TSQL", [".vb"] = "VB", [".xml"] = "XML", [".xaml"] = "XML",
        [".config"] = "XML", [".csproj"] = "XML", [".props"] = "XML", [".svg"] = "XML",
    };

    /// <summary>The extensions the editor opens (after the modules that own .csv, .rtf and others).</summary>
    public static readonly HashSet<string> Extensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".txt", ".log", ".json", ".xml", ".sql", ".ini", ".md", ".csv", ".tsv", ".cfg", ".conf", ".config",
        ".yaml", ".yml", ".toml", ".properties", ".env", ".reg", ".bat", ".cmd", ".ps1", ".sh", ".srt",
        ".cs", ".c", ".cpp", ".h", ".java", ".js", ".ts", ".css", ".html", ".htm", ".php", ".py", ".vb",
        ".xaml", ".csproj", ".props", ".svg",
    };

    public static IEnumerable<string> Languages { get; } =
        new[] { PlainText }.Concat(ByExtension.Values.Distinct().Order(StringComparer.OrdinalIgnoreCase)).ToArray();

    public static string LanguageFor(string fileName) =>
        ByExtension.TryGetValue(Path.GetExtension(fileName), out var language) ? language : PlainText;

    public static string EncodingName(Encoding encoding) => encoding switch
    {
        UTF8Encoding => encoding.GetPreamble().Length > 0 ? "UTF-8 (BOM)" : "UTF-8",
        UnicodeEncoding => encoding.CodePage == 1201 ? "UTF-16 BE" : "UTF-16 LE",
        _ when encoding.CodePage == 1254 => "Türkçe (Windows-1254)",
        _ => encoding.WebName.ToUpperInvariant(),
    };

    public static string NewLineName(TextDocument document) => NewLineName(document.Text);

    public static string NewLineName(string text) => NewLineOf(text) switch
    {
        "\n" => "LF",
        "\r" => "CR",
        _ => "CRLF",
    };

    /// <summary>The first line ending in the text, or null when it has none.</summary>
    public static string? NewLineOf(string text)
    {
        var index = text.IndexOfAny(['\r', '\n']);
        if (index < 0) return null;
        if (text[index] == '\n') return "\n";
        return index + 1 < text.Length && text[index + 1] == '\n' ? "\r\n" : "\r";
    }

    /// <summary>
    /// Reads a text file: a byte-order mark decides the encoding; without one, valid UTF-8 is read
    /// as UTF-8 and anything else as the Turkish code page.
    /// </summary>
    public static (string Text, Encoding Encoding) Load(string path)
    {
        var bytes = File.ReadAllBytes(path);
        var encoding = Detect(bytes);
        var preamble = encoding.GetPreamble().Length;
        return (encoding.GetString(bytes, preamble, bytes.Length - preamble), encoding);
    }

    private static Encoding Detect(byte[] bytes)
    {
        if (bytes is [0xEF, 0xBB, 0xBF, ..]) return new UTF8Encoding(true);
        if (bytes is [0xFF, 0xFE, ..]) return new UnicodeEncoding(false, true);
        if (bytes is [0xFE, 0xFF, ..]) return new UnicodeEncoding(true, true);
        try
        {
            new UTF8Encoding(false, true).GetCharCount(bytes);
            return new UTF8Encoding(false);
        }
        catch (DecoderFallbackException)
        {
            return Turkish;
        }
    }

    /// <summary>
    /// Writes the text with every line ending as newLine, in the encoding (with its byte-order mark
    /// if it has one), through a temporary file so a failed write leaves the old file whole.
    /// </summary>
    public static void Save(string path, string text, Encoding encoding, string newLine)
    {
        text = Regex.Replace(text, "\r\n|\r|\n", newLine);
        var temp = path + ".tmp";
        File.WriteAllText(temp, text, encoding);
        File.Move(temp, path, overwrite: true);
    }
}
