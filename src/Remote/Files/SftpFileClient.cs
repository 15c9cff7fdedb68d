/*
 * Implements IFileClient over SSH.NET's SftpClient. BuildConnectionInfo assembles the
 * authentication methods from the key file and password. ConnectAsync adds a host-key check
 * against the stored SHA-256 fingerprint and asks the user when it differs or is missing. It also
 * turns a rejected identity and an authentication failure into readable exceptions. Listings and
 * stat map ISftpFile data, permission bits included, into FileEntry. Transfers copy streams by
 * hand through CopyAsync, which resumes at a byte offset and throttles progress. Dispose
 * disconnects in the background.
 */
using System.Diagnostics;
using System.IO;
using Renci.SshNet;
using Renci.SshNet.Common;

namespace Zenmetix.App.Modules.Remote.Files;

/// <summary>SFTP (SSH.NET). Şifre ana kimlik doğrulaması; anahtar dosyasıyla anahtar; sunucu şifreyi klavye-etkileşimliyle sorarsa o yöntem de eklenir.</summary>
public sealed class SftpFileClient : IFileClient
{
    private readonly RemoteConnection _connection;
    private readonly string _password;
    private readonly ConfirmIdentity _confirm;
    private readonly Action<string> _rememberIdentity;
    private SftpClient? _client;
    /// <summary>
    /// Set by the host-key handler and read by the catch filter in ConnectAsync to tell a refused
    /// identity apart from other connection failures.
    /// </summary>
    private bool _identityRejected;

    public SftpFileClient(RemoteConnection connection, string password, ConfirmIdentity confirm, Action<string> rememberIdentity)
    {
        _connection = connection; _password = password; _confirm = confirm; _rememberIdentity = rememberIdentity;
    }

    public bool IsConnected => _client?.IsConnected == true;

    private SftpClient Client => _client ?? throw new InvalidOperationException("Bağlantı açık değil.");

    /// <summary>Şifre, anahtar dosyası ve (anahtarlı ise şifreli anahtardaki) geçiş ifadesinden kimlik doğrulama yöntemlerini kurar.</summary>
    internal static ConnectionInfo BuildConnectionInfo(RemoteConnection c, string password)
    {
        var methods = new List<AuthenticationMethod>();
        if (c.PrivateKeyPath.Trim().Length > 0)
        {
            // The passphrase overload is used only when a passphrase is non-empty.
            var key = c.KeyPassphrase.Length > 0
                ? new PrivateKeyFile(c.PrivateKeyPath, c.KeyPassphrase)
                : new PrivateKeyFile(c.PrivateKeyPath);
            methods.Add(new PrivateKeyAuthenticationMethod(c.UserName, key));
        }
        if (password.Length > 0)
        {
            methods.Add(new PasswordAuthenticationMethod(c.UserName, password));
            var ki = new KeyboardInteractiveAuthenticationMethod(c.UserName);
            // Every keyboard-interactive prompt is answered with the same password.
            ki.AuthenticationPrompt += (_, e) => { foreach (var p in e.Prompts) p.Response = password; };
            methods.Add(ki);
        }
        // With neither a key path nor a password this throws before any network activity.
        if (methods.Count == 0) throw new InvalidOperationException("Şifre ya da özel anahtar dosyası gerekli.");
        return new ConnectionInfo(c.Host.Trim(), c.EffectivePort, c.UserName.Trim(), methods.ToArray())
        {
            Timeout = TimeSpan.FromSeconds(20)
        };
    }

