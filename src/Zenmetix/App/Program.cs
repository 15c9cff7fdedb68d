using Zenmetix.App.Core;
using System.IO;
using System.Windows;

namespace Zenmetix.App;

// Giriş noktası: Velopack kurulum kancaları, yardımcı süreç modları ve örnek denetimi burada kurulur.
public static class Program
{
    [System.Runtime.InteropServices.DllImport("shell32.dll")]
    private static extern void SHChangeNotify(int eventId, uint flags, IntPtr item1, IntPtr item2);

    [STAThread]
    public static int Main(string[] args)
    {
        // This registers the legacy code-page encodings, which .NET 8 does not include by default.
        System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);

        // Velopack kancaları: dosya ilişkileri kurulumda ve güncellemede kaydedilir,
        // kaldırmadan önce silinir.
        Velopack.VelopackApp.Build()
            .OnAfterInstallFastCallback(_ => { FileAssociations.Register(); RefreshShellIcons(); })
            .OnAfterUpdateFastCallback(_ => { FileAssociations.Register(); RefreshShellIcons(); })
            .OnBeforeUninstallFastCallback(_ => FileAssociations.Unregister())
            .Run();

        // Ayrı süreç olarak çalışan donanım sağlığı algılayıcısı.
        if (args.Length >= 3 && args[0] == "--saglik-algilayici" && int.TryParse(args[2], out var bayt))
            return Modules.PcHealth.SensorHost.Run(args[1], bayt);

        // Ayrı süreç olarak çalışan veri kurtarma.
        if (args.Length >= 3 && args[0] == "--veri-kurtarma" && int.TryParse(args[2], out var limit))
            return Modules.DataRecovery.RecoveryHost.Run(args[1], limit);

        // Eski .doc dönüştürücüsü ayrı bir süreçte çalışır.
        if (args.Length >= 4 && args[0] == "--doc-cevir")
            return Documents.LegacyDoc.Run(args[1], args[2], args[3]);

        // Komut satırından güncelleme.
        if (args.Contains("--guncelle", StringComparer.OrdinalIgnoreCase))
            return AppUpdater.RunFromCommandLineAsync().GetAwaiter().GetResult();

        // Komut satırında verilen ve var olan dosyalar, tam yollarıyla açılmak üzere.
        var files = args.Where(a => !a.StartsWith("--", StringComparison.Ordinal) && File.Exists(a))
                        .Select(Path.GetFullPath).ToArray();

        // The zero timeout checks without waiting, so a normal second launch hands its files off
        // straight away.
        var primary = SingleInstance.TryClaim(TimeSpan.Zero);
        if (!primary)
        {
            // Zaten açık bir örnek var: dosyaları ona ver ve bu süreç kapansın.
            if (SingleInstance.SendToExisting(files)) return 0;

            // Açık örnek cevap vermedi: birincilliği bir süre daha beklemeyi dene.
            primary = SingleInstance.TryClaim(TimeSpan.FromSeconds(15));
        }
        if (primary)
            SingleInstance.Listen();   // sonradan gelen açma istekleri

        // Profiling starts before any WPF objects are created, so the startup JIT work gets
        // recorded.
        StartStartupProfile();
        FileAssociations.RegisterIfNeeded();

        var app = new App { StartupFiles = files, IsPrimary = primary };
        app.InitializeComponent();
        return app.Run();
    }

    // Açılış profili: bir sonraki açılışta JIT derlemesini hızlandırmak için kaydedilir.
    private static void StartStartupProfile()
    {
        try
        {
            var root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Zenmetix", "Profil");
            Directory.CreateDirectory(root);
            System.Runtime.ProfileOptimization.SetProfileRoot(root);
            System.Runtime.ProfileOptimization.StartProfile("baslangic.prof");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }   // profil önbelleği açılış için zorunlu değil
    }

    // Kurulum sonrası kancası: Windows'un simge önbelleğini yeniler. ie4uinit -show simgeleri
    // tazeler; SHChangeNotify(SHCNE_ASSOCCHANGED) Gezgin'e ilişkilerin değiştiğini bildirir.
    private static void RefreshShellIcons()
    {
        try
        {
            var ie4 = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "ie4uinit.exe");
            if (File.Exists(ie4))
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(ie4, "-show")
                    { UseShellExecute = false, CreateNoWindow = true })?.WaitForExit(5000);
            SHChangeNotify(0x08000000, 0x1000, 0, 0);   // SHCNE_ASSOCCHANGED, SHCNF_FLUSH
        }
        catch (Exception) { }   // simge yenilenmezse kurulumu başarısız gösterme
    }
}
