/*
 * Covers three static services of the application core. SingleInstance is claimed and set
 * listening, and a file list is sent to it before any handler exists; Deliver must then hand over
 * the list that was held back. NotificationSettings and CrashReporter are pointed at temporary
 * folders through environment variables. They are then checked for persistence, change events,
 * text masking, crash signatures and the upload queue, with a local HttpListener answering in
 * place of the report server.
 */
using System.Net;
using System.Text;
using Zenmetix.App.Core;

namespace Zenmetix.Tests;

public class SingleInstanceTests
{
    [Fact]
    public void SecondStartHandsItsFilesToTheClaimant()
    {
        // TimeSpan.Zero means the claim is tried without waiting, and the test expects to be the
        // first claimant in this process.
        Assert.True(SingleInstance.TryClaim(TimeSpan.Zero));
        SingleInstance.Listen();

        // Pencere hazır olmadan gelen istek bekletilir, işleyici verilince teslim edilir.
        Assert.True(SingleInstance.SendToExisting([@"C:\belgeler\rapor.docx", "ü ğ ş.xlsx"]));
        var received = new System.Collections.Concurrent.BlockingCollection<IReadOnlyList<string>>();
        // The handler is registered only after the send, so this checks that the earlier list was
        // kept and handed over now; TryTake waits up to five seconds for it.
        SingleInstance.Deliver(received.Add);
        Assert.True(received.TryTake(out var first, 5000));
        Assert.Equal([@"C:\belgeler\rapor.docx", "ü ğ ş.xlsx"], first);

        // Boş liste de gider: açık pencere öne gelir.
        Assert.True(SingleInstance.SendToExisting([]));
        Assert.True(received.TryTake(out var second, 5000));
        Assert.Empty(second);
    }
}

public class NotificationSettingsTests
{
    [Fact]
    public void MutedIsKeptOnDiskAndAnnounced()
    {
        var root = Directory.CreateTempSubdirectory().FullName;
        // Points settings storage at an empty temporary folder so the real settings are neither
        // read nor overwritten; finally clears the variable again.
        Environment.SetEnvironmentVariable("ZENMETIX_ROOT", root);
        try
        {
            var changes = 0;
            EventHandler count = (_, _) => changes++;
            NotificationSettings.Changed += count;
            NotificationSettings.Muted = true;
            NotificationSettings.Muted = true;   // değişmeyen değer bildirilmez
            Assert.True(NotificationSettings.Muted);
            // Setting the value must write at least one file into that folder.
            Assert.NotEmpty(Directory.GetFiles(root));
            NotificationSettings.Muted = false;
            NotificationSettings.Changed -= count;
            Assert.False(NotificationSettings.Muted);
            // The two events are false → true and true → false; the repeated true in between
            // raises nothing.
            Assert.Equal(2, changes);
        }
        finally { Environment.SetEnvironmentVariable("ZENMETIX_ROOT", null); }
    }
}

public class CrashReporterTests
{
    private static readonly string Folder = Directory.CreateTempSubdirectory().FullName;

    /// <summary>
    /// Set before any test in the class runs, so CrashReporter keeps its queued reports in this
    /// temporary folder.
    /// </summary>
    static CrashReporterTests() => Environment.SetEnvironmentVariable("ZENMETIX_CRASH_ROOT", Folder);

    [Fact]
    public void CleanMasksMailAddressesPathsAndUserName()
    {
        var text = CrashReporter.Clean($"ali.veli@ornek.com.tr {Environment.UserName} \\\\sunucu\\paylasim\\x");
        Assert.DoesNotContain("ornek.com", text);
        Assert.Contains("<e-posta>", text);
        Assert.Contains("<ağ yolu>", text);
        // The user name is only checked when it has three or more characters.
        if (Environment.UserName.Length >= 3) Assert.DoesNotContain(Environment.UserName, text);
    }

    [Fact]
    public void SignatureIgnoresTheMessageButNotTheType()
    {
        // Each exception is really thrown and caught so that it carries a stack trace. All three
        // come from the same throw statement, which leaves type and message as their only
        // differences.
        static Exception Throw(Func<Exception> make) { try { throw make(); } catch (Exception e) { return e; } }
        var a = Throw(() => new InvalidOperationException("bir"));
        var b = Throw(() => new InvalidOperationException("iki"));
        var c = Throw(() => new ArgumentException("bir"));
        Assert.Equal(CrashReporter.Signature(a), CrashReporter.Signature(b));
        Assert.NotEqual(CrashReporter.Signature(a), CrashReporter.Signature(c));
    }

    [Fact]
    public async Task QueuedReportsAreSentAndKeptOnServerError()
    {
        var port = FreePort();
        using var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        Environment.SetEnvironmentVariable("ZENMETIX_CRASH_URL", $"http://127.0.0.1:{port}/hata");
        // A queued report is a JSON file in the crash folder, named after its 16-character
        // signature.
        var report = Path.Combine(Folder, "0123456789abcdef.json");
        File.WriteAllText(report, "{\"imza\":\"0123456789abcdef\",\"adet\":1}");
        try
        {
            // 503: rapor kuyrukta kalır.
            var send = CrashReporter.SendPendingAsync();
            // The test answers the upload by hand, so the status code it sends decides what
            // SendPendingAsync does with the file.
            var context = await listener.GetContextAsync();
            var body = new StreamReader(context.Request.InputStream, Encoding.UTF8).ReadToEnd();
            context.Response.StatusCode = 503;
            context.Response.Close();
            await send;
            Assert.Contains("0123456789abcdef", body);
            Assert.True(File.Exists(report));

            // 200: gönderilen rapor silinir.
            send = CrashReporter.SendPendingAsync();
            context = await listener.GetContextAsync();
            context.Response.StatusCode = 200;
            context.Response.Close();
            await send;
            Assert.False(File.Exists(report));
        }
        finally { Environment.SetEnvironmentVariable("ZENMETIX_CRASH_URL", null); }
    }

    /// <summary>
    /// Binds to port 0 so the OS picks a free port, reads that port back, and releases it for the
    /// HttpListener.
    /// </summary>
    private static int FreePort()
    {
        var socket = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
        socket.Start();
        var port = ((IPEndPoint)socket.LocalEndpoint).Port;
        socket.Stop();
        return port;
    }
}
