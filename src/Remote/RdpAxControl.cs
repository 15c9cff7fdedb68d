using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.Win32;

namespace Zenmetix.App.Modules.Remote;

/// <summary>
/// Windows'un Uzak Masaüstü ActiveX denetimi (mstscax.dll, MsRdpClient*NotSafeForScripting).
/// Yalnız Windows'ta kayıtlıdır; ayarlara <see cref="Ocx"/> üzerinden geç bağlamayla erişilir.
/// </summary>
public sealed class RdpAxControl : AxHost
{
    // Yeniden eskiye: pencereye uydurma (UpdateSessionDisplaySettings) sürüm 10 denetiminden beri var.
    private static readonly string[] Candidates =
    [
        "{A0C63C30-F08D-4AB4-907C-34905D770C7D}", // MsRdpClient10NotSafeForScripting
        "{8B918B82-7985-4C24-89DF-C33AD2BBFBCD}", // MsRdpClient9NotSafeForScripting
    ];

    public RdpAxControl(string clsid) : base(clsid) { }

    public object? Ocx => GetOcx();

    /// <summary>Kayıtlı ilk uygun denetim; yoksa (ya da Windows değilse) null.</summary>
    public static string? AvailableClsid()
    {
        if (!OperatingSystem.IsWindows()) return null;
        foreach (var clsid in Candidates)
        {
            using var key = Registry.ClassesRoot.OpenSubKey($@"CLSID\{clsid}\InprocServer32");
            if (key is not null) return clsid;
        }
        return null;
    }
}

/// <summary>
/// ActiveX denetimleri pahalıdır: kapanan sekmenin denetimi havuza döner, sonraki bağlantı onu
/// kullanır. Bağlantısı kesilmekte olan denetim, kesilme olayı gelene kadar verilmez.
/// </summary>
public static class RdpControlPool
{
    private static readonly List<Entry> Idle = [];
    private static readonly Dictionary<object, AxHost.ConnectionPointCookie> Hooked = new(ReferenceEqualityComparer.Instance);

    public sealed class Entry(RdpAxControl control, string clsid)
    {
        public RdpAxControl Control { get; } = control;
        public string Clsid { get; } = clsid;
        public RdpSession? Owner { get; set; }
        public bool Disconnecting { get; set; }
    }

    public static Entry Rent(string clsid)
    {
        var entry = Idle.FirstOrDefault(e => e.Clsid == clsid && !e.Disconnecting);
        if (entry is not null)
        {
            Idle.Remove(entry);
            return entry;
        }
        return new Entry(new RdpAxControl(clsid) { Dock = DockStyle.Fill }, clsid);
    }

    public static void Return(Entry entry)
    {
        entry.Owner = null;
        if (!Idle.Contains(entry)) Idle.Add(entry);
    }

    /// <summary>Bozuk denetim: atılır, bir daha verilmez.</summary>
    public static void Discard(Entry entry)
    {
        Idle.Remove(entry);
        entry.Owner = null;
        if (entry.Control.Ocx is { } ocx && Hooked.Remove(ocx, out var cookie)) cookie.Disconnect();
        try { entry.Control.Dispose(); } catch (Exception) { }
    }

    /// <summary>ActiveX olaylarını her denetime bir kez bağlar; olay o an kaydın sahibine gider.</summary>
    public static void HookEvents(Entry entry, object ocx)
    {
        if (Hooked.ContainsKey(ocx)) return;
        // Bağlantı noktası çerezi denetim yaşadıkça tutulur; bırakılırsa olaylar kesilir.
        Hooked[ocx] = new AxHost.ConnectionPointCookie(ocx, new Events(entry), typeof(IMsTscAxEvents));
    }

    /// <summary>Denetimin olay arabiriminden kullanılanlar (DISPID'leriyle).</summary>
    [ComImport, Guid("336D5562-EFA8-482E-8CB3-C5C0FC7A7DB6"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface IMsTscAxEvents
    {
        [DispId(2)] void OnConnected();
        [DispId(3)] void OnLoginComplete();
        [DispId(4)] void OnDisconnected(int reason);
        [DispId(5)] void OnEnterFullScreenMode();
        [DispId(6)] void OnLeaveFullScreenMode();
        [DispId(10)] void OnFatalError(int code);
    }

    /// <summary>COM olay alıcısı: Windows çağırabilsin diye açık (public) tür.</summary>
    [ClassInterface(ClassInterfaceType.None)]
    public sealed class Events(Entry entry) : IMsTscAxEvents
    {
        public void OnConnected() => entry.Owner?.OnConnectedEvent();
        public void OnLoginComplete() => entry.Owner?.OnLoginCompleteEvent();

        public void OnDisconnected(int reason)
        {
            // Havuza dönmüş ve kesilmesi beklenen denetim artık yeniden verilebilir.
            entry.Disconnecting = false;
            entry.Owner?.OnDisconnectedEvent(reason);
        }

        public void OnEnterFullScreenMode() => entry.Owner?.OnFullScreenEvent(true);
        public void OnLeaveFullScreenMode() => entry.Owner?.OnFullScreenEvent(false);
        public void OnFatalError(int code) => entry.Owner?.OnFatalErrorEvent(code);
    }
}

/// <summary>Betiklerden gizli ayarlar; ClearTextPassword arabirimin ilk yuvasıdır.</summary>
[ComImport, Guid("C1E6743A-41C1-4A74-832A-0DD06C1C7A0E"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IMsTscNonScriptable
{
    string ClearTextPassword { [param: MarshalAs(UnmanagedType.BStr)] set; }
}
