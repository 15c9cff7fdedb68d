using System.Text;

namespace Zenmetix.App.Modules.Mail;

/// <summary>
/// Bozuk çözülmüş Türkçe metni onarır: UTF-8 baytları Latin-1/Windows-1252 diye okunmuş metin
/// ("Ã§ok" → "çok", "ÅŸ" → "ş") ve Windows-1254 baytları Latin-1 diye okunmuş metin ("Ý" → "İ",
/// "þ" → "ş", "ð" → "ğ"). Hem kayıtta hem okumada uygulandığı için aynı metne ikinci kez
/// uygulamak bir şey değiştirmez.
/// </summary>
public static class TurkishCharset
{
    /// <summary>Windows-1252's characters for the bytes 0x80–0x9F (0 where the byte is unused).</summary>
    private const string Cp1252High = "€\0‚ƒ„…†‡ˆ‰Š‹Œ\0Ž\0\0‘’“”•–—˜™š›œ\0žŸ";

    private static readonly UTF8Encoding StrictUtf8 = new(false, throwOnInvalidBytes: true);

    /// <summary>Onarılmış metin; null için "".</summary>
    public static string Repair(string? text)
    {
        if (string.IsNullOrEmpty(text)) return "";
        // Text encoded twice is repaired one layer per pass; a pass that changes nothing ends it.
        for (var pass = 0; pass < 3; pass++)
        {
            var fixedText = RepairUtf8(text);
            if (fixedText == text) break;
            text = fixedText;
        }
        return RepairCp1254(text);
    }

    /// <summary>
    /// Runs of characters that all stand for single bytes are read back as UTF-8. A run that is not
    /// valid UTF-8 (real Latin-1 text such as "café") stays as it is.
    /// </summary>
    private static string RepairUtf8(string text)
    {
        StringBuilder? result = null;
        var start = 0;
        for (var i = 0; i <= text.Length; i++)
        {
            if (i < text.Length && ByteOf(text[i]) >= 0) continue;
            if (i > start && HasLeadByte(text, start, i))
            {
                var bytes = new byte[i - start];
                for (var j = start; j < i; j++) bytes[j - start] = (byte)ByteOf(text[j]);
                try
                {
                    var decoded = StrictUtf8.GetString(bytes);
                    result ??= new StringBuilder(text.Length).Append(text, 0, start);
                    result.Append(decoded);
                    if (i < text.Length) result.Append(text[i]);
                    start = i + 1;
                    continue;
                }
                catch (DecoderFallbackException)
                {
                }
            }
            result?.Append(text, start, Math.Min(i + 1, text.Length) - start);
            start = i + 1;
        }
        return result?.ToString() ?? text;
    }

    /// <summary>The byte a character stands for in Latin-1 or Windows-1252, or -1.</summary>
    private static int ByteOf(char c)
    {
        if (c < 0x80 || c is >= '\u00A0' and <= '\u00FF' || c is >= '\u0080' and <= '\u009F') return c;
        var index = Cp1252High.IndexOf(c);
        return index >= 0 && c != '\0' ? 0x80 + index : -1;
    }

    /// <summary>Whether the run holds a UTF-8 lead byte (0xC2–0xF4) followed by a continuation byte.</summary>
    private static bool HasLeadByte(string text, int start, int end)
    {
        for (var i = start; i < end - 1; i++)
        {
            int lead = ByteOf(text[i]), next = ByteOf(text[i + 1]);
            if (lead is >= 0xC2 and <= 0xF4 && next is >= 0x80 and <= 0xBF) return true;
        }
        return false;
    }

    /// <summary>Windows-1254 puts İ ı Ş ş Ğ ğ where Latin-1 has Ý ý Þ þ Ð ð.</summary>
    private static string RepairCp1254(string text)
    {
        if (text.AsSpan().IndexOfAny("ÝýÞþÐð") < 0) return text;
        var chars = text.ToCharArray();
        for (var i = 0; i < chars.Length; i++)
        {
            chars[i] = chars[i] switch
            {
                'Ý' => 'İ', 'ý' => 'ı', 'Þ' => 'Ş', 'þ' => 'ş', 'Ð' => 'Ğ', 'ð' => 'ğ', var c => c,
            };
        }
        return new string(chars);
    }
}
