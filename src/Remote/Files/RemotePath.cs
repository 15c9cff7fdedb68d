namespace Zenmetix.App.Modules.Remote.Files;

/// <summary>Sunucu yolları: '/' ile ayrılır, işletim sisteminin yol kurallarından bağımsızdır.</summary>
public static class RemotePath
{
    /// <summary>Son parça: "/a/b.txt" → "b.txt".</summary>
    public static string Name(string path)
    {
        var trimmed = path.TrimEnd('/');
        return trimmed[(trimmed.LastIndexOf('/') + 1)..];
    }

    /// <summary>Üst klasör: "/a/b" → "/a", "/a" → "/", "a" → "" (kök "/" ya da "" ile biter).</summary>
    public static string Parent(string path)
    {
        var trimmed = path.TrimEnd('/');
        var slash = trimmed.LastIndexOf('/');
        return slash > 0 ? trimmed[..slash] : path.StartsWith('/') ? "/" : "";
    }

    /// <summary>Klasörle göreli yolu birleştirir; göreli yol '/' içerebilir.</summary>
    public static string Combine(string folder, string relative)
    {
        relative = relative.TrimStart('/');
        return folder.Length == 0 ? relative : folder.TrimEnd('/') + "/" + relative;
    }

    /// <summary>Unix izinleri: 493 → "rwxr-xr-x"; bilinmiyorsa (-1) "".</summary>
    public static string ModeText(int mode)
    {
        if (mode < 0) return "";
        var chars = new char[9];
        for (var i = 0; i < 9; i++)
            chars[i] = (mode & (1 << (8 - i))) != 0 ? "rwx"[i % 3] : '-';
        return new string(chars);
    }

    /// <summary>Listelemedeki izin metni ("drwxr-xr-x") → sayı; okunamazsa -1.</summary>
    public static int ModeFromText(string raw)
    {
        var text = raw.Length >= 10 ? raw[1..10] : raw;
        if (text.Length != 9) return -1;
        var mode = 0;
        for (var i = 0; i < 9; i++)
        {
            var c = text[i];
            var set = (i % 3) switch
            {
                0 => c == 'r',
                1 => c == 'w',
                // setuid/setgid/sticky (s, t) çalıştırma hakkını da gösterir; S/T göstermez
                _ => c is 'x' or 's' or 't',
            };
            if (!set && c is not ('-' or 'S' or 'T')) return -1;
            if (set) mode |= 1 << (8 - i);
        }
        return mode;
    }
}
