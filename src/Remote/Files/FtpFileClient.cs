/*
 * Wraps a FluentFTP async client behind IFileClient for plain FTP and FTPS. ConnectAsync builds
 * the settings from the RemoteConnection, hooks certificate validation and stores the client.
 * Every later call goes through the Client property, which throws until a connect succeeds and
 * again after Dispose. When a certificate has policy errors, its SHA-256 is compared with the
 * stored known key; if they differ, the user is asked through the confirm delegate. The answer is
 * cached for this instance. Transfer progress passes through a throttling adapter, and Dispose
 * disconnects in the background.
 */
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using FluentFTP;

namespace Zenmetix.App.Modules.Remote.Files;

/// <summary>
/// FTP ve FTPS.
/// </summary>
public sealed class FtpFileClient : IFileClient
{
    private readonly RemoteConnection _connection;
    private readonly string _password;
    private readonly ConfirmIdentity _confirm;
    private readonly Action<string> _rememberIdentity;
    private AsyncFtpClient? _client;
    /// <summary>
    /// Cache the user's answer so later validations on this instance reuse it instead of prompting
    /// again; once a rejection is recorded, it wins over everything except a chain with no policy
    /// errors.
    /// </summary>
    private bool _identityRejected, _identityAccepted;

    public FtpFileClient(RemoteConnection connection, string password, ConfirmIdentity confirm, Action<string> rememberIdentity)
    {
        _connection = connection; _password = password; _confirm = confirm; _rememberIdentity = rememberIdentity;
    }

    public bool IsConnected => _client?.IsConnected == true;

    private AsyncFtpClient Client => _client ?? throw new InvalidOperationException("Bağlantı açık değil.");

    public async Task ConnectAsync(CancellationToken ct)
    {
        var c = _connection;
        // Ftps chooses implicit or explicit TLS from FtpsImplicit, and any other kind is
        // unencrypted. ValidateAnyCertificate is false so the ValidateCertificate handler below
        // makes the decision.
        var config = new FtpConfig
        {
            EncryptionMode = c.Kind == RemoteKind.Ftps
                ? (c.FtpsImplicit ? FtpEncryptionMode.Implicit : FtpEncryptionMode.Explicit)
                : FtpEncryptionMode.None,
            DataConnectionType = c.FtpActiveMode ? FtpDataConnectionType.AutoActive : FtpDataConnectionType.PASV,
            ConnectTimeout = 20000, ReadTimeout = 30000,
            ValidateAnyCertificate = false, RetryAttempts = 1
        };
        // A user name that is blank after trimming becomes "anonymous"; the password is passed
        // untrimmed.
        var client = new AsyncFtpClient(c.Host.Trim(), new NetworkCredential(
            c.UserName.Trim().Length > 0 ? c.UserName.Trim() : "anonymous", _password), c.EffectivePort, config);
        client.ValidateCertificate += (_, e) => e.Accept = Validate(e);
        // If Connect fails or is cancelled, the field is reset and the client disposed, so
        // IsConnected is false and Client throws.
        _client = client;
        try { await client.Connect(ct); }
        catch { _client = null; client.Dispose(); throw; }
    }

    private bool Validate(FtpSslValidationEventArgs e)
    {
        // A chain with no policy errors is accepted without hashing or prompting.
        if (e.PolicyErrors == System.Net.Security.SslPolicyErrors.None) return true;
        if (_identityRejected) return false;
        // Convert.ToHexString gives 64 uppercase hex characters, so KnownHostKey must be stored in
        // that exact form for the equality check to match.
        var sha = Convert.ToHexString(SHA256.HashData(e.Certificate.GetRawCertData()));
        if (_identityAccepted || (_connection.KnownHostKey.Length > 0 && _connection.KnownHostKey == sha)) return true;
        var subject = e.Certificate.Subject;
        // "changed" is passed when a known key exists but differs from this certificate, and "new"
        // when none was stored.
        if (!_confirm($"Sertifika: {subject}\nSHA256: {Group(sha)}\nUyarı: {e.PolicyErrorMessage}",
            _connection.KnownHostKey.Length > 0 ? "changed" : "new"))
        { _identityRejected = true; return false; }
        // The remembered value is the plain hex string, without the colons that Group adds for
        // display.
        _identityAccepted = true; _rememberIdentity(sha);
        return true;
    }

    /// <summary>
    /// Splits hex into byte pairs, for example "AB12CD" becomes "AB:12:CD"; an odd trailing
    /// character is dropped.
    /// </summary>
    private static string Group(string hex) =>
        string.Join(":", Enumerable.Range(0, hex.Length / 2).Select(i => hex.Substring(i * 2, 2)));

    public async Task<string> HomeAsync(CancellationToken ct)
    {
        var dir = await Client.GetWorkingDirectory(ct);
        return string.IsNullOrEmpty(dir) ? "/" : dir;
    }

    public async Task<List<FileEntry>> ListAsync(string path, CancellationToken ct)
    {
        var entries = await Client.GetListing(path, FtpListOption.AllFiles, ct);
        return entries.Where(i => i.Name is not "." and not "..").Select(ToEntry).ToList();
    }

