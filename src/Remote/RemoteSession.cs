using System.Windows;

namespace Zenmetix.App.Modules.Remote;

/// <summary>
/// Bir sekmedeki uzak oturum (RDP, SSH, VNC ya da dosya aktarımı). "Bağlanıyor" ile başlayan
/// durum metni turuncu, diğerleri yeşil gösterilir.
/// </summary>
public interface IRemoteSession : IDisposable
{
    FrameworkElement View { get; }
    bool IsConnected { get; }
    event EventHandler<string>? StatusChanged;

    /// <summary>Oturum kapandı; metin boşsa olağan kapanmadır.</summary>
    event EventHandler<string>? Disconnected;

    void Focus();
}

/// <summary>RDP ekran boyutu: pencereye uyar (varsayılan), sabit Width×Height ya da tam ekran.</summary>
public enum RdpScreenMode
{
    FitToWindow,
    Fixed,
    FullScreen,
}
