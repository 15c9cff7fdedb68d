/*
 * Runs the remote module's file clients, path helpers, connection store and VNC WebSocket bridge
 * against local endpoints. The FTP, FTPS and SFTP tests need the servers named in the class
 * summary to be running. Each client test creates a uniquely named folder under the user's home
 * folder and removes it afterwards. The host-identity tests pass a confirm callback that records
 * the prompt state it is shown and a save callback that stores the accepted fingerprint, which
 * together show when a prompt happens. The bridge tests stand up their own TCP listener on a port
 * the OS assigns.
 */
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using Zenmetix.App.Modules.Remote;
using Zenmetix.App.Modules.Remote.Files;

namespace Zenmetix.Tests;

/// <summary>
/// Yerel sunucular ci/remote-health.sh ile açılır: sshd 127.0.0.1:2222 (SFTP) ve vsftpd
/// 127.0.0.1:2121 (FTP, açık FTPS), kullanıcı zenmetix-uzak.
/// </summary>
public class FileClientTests
{
    private const string User = "zenmetix-uzak", Password = "Uzak-Test-2026";

    /// <summary>
    /// Port 2222 is used for SFTP only. FTP and FTPS both use 2121, where FTPS is explicit TLS on
    /// the same server.
    /// </summary>
    private static RemoteConnection Connection(RemoteKind kind) => new()
    {
        Kind = kind,
        Host = "127.0.0.1",
        Port = kind == RemoteKind.Sftp ? 2222 : 2121,
        UserName = User,
    };

    [Fact]
    public Task FtpClientBrowsesTransfersResumesAndEdits() => BrowseTransferResumeEdit(RemoteKind.Ftp);

    [Fact]
    public Task SftpClientBrowsesTransfersResumesAndEdits() => BrowseTransferResumeEdit(RemoteKind.Sftp);

    private static async Task BrowseTransferResumeEdit(RemoteKind kind)
    {
        var connection = Connection(kind);
        var asked = new List<string>();
        using IFileClient client = kind == RemoteKind.Sftp
            ? new SftpFileClient(connection, Password, (_, state) => { asked.Add(state); return true; }, sha => connection.KnownHostKey = sha)
            : new FtpFileClient(connection, Password, (_, state) => { asked.Add(state); return true; }, sha => connection.KnownHostKey = sha);
        var ct = CancellationToken.None;
        await client.ConnectAsync(ct);
        Assert.True(client.IsConnected);
        if (kind == RemoteKind.Sftp)
        {
            // İlk bağlantıda sunucu anahtarı sorulur ve kaydedilir.
            Assert.Equal(["new"], asked);
            Assert.NotEmpty(connection.KnownHostKey);
        }

        var home = await client.HomeAsync(ct);
        // An 8-character random suffix keeps concurrent or leftover runs from clashing under the
        // same home folder.
        var root = RemotePath.Combine(home, "zt-" + Guid.NewGuid().ToString("N")[..8]);
        var folder = RemotePath.Combine(root, "Klasör");
        var local = Directory.CreateTempSubdirectory().FullName;
        try
        {
            await client.CreateDirectoryAsync(root, ct);
            await client.CreateDirectoryAsync(folder, ct);
            // 300,000 bytes of i*7 truncated to a byte, a pattern that wraps every 256 bytes, so
            // an offset mistake shows up as a content mismatch.
            var data = Enumerable.Range(0, 300_000).Select(i => (byte)(i * 7)).ToArray();
            var source = Path.Combine(local, "veri.bin");
            File.WriteAllBytes(source, data);
            var half = Path.Combine(local, "yarim.bin");
            File.WriteAllBytes(half, data[..120_000]);

            // Son ilerleme bildirimi tam boyu gösterir; yarım yüklenen dosya kaldığı yerden tamamlanır.
            var remote = RemotePath.Combine(folder, "rapor şğü.bin");
            var reports = new List<long>();
            // The first upload sends only the first 120,000 bytes from offset 0. The second
            // resumes at 120,000 from the full source, so the remote file ends up whole.
            await client.UploadAsync(half, remote, 0, new SyncProgress(p => reports.Add(p.Transferred)), ct);
            Assert.Equal(120_000, reports.Last());
            await client.UploadAsync(source, remote, 120_000, null, ct);
            // The server is this machine, and its user is not shut in: the name stands on its disk as written.
            Assert.True(File.Exists(remote));

            // The folder holds exactly one entry, whose size must equal the full 300,000 bytes.
            // The non-ASCII name must be listed as written.
            var listed = Assert.Single(await client.ListAsync(folder, ct));
            Assert.Equal(("rapor şğü.bin", false, (long)data.Length), (listed.Name, listed.IsDirectory, listed.Size));
            Assert.Equal(remote, listed.FullPath);
            Assert.True(Assert.Single(await client.ListAsync(root, ct)).IsDirectory);
            Assert.Equal(data.Length, (await client.StatAsync(remote, ct))!.Size);
            Assert.Null(await client.StatAsync(RemotePath.Combine(folder, "yok.bin"), ct));

            // İndirme de yarım yerel dosyadan devam eder.
            var back = Path.Combine(local, "geri.bin");
            // The local file already holds the first 50,000 bytes, and the download resumes at
            // that offset. The final comparison checks the whole file byte by byte.
            File.WriteAllBytes(back, data[..50_000]);
            await client.DownloadAsync(remote, back, 50_000, null, ct);
            Assert.Equal(data, File.ReadAllBytes(back));

            // Octal 640 must read back both as the text rw-r----- and as the same numeric mode.
            await client.SetPermissionsAsync(remote, Convert.ToInt32("640", 8), ct);
            var stat = (await client.StatAsync(remote, ct))!;
            Assert.Equal("rw-r-----", stat.Permissions);
            Assert.Equal(Convert.ToInt32("640", 8), stat.Mode);

            var renamed = RemotePath.Combine(folder, "yeni ad.bin");
            await client.RenameAsync(remote, renamed, ct);
            Assert.Equal(["yeni ad.bin"], (await client.ListAsync(folder, ct)).Select(e => e.Name));
            await client.DeleteFileAsync(renamed, ct);
            Assert.Empty(await client.ListAsync(folder, ct));
        }
        finally
        {
            // On the normal path, root still holds the emptied subfolder, so this delete has to
            // remove it too. The null Stat after the finally block confirms that.
            await client.DeleteDirectoryAsync(root, ct);
            Directory.Delete(local, true);
        }
        Assert.Null(await client.StatAsync(root, ct));
    }