    private static FileEntry ToEntry(FtpListItem i)
    {
        bool dir = i.Type == FtpObjectType.Directory
            || (i.Type == FtpObjectType.Link && i.LinkObject?.Type == FtpObjectType.Directory);
        // Chmod holds octal digits as a decimal number, for example 755 is parsed base 8 to 493;
        // zero or less gives -1, meaning unknown.
        int mode = i.Chmod > 0 ? Convert.ToInt32(i.Chmod.ToString(), 8) : -1;
        // A listing string such as "drwxr-xr-x" yields "rwxr-xr-x" by dropping the type character;
        // otherwise the text is built from mode.
        string modeText = i.RawPermissions is { Length: >= 10 } rp ? rp[1..10] : RemotePath.ModeText(mode);
        if (mode < 0 && i.RawPermissions is { Length: >= 10 } raw) mode = RemotePath.ModeFromText(raw);
        // Directories report size 0, and DateTime.MinValue, meaning no date, becomes null.
        return new FileEntry(i.Name, i.FullName, dir, dir ? 0 : i.Size,
            i.Modified == DateTime.MinValue ? null : i.Modified, modeText, mode, i.Type == FtpObjectType.Link);
    }

    public async Task<FileEntry?> StatAsync(string path, CancellationToken ct)
    {
        var info = await Client.GetObjectInfo(path, true, ct);
        if (info != null) return ToEntry(info);
        // A server with MLST answers GetObjectInfo reliably, so a null result means the path is
        // absent and the slower existence probes are skipped.
        if (Client.HasFeature(FtpCapability.MLST)) return null;
        // Without MLST the file probe runs first, and the size falls back to -1 if it can't be
        // read; mode is unknown (-1, empty text).
        if (await Client.FileExists(path, ct))
            return new FileEntry(RemotePath.Name(path), path, false, await Client.GetFileSize(path, -1, ct), null, "", -1, false);
        return await Client.DirectoryExists(path, ct)
            ? new FileEntry(RemotePath.Name(path), path, true, 0, null, "", -1, false) : null;
    }

    private static IProgress<FtpProgress>? Wrap(IProgress<TransferProgress>? progress) =>
        progress is null ? null : new ThrottledProgress(progress);

    public async Task DownloadAsync(string remotePath, string localPath, long resumeFrom, IProgress<TransferProgress>? progress, CancellationToken ct)
    {
        // resumeFrom only selects Resume or Overwrite; the offset itself is not passed to the
        // library. Only FtpStatus.Failed throws.
        var status = await Client.DownloadFile(localPath, remotePath,
            resumeFrom > 0 ? FtpLocalExists.Resume : FtpLocalExists.Overwrite, FtpVerify.None, Wrap(progress), ct);
        if (status == FtpStatus.Failed) throw new IOException("Dosya indirilemedi.");
    }

    public async Task UploadAsync(string localPath, string remotePath, long resumeFrom, IProgress<TransferProgress>? progress, CancellationToken ct)
    {
        var mode = resumeFrom > 0 ? FtpRemoteExists.Resume : FtpRemoteExists.Overwrite;
        FtpStatus status;
        // The first attempt does not create remote folders. If it fails or throws while still
        // connected and not cancelled, it is retried once with folder creation on. Cancellation
        // and lost connections propagate.
        try { status = await Client.UploadFile(localPath, remotePath, mode, false, FtpVerify.None, Wrap(progress), ct); }
        catch (Exception ex) when (ex is not OperationCanceledException && ct.IsCancellationRequested == false && Client.IsConnected) { status = FtpStatus.Failed; }
        if (status == FtpStatus.Failed)
            status = await Client.UploadFile(localPath, remotePath, mode, true, FtpVerify.None, Wrap(progress), ct);
        if (status == FtpStatus.Failed) throw new IOException("Dosya yüklenemedi.");
    }

    public Task CreateDirectoryAsync(string path, CancellationToken ct) => Client.CreateDirectory(path, true, ct);
    public Task DeleteFileAsync(string path, CancellationToken ct) => Client.DeleteFile(path, ct);
    public Task DeleteDirectoryAsync(string path, CancellationToken ct) => Client.DeleteDirectory(path, ct);
    public Task RenameAsync(string from, string to, CancellationToken ct) => Client.Rename(from, to, ct);

    /// <summary>chmod sekizli rakamlar ("755") olarak gider.</summary>
    public Task SetPermissionsAsync(string path, int mode, CancellationToken ct) =>
        Client.SetFilePermissions(path, int.Parse(Convert.ToString(mode, 8)), ct);

    public void Dispose()
    {
        // Clearing the field first makes Client throw at once. The disconnect gets three seconds
        // on a background task with errors ignored, and Dispose returns without waiting.
        var c = _client;
        _client = null;
        if (c == null) return;
        _ = Task.Run(async () =>
        {
            try { using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(3)); await c.Disconnect(timeout.Token); }
            catch (Exception) { }
            c.Dispose();
        });
    }

    /// <summary>%100 (transfer bitişi) bildirimi her zaman gönderilir, ara değerler kısılır.</summary>
    private sealed class ThrottledProgress(IProgress<TransferProgress> inner) : IProgress<FtpProgress>
    {
        private readonly Stopwatch _clock = Stopwatch.StartNew();
        /// <summary>
        /// Starting at -250 lets the first report through at time 0.
        /// </summary>
        private long _last = -250;

        public void Report(FtpProgress value)
        {
            var now = _clock.ElapsedMilliseconds;
            // Reports less than 250 ms after the last forwarded one are dropped unless Progress
            // has reached 100.
            if (now - _last < 250 && value.Progress < 100) return;
            _last = now;
            inner.Report(new TransferProgress(value.TransferredBytes, value.TransferSpeed));
        }
    }
}
