using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Serialization;

namespace Zenmetix.App.Modules.Remote
{
    /// <summary>Sunucularda kullanılan uzak bağlantı türü.</summary>
    public enum RemoteKind { Rdp, Vnc, Ssh, Ftp, Ftps, Sftp }

    /// <summary>Bir uzak bağlantının kaydedilmiş özellikleri. Parola DPAPI ile şifrelenip kaydedilir
    /// — aynı yerel kullanıcının oturum açtığı Windows'ta geri çözülebilir.</summary>
    public sealed class RemoteConnection
    {
        /// <summary>
        /// The same entropy bytes must be passed to both Protect and Unprotect; changing them makes
        /// every saved password unreadable, and Unprotect then returns an empty string.
        /// </summary>
        private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("Zenmetix.UzakBaglanti");

        /// <summary>Bağlantının türü; eski kayıtlarda alan yoktur, o zaman <see cref="RemoteKind.Rdp"/> varsayılır.</summary>
        public RemoteKind Kind { get; set; }
        /// <summary>
        /// A new id is generated for each instance; deserialization overwrites it with the stored
        /// value, so Clone keeps the same id.
        /// </summary>
        public string Id { get; set; } = Guid.NewGuid().ToString("N");
        public string Name { get; set; } = "";
        public string Group { get; set; } = "";
        public string Host { get; set; } = "";
        /// <summary>0 ise türün varsayılan portu kullanılır.</summary>
        public int Port { get; set; }
        public string UserName { get; set; } = "";
        public string Domain { get; set; } = "";
        public string Notes { get; set; } = "";
        /// <summary>Protected Data (CurrentUser). Düz metin parola asla dosyaya yazılmaz.</summary>
        public string ProtectedPassword { get; set; } = "";
        public int Width { get; set; } = 1920;
        public int Height { get; set; } = 1080;
        public RdpScreenMode ScreenMode { get; set; }
        public bool MultiMonitor { get; set; }
        public bool ShareClipboard { get; set; } = true;
        public bool ShareDrives { get; set; }
        public bool SharePrinters { get; set; }
        public bool PlaySoundLocally { get; set; } = true;
        /// <summary>Ağ geçidi sunucusu (RD Geçidi); boşsa doğrudan bağlanır.</summary>
        public string GatewayHost { get; set; } = "";
        public string GatewayUser { get; set; } = "";
        public string ProtectedGatewayPassword { get; set; } = "";

        /// <summary>SSH için OpenSSH özel anahtar dosyası (örn. ~/.ssh/id_ed25519). Boşsa parola kullanılır.</summary>
        public string PrivateKeyPath { get; set; } = "";
        /// <summary>Özel anahtarın parolası (DPAPI ile şifrelenmiş); anahtar şifresizse boş kalır.</summary>
        public string ProtectedKeyPassphrase { get; set; } = "";
        /// <summary>Sunucunun güvendiği SSH anahtar parmak izi (SHA256:..).</summary>
        public string KnownHostKey { get; set; } = "";
        public bool FtpsImplicit { get; set; }
        public bool FtpActiveMode { get; set; }
        /// <summary>SFTP/FTP bağlanınca açılacak uzak klasör (boşsa kullanıcının ana klasörü).</summary>
        public string RemoteFolder { get; set; } = "";
        /// <summary>SFTP/FTP bağlanınca açılacak yerel klasör.</summary>
        public string LocalFolder { get; set; } = "";

        /// <summary>Anahtar şifresini düz metin olarak okur/yazar; kayıt DPAPI ile şifrelenerek yapılır.</summary>
        [JsonIgnore]
        public string KeyPassphrase
        {
            // A value that cannot be decrypted (another Windows user, another machine, damaged
            // base64) reads back as empty rather than throwing.
            get => Unprotect(ProtectedKeyPassphrase);
            set => ProtectedKeyPassphrase = Protect(value);
        }

        [JsonIgnore]
        public bool IsFileTransfer => Kind is RemoteKind.Ftp or RemoteKind.Ftps or RemoteKind.Sftp;

        /// <summary>
        /// An explicit port always wins. With port 0, implicit FTPS uses 990; every other kind uses
        /// DefaultPort.
        /// </summary>
        [JsonIgnore]
        public int EffectivePort => Port > 0
            ? Port
            : Kind == RemoteKind.Ftps && FtpsImplicit ? 990 : DefaultPort(Kind);

        /// <summary>
        /// Any kind not listed, including Rdp, falls back to 3389.
        /// </summary>
        public static int DefaultPort(RemoteKind kind)
            => kind switch { RemoteKind.Ssh or RemoteKind.Sftp => 22, RemoteKind.Vnc => 5900, RemoteKind.Ftp or RemoteKind.Ftps => 21, _ => 3389 };

        [JsonIgnore]
        public string Password
        {
            get => Unprotect(ProtectedPassword);
            set => ProtectedPassword = Protect(value);
        }

        [JsonIgnore]
        public string GatewayPassword
        {
            get => Unprotect(ProtectedGatewayPassword);
            set => ProtectedGatewayPassword = Protect(value);
        }

        [JsonIgnore]
        public string DisplayName => Name.Length > 0 ? Name : Host;

        [JsonIgnore]
        public string KindText => Kind switch
        {
            RemoteKind.Ssh => "SSH",
            RemoteKind.Vnc => "VNC",
            RemoteKind.Ftp => "FTP",
            RemoteKind.Ftps => "FTPS",
            RemoteKind.Sftp => "SFTP",
            _ => "RDP",
        };

        [JsonIgnore]
        public string KindColor => Kind switch
        {
            RemoteKind.Ssh => "#107C41",
            RemoteKind.Vnc => "#7030A0",
            RemoteKind.Ftp => "#B85C00",
            RemoteKind.Ftps => "#C2410C",
            RemoteKind.Sftp => "#0E7490",
            _ => "#0067C0",
        };

        /// <summary>
        /// The port is shown only when it is set and differs from the kind's default, so Port 0 or
        /// Port 22 for SSH shows just user@host. Implicit FTPS on 990 still shows ":990".
        /// </summary>
        [JsonIgnore]
        public string Detail
            => (UserName.Length > 0 ? UserName + "@" : "") + Host
               + (Port > 0 && Port != DefaultPort(Kind) ? ":" + Port : "");

        /// <summary>
        /// Blank or whitespace-only groups all collect under one fixed heading; the stored Group
        /// value is left untouched.
        /// </summary>
        [JsonIgnore]
        public string GroupName => Group.Trim().Length > 0 ? Group.Trim() : "Gruplanmamış";

        public DateTime? LastConnected { get; set; }

        /// <summary>
        /// This is a copy through JSON. JsonIgnore members are skipped, and the encrypted strings
        /// are copied as they are, so nothing is decrypted. It uses default options, so enums
        /// round-trip as numbers here.
        /// </summary>
        public RemoteConnection Clone() => System.Text.Json.JsonSerializer.Deserialize<RemoteConnection>(
            System.Text.Json.JsonSerializer.Serialize(this))!;

        /// <summary>
        /// An empty password is stored as an empty string, never as a ciphertext, so empty means
        /// "no password" in both directions.
        /// </summary>
        private static string Protect(string plain) => plain.Length == 0 ? ""
            : Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(plain), Entropy, DataProtectionScope.CurrentUser));

        private static string Unprotect(string protectedText)
        {
            if (protectedText.Length == 0) return "";
            try { return Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(protectedText), Entropy, DataProtectionScope.CurrentUser)); }
            catch { return ""; }
        }
    }
}
