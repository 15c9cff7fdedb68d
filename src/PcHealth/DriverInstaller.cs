using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Zenmetix.App.Modules.PcHealth;

/// <summary>
/// The kernel driver temperature readings come through, and how it gets on the
/// machine.
/// <para>
/// It goes in the way hardware monitors do it themselves: the official
/// installer, fetched fresh, checked to be signed by the author and run
/// elevated, silently. The driver is not an ordinary package — it reads the
/// chip's registers, and Windows will not load that without a signature it
/// trusts, which nothing of ours has.
/// </para>
/// <para>
/// The signature check is not optional: the downloaded file is verified as
/// signed by the expected author before it is allowed to run.
/// </para>
/// </summary>
public static class DriverInstaller
{
    private const string Url = "https://github.com/driverauthor/PawnIO.Setup/releases/latest/download/PawnIO_setup.exe";

    /// <summary>Who has to have signed it. A certificate alone is not enough —
    /// anyone can hold one.</summary>
    private const string Signer = "driverauthor";

    /// <summary>Reports what happened. A non-empty result is shown to the user.</summary>
    public static async Task<string?> InstallAsync(IProgress<string> progress)
    {
        // A fresh folder per run keeps runs apart, and the finally block removes it.
        var folder = Path.Combine(Path.GetTempPath(), "zenmetix-pawnio-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        var file = Path.Combine(folder, "PawnIO_setup.exe");
        try
        {
            progress.Report("Sürücü indiriliyor…");
            using (var http = new HttpClient { Timeout = TimeSpan.FromMinutes(3) })
            {
                http.DefaultRequestHeaders.UserAgent.ParseAdd("Zenmetix");
                var data = await http.GetByteArrayAsync(Url);
                await File.WriteAllBytesAsync(file, data);
            }

            progress.Report("İmza denetleniyor…");
            // The downloaded file must pass this check before it may be started.
            var problem = VerifySignature(file);
            if (problem is not null)
                return "İndirilen kurulum dosyası güvenilir değil, çalıştırılmadı: " + problem;

            progress.Report("Kuruluyor… (Windows izin isteyecek)");
            Process? process;
            try
            {
                // The "runas" verb only takes effect through the shell, so UseShellExecute must
                // stay true.
                process = Process.Start(new ProcessStartInfo(file, "-install -silent")
                {
                    UseShellExecute = true,
                    Verb = "runas"
                });
            }
            catch (Win32Exception ex) when (ex.NativeErrorCode == 1223) // user said no
            {
                return "Kurulum için Windows'un sorduğu izne \"Evet\" demeniz gerekir.";
            }
            if (process is null) return "Kurulum başlatılamadı.";
            await process.WaitForExitAsync();

            // 3010 and 1641 mean the install succeeded but asked for a restart, so they count as
            // success.
            return process.ExitCode switch
            {
                0 => null,
                3010 or 1641 => null, // installed; a restart may still be wanted
                _ => $"Kurulum tamamlanamadı (kod {process.ExitCode})."
            };
        }
        catch (HttpRequestException ex)
        {
            return "Sürücü indirilemedi (internet bağlantısını denetleyin): " + ex.Message;
        }
        catch (TaskCanceledException)
        {
            return "Sürücü indirilemedi: zaman aşımı.";
        }
        finally
        {
            // A failed cleanup is ignored so that it cannot replace the result already being
            // returned.
            try { Directory.Delete(folder, true); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
    }

    /// <summary>
    /// Null when the file carries a valid signature from the right author;
    /// otherwise a sentence describing what was wrong with it.
    /// </summary>
    public static string? VerifySignature(string file)
    {
        var status = WinVerifyTrust(file);
        // Any non-zero status from WinVerifyTrust rejects the file.
        if (status != 0) return $"dijital imza geçersiz (0x{status:X8})";

        try
        {
            // WinVerifyTrust accepts a signature from any trusted publisher, so the signer's name
            // is checked separately.
            using var certificate = new X509Certificate2(X509Certificate.CreateFromSignedFile(file));
            if (!string.Equals(certificate.GetNameInfo(X509NameType.SimpleName, false), Signer, StringComparison.OrdinalIgnoreCase))
                return "imzalayan beklenen değil (" + certificate.GetNameInfo(X509NameType.SimpleName, false) + ")";
        }
        catch (CryptographicException ex)
        {
            return "imza okunamadı: " + ex.Message;
        }
        return null;
    }

    // ---- WinVerifyTrust ------------------------------------------------------

    private static readonly Guid GenericVerifyV2 = new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WinTrustFileInfo
    {
        public uint Size;
        public string FilePath;
        public nint File;
        public nint KnownSubject;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct WinTrustData
    {
        public uint Size;
        public nint PolicyCallbackData;
        public nint SipClientData;
        public uint UiChoice;
        public uint RevocationChecks;
        public uint UnionChoice;
        public nint FileInfo;
        public uint StateAction;
        public nint StateData;
        public nint UrlReference;
        public uint ProviderFlags;
        public uint UiContext;
        public nint SignatureSettings;
    }

    [DllImport("wintrust.dll", CharSet = CharSet.Unicode)]
    private static extern int WinVerifyTrust(nint window, [MarshalAs(UnmanagedType.LPStruct)] Guid action,
        ref WinTrustData data);

    private static int WinVerifyTrust(string file)
    {
        // The path is marshalled into unmanaged memory. DestroyStructure must run before
        // FreeHGlobal to release that string copy.
        var info = new WinTrustFileInfo { Size = (uint)Marshal.SizeOf<WinTrustFileInfo>(), FilePath = file };
        var infoPtr = Marshal.AllocHGlobal(Marshal.SizeOf<WinTrustFileInfo>());
        try
        {
            Marshal.StructureToPtr(info, infoPtr, false);
            var data = new WinTrustData
            {
                Size = (uint)Marshal.SizeOf<WinTrustData>(),
                UiChoice = 2,            // no UI
                RevocationChecks = 0,    // "whole chain" live checks can flake on offline machines
                UnionChoice = 1,         // a file
                FileInfo = infoPtr,
                StateAction = 0,
                ProviderFlags = 0x10     // REVOCATION_CHECK_NONE
            };
            return WinVerifyTrust(new nint(-1), GenericVerifyV2, ref data);
        }
        finally
        {
            Marshal.DestroyStructure<WinTrustFileInfo>(infoPtr);
            Marshal.FreeHGlobal(infoPtr);
        }
    }
}
