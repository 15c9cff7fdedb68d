using System.IO;

namespace Zenmetix.App.Core;

/// <summary>Uygulamanın kendi klasörleri. Hiçbir üyesi istisna fırlatmaz.</summary>
public static class Env
{
    /// <summary>Çekirdek ayarlarının klasörü; ZENMETIX_ROOT ile değiştirilebilir (boşsa varsayılan klasör).</summary>
    public static string Root =>
        Environment.GetEnvironmentVariable("ZENMETIX_ROOT") is { Length: > 0 } root
            ? root
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Zenmetix");

    /// <summary>Hata raporu kuyruğu; ZENMETIX_CRASH_ROOT ile değiştirilebilir.</summary>
    public static string HataRaporu =>
        Environment.GetEnvironmentVariable("ZENMETIX_CRASH_ROOT") is { Length: > 0 } root
            ? root
            : Path.Combine(Root, "HataRaporu");
}