    public async Task ConnectAsync(CancellationToken ct)
    {
        var c = _connection;
        // OperationTimeout (60 s) bounds each SFTP request, separate from the 20 s connection
        // Timeout.
        var client = new SftpClient(BuildConnectionInfo(c, _password)) { OperationTimeout = TimeSpan.FromSeconds(60) };
        client.HostKeyReceived += (_, e) =>
        {
            var sha = e.FingerPrintSHA256;
            // A matching stored fingerprint is trusted silently; any other value prompts with
            // "changed" or "new" and records a refusal in _identityRejected.
            if (c.KnownHostKey.Length > 0 && c.KnownHostKey == sha) { e.CanTrust = true; return; }
            var ok = _confirm($"{e.HostKeyName} SHA256:{sha}", c.KnownHostKey.Length > 0 ? "changed" : "new");
            e.CanTrust = ok;
            _identityRejected = !ok;
            if (ok) _rememberIdentity(sha);
        };
        _client = client;
        // A refused host key surfaces as SshConnectionException, and the flag filter turns it into
        // a clear message. Every failure path calls Dispose, which clears _client.
        try { await client.ConnectAsync(ct); }
        catch (SshConnectionException) when (_identityRejected) { Dispose(); throw new InvalidOperationException("Sunucunun kimliği onaylanmadığı için bağlanılmadı."); }
        catch (SshAuthenticationException) { Dispose(); throw new InvalidOperationException("Kimlik doğrulama başarısız: kullanıcı adı, şifre ya da anahtar yanlış."); }
        catch { Dispose(); throw; }
    }

    public Task<string> HomeAsync(CancellationToken ct)
    {
        // WorkingDirectory is read synchronously from the connected client; an empty value falls
        // back to "/".
        var dir = Client.WorkingDirectory;
        return Task.FromResult(string.IsNullOrEmpty(dir) ? "/" : dir);
    }

    public async Task<List<FileEntry>> ListAsync(string path, CancellationToken ct)
    {
        var entries = new List<FileEntry>();
        await foreach (var f in Client.ListDirectoryAsync(path, ct))
        {
            if (f.Name is "." or "..") continue;
            entries.Add(ToEntry(f));
        }
        return entries;
    }

    private static FileEntry ToEntry(Renci.SshNet.Sftp.ISftpFile f)
    {
        // Each flag sets one bit. For example, owner rwx with group and others r-x gives
        // 0b111101101 = 493 = octal 755. Setuid, setgid and sticky bits are not represented.
        int mode = (f.OwnerCanRead ? 0b100000000 : 0) | (f.OwnerCanWrite ? 0b010000000 : 0) | (f.OwnerCanExecute ? 0b001000000 : 0)
                 | (f.GroupCanRead ? 0b000100000 : 0) | (f.GroupCanWrite ? 0b000010000 : 0) | (f.GroupCanExecute ? 0b000001000 : 0)
                 | (f.OthersCanRead ? 0b000000100 : 0) | (f.OthersCanWrite ? 0b000000010 : 0) | (f.OthersCanExecute ? 0b000000001 : 0);
        return new FileEntry(f.Name, f.FullName, f.IsDirectory, f.IsDirectory ? 0 : f.Length,
            f.LastWriteTime, RemotePath.ModeText(mode), mode, f.IsSymbolicLink);
    }

    public async Task<FileEntry?> StatAsync(string path, CancellationToken ct)
    {
        // Only a missing path maps to null; other errors propagate.
        try { return ToEntry(await Client.GetAsync(path, ct)); }
        catch (Renci.SshNet.Common.SftpPathNotFoundException) { return null; }
    }

    public async Task DownloadAsync(string remotePath, string localPath, long resumeFrom, IProgress<TransferProgress>? progress, CancellationToken ct)
    {
        await using var source = await Client.OpenAsync(remotePath, FileMode.Open, FileAccess.Read, ct);
        // When resuming, the local file is opened without truncation, otherwise it is created or
        // emptied.
        await using var target = new FileStream(localPath, resumeFrom > 0 ? FileMode.OpenOrCreate : FileMode.Create, FileAccess.Write, FileShare.None, 81920, useAsync: true);
        if (resumeFrom > 0)
        {
            // Both streams are placed at the same offset, so the copy continues exactly where the
            // partial file stopped.
            source.Seek(resumeFrom, SeekOrigin.Begin);
            target.Seek(resumeFrom, SeekOrigin.Begin);
            target.SetLength(resumeFrom); // yarım kalan dosya daha uzunsa fazla kuyruk kesilir
        }
        await CopyAsync(source, target, resumeFrom, progress, ct);
    }