    [Fact]
    public async Task SftpAsksAgainOnlyWhenTheHostKeyChanged()
    {
        var connection = Connection(RemoteKind.Sftp);
        var states = new List<string>();
        // Every client here shares one recording callback, so the list shows the prompts across
        // all three connects.
        ConfirmIdentity confirm = (_, state) => { states.Add(state); return true; };
        using (var first = new SftpFileClient(connection, Password, confirm, sha => connection.KnownHostKey = sha))
            await first.ConnectAsync(CancellationToken.None);
        // Kayıtlı anahtar eşleşince sorulmaz.
        using (var second = new SftpFileClient(connection, Password, confirm, sha => connection.KnownHostKey = sha))
            await second.ConnectAsync(CancellationToken.None);
        Assert.Equal(["new"], states);

        // Kaydedilenden farklı anahtar "changed" diye sorulur; reddedilirse bağlanılmaz.
        connection.KnownHostKey = "baska-anahtar";
        // The save callback fails the test if it is reached, because a refused key must never be
        // stored.
        using var third = new SftpFileClient(connection, Password, (_, state) => { states.Add(state); return false; }, _ => Assert.Fail("kaydedilmemeli"));
        await Assert.ThrowsAnyAsync<Exception>(() => third.ConnectAsync(CancellationToken.None));
        Assert.Equal(["new", "changed"], states);
        Assert.False(third.IsConnected);
    }

