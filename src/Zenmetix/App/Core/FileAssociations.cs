using System.Diagnostics;
using Microsoft.Win32;

namespace Zenmetix.App.Core;

/// <summary>
/// Dosya türü kayıtları (HKCU). Windows bir programın varsayılan ilişkiyi kendisinin kurmasına
/// izin vermez: burada ProgID'ler, "Birlikte aç" girdileri ve varsayılan uygulamalar sayfasının
/// listelediği yetenekler yazılır; seçimi kullanıcı Windows ayarlarında yapar.
/// Velopack'in hızlı kancalarından da çağrılır: arayüz kullanmaz.
/// </summary>
public static class FileAssociations
{
    private const string Classes = @"Software\Classes\";
    private const string AppKey = @"Software\Zenmetix";
    private const string Capabilities = AppKey + @"\Capabilities";

    /// <summary>Uzantı → ProgID; açıcı modüllerin kabul ettiği türler.</summary>
    internal static readonly IReadOnlyDictionary<string, string> ProgIds = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
    {
        [".docx"] = "Zenmetix.Belge", [".docm"] = "Zenmetix.Belge", [".doc"] = "Zenmetix.Belge", [".rtf"] = "Zenmetix.Belge",
        [".xlsx"] = "Zenmetix.Tablo", [".xlsm"] = "Zenmetix.Tablo", [".xls"] = "Zenmetix.Tablo", [".csv"] = "Zenmetix.Tablo",
        [".pptx"] = "Zenmetix.Sunum", [".ppsx"] = "Zenmetix.Sunum", [".potx"] = "Zenmetix.Sunum", [".pptm"] = "Zenmetix.Sunum", [".ppt"] = "Zenmetix.Sunum",
        [".pdf"] = "Zenmetix.Pdf",
        [".txt"] = "Zenmetix.Metin", [".log"] = "Zenmetix.Metin", [".json"] = "Zenmetix.Metin", [".xml"] = "Zenmetix.Metin",
        [".sql"] = "Zenmetix.Metin", [".ini"] = "Zenmetix.Metin", [".md"] = "Zenmetix.Metin",
    };

    private static readonly IReadOnlyDictionary<string, string> Descriptions = new Dictionary<string, string>
    {
        ["Zenmetix.Belge"] = "Zenmetix Belge", ["Zenmetix.Tablo"] = "Zenmetix Tablo", ["Zenmetix.Sunum"] = "Zenmetix Sunum",
        ["Zenmetix.Pdf"] = "Zenmetix PDF", ["Zenmetix.Metin"] = "Zenmetix Metin",
    };

    /// <summary>Yalnızca kurulu (Velopack) kopyada true.</summary>
    public static bool IsInstalled => CrashReporter.IsInstalledCopy;

    /// <summary>Kurulu kopyada ilişkiler henüz sorulmadıysa true.</summary>
    public static bool ShouldAsk => IsInstalled && Read(AppKey, "IliskilerSoruldu") is null;

    public static void MarkAsked() => Write(AppKey, "IliskilerSoruldu", "1");

    private static string Command => $"\"{Environment.ProcessPath}\" \"%1\"";

    public static void Register()
    {
        try
        {
            var exe = Environment.ProcessPath ?? "";
            foreach (var (progId, description) in Descriptions)
            {
                Write(Classes + progId, null, description);
                Write(Classes + progId + @"\DefaultIcon", null, $"\"{exe}\",0");
                Write(Classes + progId + @"\shell\open\command", null, Command);
            }
            Write(Capabilities, "ApplicationName", "Zenmetix");
            Write(Capabilities, "ApplicationDescription", "Zenmetix ofis ve yardımcı programlar");
            foreach (var (extension, progId) in ProgIds)
            {
                using (var key = Registry.CurrentUser.CreateSubKey(Classes + extension + @"\OpenWithProgids"))
                    key.SetValue(progId, Array.Empty<byte>(), RegistryValueKind.None);
                Write(Capabilities + @"\FileAssociations", extension, progId);
            }
            Write(@"Software\RegisteredApplications", "Zenmetix", Capabilities);
        }
        catch (Exception) { }   // kayıt yazılamazsa program yine çalışır
    }

    public static void Unregister()
    {
        try
        {
            foreach (var progId in Descriptions.Keys)
                Registry.CurrentUser.DeleteSubKeyTree(Classes + progId, throwOnMissingSubKey: false);
            foreach (var (extension, progId) in ProgIds)
                using (var key = Registry.CurrentUser.OpenSubKey(Classes + extension + @"\OpenWithProgids", writable: true))
                    key?.DeleteValue(progId, throwOnMissingValue: false);
            using (var apps = Registry.CurrentUser.OpenSubKey(@"Software\RegisteredApplications", writable: true))
                apps?.DeleteValue("Zenmetix", throwOnMissingValue: false);
            Registry.CurrentUser.DeleteSubKeyTree(AppKey, throwOnMissingSubKey: false);
        }
        catch (Exception) { }
    }

    /// <summary>Her açılışta ucuz bir denetim: kurulu kopyada kayıt yoksa ya da başka bir yolu
    /// gösteriyorsa yeniden yazılır.</summary>
    public static void RegisterIfNeeded()
    {
        if (!IsInstalled) return;
        if (Read(Classes + "Zenmetix.Belge" + @"\shell\open\command", null) != Command) Register();
    }

    public static void OpenDefaultAppsSettings()
    {
        try { Process.Start(new ProcessStartInfo("ms-settings:defaultapps") { UseShellExecute = true }); }
        catch (Exception) { }
    }

    private static string? Read(string key, string? name)
    {
        try
        {
            using var k = Registry.CurrentUser.OpenSubKey(key);
            return k?.GetValue(name) as string;
        }
        catch (Exception) { return null; }
    }

    private static void Write(string key, string? name, string value)
    {
        try
        {
            using var k = Registry.CurrentUser.CreateSubKey(key);
            k.SetValue(name, value);
        }
        catch (Exception) { }
    }
}
