using System.Globalization;
using System.IO;
using Zenmetix.App.Modules.Presentation.Model;

namespace Zenmetix.App.Modules.Presentation.Editor;

/// <summary>Slayt gösterisi ayarları (ekran seçimi, sunucu görünümü); Root altındaki gosteri.txt dosyasında saklanır.</summary>
public static class ShowSettings
{
    private static string FilePath => Path.Combine(PresentationPaths.Root, "gosteri.txt");

    /// <summary>Gösterinin açılacağı ekranın sırası (0'dan); -1 otomatik.</summary>
    public static int Screen
    {
        get => int.TryParse(Read("ekran"), NumberStyles.Integer, CultureInfo.InvariantCulture, out var v) ? v : -1;
        set => Write("ekran", value.ToString(CultureInfo.InvariantCulture));
    }

    /// <summary>Birden çok ekran varken sunucu görünümü kullanılsın mı.</summary>
    public static bool UsePresenterView
    {
        get => Read("sunucu") != "0";
        set => Write("sunucu", value ? "1" : "0");
    }

    private static Dictionary<string, string> Load()
    {
        try
        {
            return File.Exists(FilePath)
                ? File.ReadAllLines(FilePath).Select(l => l.Split('=', 2)).Where(p => p.Length == 2).ToDictionary(p => p[0].Trim(), p => p[1].Trim())
                : [];
        }
        catch (IOException) { return []; }
    }

    private static string? Read(string key) => Load().GetValueOrDefault(key);

    private static void Write(string key, string value)
    {
        var all = Load();
        all[key] = value;
        try
        {
            Directory.CreateDirectory(PresentationPaths.Root);
            File.WriteAllLines(FilePath, all.Select(p => p.Key + "=" + p.Value));
        }
        catch (IOException) { }
    }
}
