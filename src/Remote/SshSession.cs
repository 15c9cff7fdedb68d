/*
 * Runs an SSH shell whose terminal lives in the shared web view. The page's "hazir" message starts
 * Connect on a background task with the terminal size. Connect builds the authentication list,
 * checks the server's fingerprint against the one stored on the connection, opens a shell stream
 * and wires its events. Keystrokes and resizes from the page go straight to the shell, while shell
 * output is batched by Output and FlushOutput under _outputLock and posted as base64. Closed acts
 * at most once and flushes pending output before the close message; Closed and Dispose detach the
 * shell and client with Interlocked.Exchange, so only one of them releases each.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Renci.SshNet;
using Renci.SshNet.Common;

namespace Zenmetix.App.Modules.Remote;

/// <summary>
/// SSH kabuğu: bağlantı SSH.NET ile kurulur, terminal sayfada xterm.js ile çizilir. Sunucunun
/// anahtarı kayıtlı olanla eşleşmezse kullanıcıya sorulur ve onaylanırsa kaydedilir.
/// </summary>
public sealed class SshSession : WebRemoteSession
{
    private readonly string _password;
    /// <summary>
    /// Receives the display text for the key and either "new" or "changed", and returns whether to
    /// trust the key; it is always called on the dispatcher thread.
    /// </summary>
    private readonly Func<string, string, bool> _confirmHostKey;
    /// <summary>
    /// Called on the dispatcher thread only after the user accepts a key, so the updated
    /// KnownHostKey is persisted.
    /// </summary>
    private readonly Action _saveConnection;
    private SshClient? _client;
    private ShellStream? _shell;

    public SshSession(RemoteConnection connection,
                      string password,
                      Func<string, string, bool> confirmHostKey,
                      Action saveConnection)
        : base(connection, "ssh")
    {
        _password = password;
        _confirmHostKey = confirmHostKey;
        _saveConnection = saveConnection;
        // The lock and buffer exist before any shell is created, so Output and FlushOutput never
        // find them unset.
        _outputLock = new object();
        _output = new MemoryStream();
    }

    protected override void HandleMessage(string type, JsonElement message)
    {
        switch (type)
        {
            case "hazir":
                // Sayfa hazır olduğunda terminal boyutunu bildirir; bağlantı bu boyutla açılır.
                var cols = (uint)Math.Max(20, message.TryGetProperty("c", out var cs) ? cs.GetInt32() : 80);
                // Rows get a floor of 5 and a default of 24, as columns get 20 and 80: c = 10
                // gives 20 columns, and a missing r gives 24 rows. Both results are positive
                // before the uint cast.
                var rows = (uint)Math.Max(5, message.TryGetProperty("r", out var rs) ? rs.GetInt32() : 24);
                // Connect can block for up to the 20-second timeout and can wait on the host key
                // prompt, so it runs off the thread that delivers page messages.
                Task.Run(() => Connect(cols, rows));
                break;

            case "giris":
                // xterm.js'ten gelen tuş dizisi. Kabuk henüz bağlanmadıysa düşer.
                if (_shell is { } input && message.TryGetProperty("d", out var data))
                {
                    try
                    {
                        // A null string from the page becomes an empty write rather than an
                        // exception.
                        var bytes = Encoding.UTF8.GetBytes(data.GetString() ?? "");
                        input.Write(bytes, 0, bytes.Length);
                        // Flushing sends each keystroke at once instead of leaving it in the
                        // stream's buffer.
                        input.Flush();
                    }
                    catch (Exception) { /* kabuk koptu; ErrorOccurred zaten haber verdi */ }
                }
                break;

            case "boyut":
                // Terminal yeniden boyutlanınca sunucuya yeni pencere boyutu bildirilir;
                // yoksa uzun satırlar yanlış kırılır.
                if (_shell is { } resized)
                {
                    // GetProperty throws if "c" or "r" is missing; the catch swallows that
                    // together with shell errors. Pixel sizes are passed as 0.
                    try { resized.ChangeWindowSize((uint)message.GetProperty("c").GetInt32(), (uint)message.GetProperty("r").GetInt32(), 0, 0); }
                    catch (Exception) { }
                }
                break;
        }
    }

    /// <summary>
    /// Bağlantı arka plan iş parçacığında kurulur; arayüz iş parçacığı beklemez.
    /// </summary>
    private void Connect(uint cols, uint rows)
    {
        var c = Connection;

        // Status events are raised on the dispatcher thread even though Connect runs on a pool
        // thread.
        Web.Dispatcher.Invoke(() => OnStatus("Bağlanıyor…"));

        try
        {
            var authentication = new List<AuthenticationMethod>();
            // The key method is added before the password methods. A key file path made only of
            // spaces counts as no key.
            if (c.PrivateKeyPath.Trim().Length > 0)
            {
                // The passphrase is passed only when it is non-empty.
                var privateKeySource = c.KeyPassphrase.Length > 0
                    ? new PrivateKeyFile(c.PrivateKeyPath, c.KeyPassphrase)
                    : new PrivateKeyFile(c.PrivateKeyPath);
                authentication.Add(new PrivateKeyAuthenticationMethod(c.UserName, privateKeySource));
            }
            if (_password.Length > 0)
            {
                authentication.Add(new PasswordAuthenticationMethod(c.UserName, _password));
                // Bazı sunucular şifreyi "parola" yönteminde değil, etkileşimli istemde
                // ("Password: ") bekler; ikisi de denenir.
                var interactive = new KeyboardInteractiveAuthenticationMethod(c.UserName);
                interactive.AuthenticationPrompt += (_, e) =>
                {
                    foreach (var prompt in e.Prompts)
                        prompt.Response = _password;
                };
                authentication.Add(interactive);
            }
            // With neither a key nor a password, this exception falls to the last catch and is
            // reported as "Bağlanılamadı: " plus its message.
            if (authentication.Count == 0)
                throw new InvalidOperationException("Şifre ya da özel anahtar dosyası gerekli.");

            // Bağlantı denemesi 20 saniyeyle sınırlı.
            var client = new SshClient(new ConnectionInfo(
                    c.Host.Trim(),
                    c.EffectivePort,
                    c.UserName.Trim(),
                    authentication.ToArray())
                { Timeout = TimeSpan.FromSeconds(20) });
            // The client is stored before Connect so that Closed or Dispose can release it even
            // while a connection attempt is still running.
            _client = client;

            client.HostKeyReceived += (_, e) =>
            {
                var fingerprint = e.FingerPrintSHA256;
                // A matching stored fingerprint is trusted without asking. An empty stored key
                // always leads to a prompt marked "new"; a different stored key leads to one
                // marked "changed".
                if (c.KnownHostKey.Length > 0 && c.KnownHostKey == fingerprint)
                {
                    e.CanTrust = true;
                    return;
                }
                var changed = c.KnownHostKey.Length > 0;
                // Onay ana iş parçacığında sorulur.
                var trust = Web.Dispatcher.Invoke(() =>
                    _confirmHostKey($"{e.HostKeyName} SHA256:{fingerprint}", changed ? "changed" : "new"));
                e.CanTrust = trust;
                // The catch filter in Connect reads this flag, so a connect that fails after the
                // user refuses the key reports that reason instead of a generic error.
                _hostKeyRejected = !trust;
                if (trust)
                {
                    // The fingerprint is written onto the shared connection object before it is
                    // saved.
                    c.KnownHostKey = fingerprint;
                    Web.Dispatcher.Invoke(_saveConnection);
                }
            };
            client.KeepAliveInterval = TimeSpan.FromSeconds(30);
            client.Connect();

            // The pixel sizes are 0 and the buffer is 65536 bytes; the terminal type is sent to
            // the server as given.
            var shell = client.CreateShellStream("xterm-256color", cols, rows, 0, 0, 65536);
            _shell = shell;
            // Every chunk goes through the batching in Output instead of being posted on its own.
            shell.DataReceived += (_, e) => Output(e.Data);
            // An empty message makes Closed post its default text.
            shell.Closed += (_, _) => Closed("");
            client.ErrorOccurred += (_, e) => Closed("Bağlantı koptu: " + e.Exception.Message);

            // IsConnected turns true only after the shell stream exists.
            IsConnected = true;
            Post(new { t = "baglandi" });
            Web.Dispatcher.Invoke(() => OnStatus("Bağlandı"));
        }
        catch (SshAuthenticationException)
        {
            // The catches are tried in order: authentication failure first, then a refused host
            // key, then network errors, then anything else.
            Closed("Kimlik doğrulama başarısız: kullanıcı adı, şifre ya da anahtar yanlış.");
        }
        catch (Exception) when (_hostKeyRejected)
        {
            Closed("Sunucunun kimliği onaylanmadığı için bağlanılmadı.");
        }
        catch (SocketException socket)
        {
            Closed($"Sunucuya ulaşılamadı ({c.Host}:{c.EffectivePort}): {socket.Message}");
        }
        catch (Exception exception)
        {
            Closed("Bağlanılamadı: " + exception.Message);
        }
    }

    /// <summary>
    /// Kabuktan gelen parçalar biriktirilir ve 16 ms içinde tek bir iletiyle sayfaya gönderilir;
    /// her parça için ayrı ileti göndermek sayfayı gereksiz yere yorardı.
    /// </summary>
    private readonly object _outputLock;
    private MemoryStream _output;
    private bool _flushPending;
    /// <summary>
    /// 0 until the first Closed call, then 1; Interlocked.Exchange lets exactly one caller pass.
    /// </summary>
    private int _closed;

    /// <summary>
    /// Only the chunk that finds no flush pending schedules one. Any chunk arriving in the next 16
    /// ms is appended to the same buffer and leaves in the same message.
    /// </summary>
    private void Output(byte[] data)
    {
        lock (_outputLock)
        {
            _output.Write(data);
            if (_flushPending)
                return;
            _flushPending = true;
        }

        // The delay is started outside the lock, and the flush runs on the default scheduler.
        Task.Delay(16).ContinueWith(_ => FlushOutput(), TaskScheduler.Default);
    }

    private void FlushOutput()
    {
        byte[] data;
        lock (_outputLock)
        {
            // The flag is cleared inside the lock, so a chunk written after this copy schedules a
            // new flush rather than being stranded.
            _flushPending = false;
            if (_output.Length == 0)
                return;
            data = _output.ToArray();
            // Tampon 1 MiB'ı aştıysa serbest bırakılır, yoksa yeniden kullanılır.
            if (_output.Capacity > 1 << 20)
                _output = new MemoryStream();
            else
                _output.SetLength(0);
        }
        // Base64 keeps raw bytes intact inside the JSON message, including UTF-8 sequences split
        // across chunks.
        Post(new { t = "veri", b64 = Convert.ToBase64String(data) });
    }

    private void Closed(string message)
    {
        // After Dispose has set Disposed, Closed posts nothing; a second call also returns here.
        if (Interlocked.Exchange(ref _closed, 1) == 1 || Disposed)
            return;
        // Bekleyen çıktı kapanış iletisinden önce gönderilir.
        FlushOutput();

        Post(new { t = "kapandi", d = message.Length > 0 ? message : "Oturum kapandı." });
        // BeginInvoke queues the event without waiting, because Closed can be called from
        // SSH.NET's event threads.
        Web.Dispatcher.BeginInvoke(() => OnDisconnected(message));

        var (shell, client) = TakeConnection();
        if (shell != null || client != null)
            // Kaynaklar arka planda serbest bırakılır.
            Task.Run(() => Release(shell, client));
    }

    private (ShellStream? Shell, SshClient? Client) TakeConnection()
        => (Interlocked.Exchange(ref _shell, null), Interlocked.Exchange(ref _client, null));

    private static void Release(ShellStream? shell, SshClient? client)
    {
        try
        {
            shell?.Dispose();
            // Disconnect is called only on a connected client; Dispose follows in every case.
            if (client is { IsConnected: true })
                client.Disconnect();
            client?.Dispose();
        }
        catch (Exception) { }
    }

    public override void Dispose()
    {
        // Disposed is set first so that Post and Closed stop before the web view is disposed.
        Disposed = true;
        var (shell, client) = TakeConnection();
        if (shell != null || client != null)
            Task.Run(() => Release(shell, client));
        base.Dispose();
    }

    /// <summary>
    /// Starts false and is set only by the host key handler.
    /// </summary>
    private bool _hostKeyRejected;
}