    public async Task UploadAsync(string localPath, string remotePath, long resumeFrom, IProgress<TransferProgress>? progress, CancellationToken ct)
    {
        await using var source = new FileStream(localPath, FileMode.Open, FileAccess.Read, FileShare.Read, 81920, useAsync: true);
        await using var target = await Client.OpenAsync(remotePath, resumeFrom > 0 ? FileMode.OpenOrCreate : FileMode.Create, FileAccess.Write, ct);
        if (resumeFrom > 0)
        {
            source.Seek(resumeFrom, SeekOrigin.Begin);
            target.Seek(resumeFrom, SeekOrigin.Begin);
        }
        else
        {
            // A fresh upload empties the remote file so a shorter source leaves no old tail.
            target.SetLength(0);
        }
        await CopyAsync(source, target, resumeFrom, progress, ct);
    }

    /// <summary>
    /// done starts at start, so reported bytes are absolute positions, while speed counts only this
    /// run. For example, resuming at 1,000,000 and copying 4,000,000 in 2 s reports 5,000,000 bytes
    /// at 2,000,000 B/s. Math.Max avoids dividing by zero.
    /// </summary>
    internal static async Task CopyAsync(Stream source, Stream target, long start, IProgress<TransferProgress>? progress, CancellationToken ct)
    {
        var buffer = new byte[128 * 1024];
        long done = start, sinceStart = 0;
        var clock = Stopwatch.StartNew();
        long lastReport = 0;
        int read;
        while ((read = await source.ReadAsync(buffer, ct)) > 0)
        {
            await target.WriteAsync(buffer.AsMemory(0, read), ct);
            done += read; sinceStart += read;
            // Inside the loop, reports go out at most every 250 ms; the final report after the
            // flush is always sent when progress is given.
            if (progress != null && clock.ElapsedMilliseconds - lastReport >= 250)
            {
                lastReport = clock.ElapsedMilliseconds;
                progress.Report(new TransferProgress(done, sinceStart / Math.Max(0.001, clock.Elapsed.TotalSeconds)));
            }
        }
        await target.FlushAsync(ct);
        progress?.Report(new TransferProgress(done, sinceStart / Math.Max(0.001, clock.Elapsed.TotalSeconds)));
    }

    public Task CreateDirectoryAsync(string path, CancellationToken ct) => Client.CreateDirectoryAsync(path, ct);
    public Task DeleteFileAsync(string path, CancellationToken ct) => Client.DeleteFileAsync(path, ct);

    /// <summary>
    /// Deletes recursively, children first. Links are removed as entries and not followed, so their
    /// targets stay untouched. The emptied folder is removed last.
    /// </summary>
    public async Task DeleteDirectoryAsync(string path, CancellationToken ct)
    {
        foreach (var e in await ListAsync(path, ct))
        {
            if (e.IsDirectory && !e.IsLink) await DeleteDirectoryAsync(e.FullPath, ct);
            else await Client.DeleteFileAsync(e.FullPath, ct);
        }
        await Client.DeleteDirectoryAsync(path, ct);
    }

    public Task RenameAsync(string from, string to, CancellationToken ct) => Client.RenameFileAsync(from, to, ct);

    public Task SetPermissionsAsync(string path, int mode, CancellationToken ct) =>
        Task.Run(() => Client.ChangePermissions(path, short.Parse(Convert.ToString(mode, 8))), ct);

    public void Dispose()
    {
        // As in the FTP client, but Disconnect has no timeout; errors are ignored before
        // disposing.
        var c = _client;
        _client = null;
        if (c == null) return;
        _ = Task.Run(() =>
        {
            try { c.Disconnect(); } catch (Exception) { }
            c.Dispose();
        });
    }
}
