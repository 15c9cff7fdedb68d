/*
 * Gives database connections a loopback port that SSH forwards to a remote server, and lets all
 * handles built from the same settings share one SSH client and forward. OpenAsync resolves the
 * SSH credentials, taking them from a saved remote definition when one is selected, and builds a
 * key from them and the target. It makes concurrent openers of one key wait their turn, then
 * reuses a live pooled entry or connects a new one. Each handle adds one user to the shared entry,
 * and the last Dispose stops the forward and disposes the client.
 */
using System.Net;
using System.Net.Sockets;
using Renci.SshNet;

namespace Zenmetix.App.Modules.Database;

/// <summary>
/// Uzak MSSQL/MySQL/PostgreSQL örneğine SSH üzerinden yerel port yönlendirmesiyle erişmek için tünel.
/// Aynı SSH sunucusu ve hedefe giden tüneller oturumlar arasında paylaşılıyor.
/// </summary>
public sealed class SshTunnel : IDisposable
{
    /// <summary>
    /// Anahtara göre paylaşılan tüneller; Gates aynı anahtar için eş zamanlı açılışları sıraya koyuyor.
    /// </summary>
    private static readonly Dictionary<string, Shared> Pool = [];
    /// <summary>
    /// All reads and writes of Pool, Gates and Shared.Users happen under lock (Pool).
    /// </summary>
    private static readonly Dictionary<string, SemaphoreSlim> Gates = [];

    private readonly string _key;
    private readonly Shared _shared;
    /// <summary>
    /// Set to 1 by the first Dispose, so each handle gives back its use only once.
    /// </summary>
    private int _disposed;

    private SshTunnel(string key, Shared shared)
    {
        _key = key;
        _shared = shared;
    }

    /// <summary>
    /// The port the forward bound on loopback; the OS chose it, because ConnectAsync asks for port
    /// 0.
    /// </summary>
    public int LocalPort => (int)_shared.Port.BoundPort;

    /// <summary>SSH bağlantısı kopmuşsa ya da yönlendirme durmuşsa false.</summary>
    public bool IsAlive => _shared.Alive;

    /// <summary>Bağlantı tanımına uyan canlı bir tünel varsa onu paylaşır, yoksa yenisini açar.</summary>
    public static async Task<SshTunnel> OpenAsync(DbConnectionInfo info, CancellationToken ct)
    {
        var host = info.SshHost;
        var user = info.SshUser;
        var password = info.SshPassword;
        var keyPath = info.SshKeyPath;
        // A zero or negative SshPort falls back to the standard SSH port 22.
        var sshPort = info.SshPort > 0 ? info.SshPort : 22;
        var keyPassphrase = "";

        // Kaydedilen SSH bağlantı tanımı seçiliyse bilgiler oradan çekiliyor.
        if (info.SshConnectionId.Length > 0)
        {
            var saved = Remote.RemoteStore.Load().FirstOrDefault(r => r.Id == info.SshConnectionId);
            if (saved is not null)
            {
                host = saved.Host;
                sshPort = saved.EffectivePort;
                user = saved.UserName;
                password = saved.Password;
                keyPath = saved.PrivateKeyPath;
                keyPassphrase = saved.KeyPassphrase;
            }
        }

        if (host.Length == 0)
            throw new InvalidOperationException("SSH tüneli için sunucu adresi girilmemiş.");

        // Tünelin sonlandığı yer; Host boşsa SSH sunucusunun kendisi.
        var target = info.Host.Length > 0 ? info.Host : "127.0.0.1";
        var port = info.EffectivePort;
        // The key includes the connection Id, so only handles of the same connection definition
        // share a tunnel, even when all other values match. For example, Id "a" and Id "b" with
        // the same host get separate tunnels.
        var key = string.Join("|", info.Id, host, sshPort, user, keyPath, target, port);

        SemaphoreSlim gate;
        lock (Pool)
        {
            if (!Gates.TryGetValue(key, out var existing))
                Gates[key] = existing = new SemaphoreSlim(1, 1);
            gate = existing;
        }
        // The wait happens outside the lock, so a slow SSH connect for one key does not block
        // other keys or Dispose.
        await gate.WaitAsync(ct);
        try
        {
            // A dead cached entry is dropped here, so the code below connects a fresh one under
            // the same key.
            lock (Pool)
                if (Pool.TryGetValue(key, out var cached) && cached.Alive)
                {
                    cached.Users++;
                    return new SshTunnel(key, cached);
                }
                else
                    Pool.Remove(key);

            var shared = await ConnectAsync(host, sshPort, user, password, keyPath, keyPassphrase, target, port, ct);
            lock (Pool)
            {
                shared.Users = 1;
                Pool[key] = shared;
            }
            return new SshTunnel(key, shared);
        }
        finally { gate.Release(); }
    }

    private static async Task<Shared> ConnectAsync(string host, int sshPort, string user, string password, string? keyPath, string keyPassphrase,
        string target, int targetPort, CancellationToken ct)
    {
        var methods = new List<AuthenticationMethod>();
        // A key file and a password may both be set, and then both methods are offered.
        if (!string.IsNullOrEmpty(keyPath))
            methods.Add(new PrivateKeyAuthenticationMethod(user,
                keyPassphrase.Length > 0 ? new PrivateKeyFile(keyPath, keyPassphrase) : new PrivateKeyFile(keyPath)));
        if (!string.IsNullOrEmpty(password))
            methods.Add(new PasswordAuthenticationMethod(user, password));
        if (methods.Count == 0)
            throw new InvalidOperationException("SSH tüneli için şifre ya da anahtar dosyası gerekli.");

        var info = new ConnectionInfo(host, sshPort, user, methods.ToArray()) { Timeout = TimeSpan.FromSeconds(15) };
        var client = new SshClient(info);
        try
        {
            await client.ConnectAsync(ct);
            // Binding port 0 on loopback lets the OS choose a free local port.
            var forwarded = new ForwardedPortLocal(IPAddress.Loopback.ToString(), 0, target, (uint)targetPort);
            client.AddForwardedPort(forwarded);
            forwarded.Start();
            return new Shared(client, forwarded);
        }
        catch
        {
            // Bağlantı ya da yönlendirme kurulamazsa istemci açık kalmasın; hata olduğu gibi yukarı gidiyor.
            client.Dispose();
            throw;
        }
    }

    public void Dispose()
    {
        if (Interlocked.Exchange(ref _disposed, 1) == 1) return;
        bool last;
        lock (Pool)
        {
            // Only the handle that takes the count to zero closes the shared client.
            last = --_shared.Users <= 0;
            // The identity check keeps a newer entry stored under the same key, after this one had
            // been replaced, from being removed.
            if (last && Pool.TryGetValue(_key, out var cached) && cached == _shared)
                Pool.Remove(_key);
        }
        if (last) _shared.Close();
    }

    private sealed class Shared(SshClient client, ForwardedPortLocal port)
    {
        public SshClient Client { get; } = client;
        public ForwardedPortLocal Port { get; } = port;
        public int Users;

        /// <summary>
        /// The tunnel counts as dead as soon as the SSH session drops or the forward stops, and
        /// OpenAsync then replaces it.
        /// </summary>
        public bool Alive => Client.IsConnected && Port.IsStarted;

        public void Close()
        {
            // Any error from stopping the forward is ignored so the client is still disposed.
            try { Port.Stop(); }
            catch (Exception) { }
            Client.Dispose();
        }
    }
}