    [Fact]
    public async Task FtpsAsksForTheSelfSignedCertificateAndRemembersIt()
    {
        var connection = Connection(RemoteKind.Ftps);
        var states = new List<string>();
        // Kind Ftps goes through FtpFileClient on port 2121. The certificate's fingerprint is
        // stored through the same save callback used for SFTP keys.
        using (var client = new FtpFileClient(connection, Password, (_, state) => { states.Add(state); return true; }, sha => connection.KnownHostKey = sha))
        {
            await client.ConnectAsync(CancellationToken.None);
            // Listeleme veri kanalını da şifreli açar.
            await client.ListAsync(await client.HomeAsync(CancellationToken.None), CancellationToken.None);
        }
        Assert.Equal(["new"], states);
        // The stored fingerprint is 64 characters long.
        Assert.Equal(64, connection.KnownHostKey.Length);

        // This confirm callback would record "?" and refuse. The connect succeeds and the list
        // stays ["new"], which shows that a remembered certificate causes no prompt.
        using var again = new FtpFileClient(connection, Password, (_, _) => { states.Add("?"); return false; }, _ => { });
        await again.ConnectAsync(CancellationToken.None);
        Assert.Equal(["new"], states);

        // Tanınmayan sertifika reddedilince bağlantı kurulmaz.
        var stranger = Connection(RemoteKind.Ftps);
        using var refused = new FtpFileClient(stranger, Password, (_, _) => false, _ => { });
        await Assert.ThrowsAnyAsync<Exception>(() => refused.ConnectAsync(CancellationToken.None));
        Assert.False(refused.IsConnected);
    }

    [Fact]
    public void SftpWithoutPasswordOrKeyFailsBeforeConnecting()
        => Assert.Throws<InvalidOperationException>(() => SftpFileClient.BuildConnectionInfo(Connection(RemoteKind.Sftp), ""));

    /// <summary>Progress&lt;T&gt; raporları iş parçacığı havuzuna atar; test sırayla görmek ister.</summary>
    private sealed class SyncProgress(Action<TransferProgress> report) : IProgress<TransferProgress>
    {
        /// <summary>
        /// The delegate runs on the reporting thread before Report returns. That is why
        /// reports.Last() is already the final value once UploadAsync has completed.
        /// </summary>
        public void Report(TransferProgress value) => report(value);
    }
}

public class RemotePathTests
{
    [Fact]
    public void PathsAreSplitAndJoinedWithSlashesUpToTheRoot()
    {
        // A trailing slash is ignored when taking the name. The parent of a top-level path is "/",
        // and a relative name with no slash has the parent "".
        Assert.Equal("b.txt", RemotePath.Name("/a/b.txt"));
        Assert.Equal("b", RemotePath.Name("/a/b/"));
        Assert.Equal("/a", RemotePath.Parent("/a/b"));
        Assert.Equal("/", RemotePath.Parent("/a"));
        Assert.Equal("", RemotePath.Parent("a"));
        // Combine joins with exactly one slash. With an empty base, the result stays relative.
        Assert.Equal("/a/b/c.txt", RemotePath.Combine("/a/", "b/c.txt"));
        Assert.Equal("/x", RemotePath.Combine("/", "x"));
        Assert.Equal("x", RemotePath.Combine("", "x"));
    }

    [Fact]
    public void ModesConvertBetweenTextAndNumber()
    {
        // ModeText renders the nine permission letters without a type character. -1, meaning
        // unknown, gives "".
        Assert.Equal("rwxr-xr-x", RemotePath.ModeText(Convert.ToInt32("755", 8)));
        Assert.Equal("", RemotePath.ModeText(-1));
        // ModeFromText skips a leading type character such as 'd' or '-'. Text that is not a
        // permission string gives -1.
        Assert.Equal(Convert.ToInt32("755", 8), RemotePath.ModeFromText("drwxr-xr-x"));
        Assert.Equal(Convert.ToInt32("644", 8), RemotePath.ModeFromText("-rw-r--r--"));
        // setuid/sticky harfleri çalıştırma hakkını da taşır, büyük harfleri taşımaz.
        Assert.Equal(Convert.ToInt32("755", 8), RemotePath.ModeFromText("-rwsr-xr-t"));
        Assert.Equal(Convert.ToInt32("644", 8), RemotePath.ModeFromText("-rwSr--r-T"));
        Assert.Equal(-1, RemotePath.ModeFromText("bozuk"));
    }

    [Fact]
    public void SizesAreWrittenInTurkish()
    {
        Assert.Equal("512 B", Bytes.Format(512));
        // Units step by 1024 and use a comma as the decimal separator: 1536 is 1.5 × 1024, written
        // "1,5 KB", and 250 << 20 is 250 MB.
        Assert.Equal("1,5 KB", Bytes.Format(1536));
        Assert.Equal("250 MB", Bytes.Format(250L << 20));
    }
}

public class RemoteStoreTests
{
    [Fact]
    public void ConnectionsRoundTripWithKindsAsNames()
    {
        // The store root comes from ZENMETIX_REMOTE_ROOT. When it is unset, a temp folder is used
        // so the test does not touch a real store.
        if (Environment.GetEnvironmentVariable("ZENMETIX_REMOTE_ROOT") is not { Length: > 0 })
            Environment.SetEnvironmentVariable("ZENMETIX_REMOTE_ROOT", Directory.CreateTempSubdirectory().FullName);
        // Whatever connections already exist are loaded first and written back in finally, so the
        // store ends up as it was.
        var saved = RemoteStore.Load();
        try
        {
            var connection = new RemoteConnection { Kind = RemoteKind.Sftp, Name = "Yedek sunucu", Host = "127.0.0.1", Port = 2222, KnownHostKey = "abc" };
            RemoteStore.Save([connection]);
            var text = File.ReadAllText(Path.Combine(Environment.GetEnvironmentVariable("ZENMETIX_REMOTE_ROOT")!, "baglantilar.json"));
            // The kind is saved as its name, not its number, and EffectivePort is not written. On
            // load it still gives 2222 from the stored Port.
            Assert.Contains("\"Sftp\"", text);
            Assert.DoesNotContain("EffectivePort", text);
            var loaded = Assert.Single(RemoteStore.Load());
            Assert.Equal((connection.Id, RemoteKind.Sftp, "Yedek sunucu", 2222, "abc"), (loaded.Id, loaded.Kind, loaded.Name, loaded.EffectivePort, loaded.KnownHostKey));
        }
        finally
        {
            RemoteStore.Save(saved);
        }
    }
}

public class VncBridgeTests
{
    [Fact]
    public async Task BridgePipesBytesBothWaysToTheServer()
    {
        // VNC sunucusu yerine gelen baytı büyük harfe çevirip geri yollayan yerel bir dinleyici.
        var server = new TcpListener(IPAddress.Loopback, 0);
        server.Start();
        var serving = Task.Run(async () =>
        {
            using var client = await server.AcceptTcpClientAsync();
            var stream = client.GetStream();
            var buffer = new byte[64];
            int n;
            while ((n = await stream.ReadAsync(buffer)) > 0)
                await stream.WriteAsync(buffer.AsMemory(0, n).ToArray().Select(b => (byte)char.ToUpperInvariant((char)b)).ToArray());
        });
        using var bridge = new VncBridge("127.0.0.1", ((IPEndPoint)server.LocalEndpoint).Port);

        using var socket = new ClientWebSocket();
        // The bridge has to agree to the "binary" subprotocol offered by the client.
        socket.Options.AddSubProtocol("binary");
        await socket.ConnectAsync(new Uri(bridge.Url), CancellationToken.None);
        Assert.Equal("binary", socket.SubProtocol);
        await socket.SendAsync("rfb 003.008"u8.ToArray(), WebSocketMessageType.Binary, true, CancellationToken.None);
        var received = new byte[64];
        var result = await socket.ReceiveAsync(received, CancellationToken.None);
        Assert.Equal("RFB 003.008", System.Text.Encoding.ASCII.GetString(received, 0, result.Count));
        server.Stop();
    }

    [Fact]
    public async Task WrongPathIsRefusedAndAMissingServerClosesTheSocket()
    {
        // Starting and stopping a listener reserves a port number on which nothing listens any
        // more.
        var closed = new TcpListener(IPAddress.Loopback, 0);
        closed.Start();
        var port = ((IPEndPoint)closed.LocalEndpoint).Port;
        closed.Stop();

        using (var bridge = new VncBridge("127.0.0.1", port))
        {
            using var wrong = new ClientWebSocket();
            // The last four characters of the URL are replaced with "0000", and the handshake on
            // that URL must be refused.
            await Assert.ThrowsAsync<WebSocketException>(() => wrong.ConnectAsync(new Uri(bridge.Url[..^4] + "0000"), CancellationToken.None));
        }
        using (var bridge = new VncBridge("127.0.0.1", port))
        {
            using var socket = new ClientWebSocket();
            await socket.ConnectAsync(new Uri(bridge.Url), CancellationToken.None);
            // On the correct URL the WebSocket opens, but the bridge cannot reach the TCP port, so
            // the first message is a close with EndpointUnavailable.
            var result = await socket.ReceiveAsync(new byte[16], CancellationToken.None);
            Assert.Equal(WebSocketMessageType.Close, result.MessageType);
            Assert.Equal(WebSocketCloseStatus.EndpointUnavailable, socket.CloseStatus);
        }
    }
}
