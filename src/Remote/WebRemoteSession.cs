using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace Zenmetix.App.Modules.Remote;

/// <summary>
/// SSH ve VNC'nin paylaştığı çerçeve: oturum ekranı bir WebView2 sayfasında çizilir, sayfa ile
/// bu sınıf arasında JSON iletileri gidip gelir.
/// </summary>
public abstract class WebRemoteSession : IRemoteSession, IDisposable
{
    /// <summary>
    /// Arayüz sayfası (xterm.js, noVNC) uygulama klasöründeki "Uzak" klasörüne eşlenen sanal
    /// bir adresten yüklenir.
    /// </summary>
    private const string VirtualHost = "uzak.zenmetix";

    /// <summary>
    /// WebView2 ortamı bir kez kurulur ve tüm oturumlarca paylaşılır.
    /// </summary>
    private static Task<CoreWebView2Environment>? _environment;

    protected readonly RemoteConnection Connection;
    private readonly string _kind;
    protected readonly WebView2 Web = new()
    {
        DefaultBackgroundColor = System.Drawing.Color.FromArgb(0x1e, 0x1e, 0x1e),
    };

    public event EventHandler? FullScreenRequested;

    public event EventHandler<string>? StatusChanged;
    public event EventHandler<string>? Disconnected;

    protected void OnStatus(string text) => StatusChanged?.Invoke(this, text);
    /// <summary>
    /// IsConnected is cleared before Disconnected is raised, so handlers already see the session as
    /// down.
    /// </summary>
    protected void OnDisconnected(string message)
    {
        IsConnected = false;
        Disconnected?.Invoke(this, message);
    }

    /// <summary>
    /// Gelen ileti; "tip" zaten ayrıştırıldı. Gerisi (hangi alanlar olacak) protokole özel.
    /// </summary>
    protected abstract void HandleMessage(string type, JsonElement message);

    public System.Windows.FrameworkElement View => Web;
    public bool IsConnected { get; protected set; }

    protected WebRemoteSession(RemoteConnection connection, string kind)
    {
        Connection = connection;
        _kind = kind;
    }

    public async Task StartAsync()
    {
        var uiFolder = Path.Combine(AppContext.BaseDirectory, "Uzak");
        if (!File.Exists(Path.Combine(uiFolder, "uzak.html")))
        {
            // Dosyalar kurulumda atlanmış ya da silinmişse sayfa açılamaz; sebebi açıkça bildirilir.
            throw new FileNotFoundException(
                "Uzak bağlantı ekranı dosyaları bulunamadı; Zenmetix'yu yeniden kurun.",
                uiFolder);
        }

        // WebView2 profili kullanıcının Yerel AppData klasöründe tutulur.
        var profile = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Zenmetix", "WebView2-Uzak");
        // The first session starts creating the environment and every later one awaits that same
        // task, so all sessions share one profile folder.
        var environment = await (_environment ??= CoreWebView2Environment.CreateAsync(userDataFolder: profile));
        await Web.EnsureCoreWebView2Async(environment);

        var core = Web.CoreWebView2;
        // Geliştirici araçları, durum çubuğu, bağlam menüsü ve yakınlaştırma kapalı.
        core.Settings.AreDevToolsEnabled = false;
        core.Settings.IsStatusBarEnabled = false;
        core.Settings.AreDefaultContextMenusEnabled = false;
        core.Settings.IsZoomControlEnabled = false;
        // Tarayıcı kısayolları (Ctrl+R, F5, Ctrl+P, Ctrl+F...) kapalı; uzak oturumda uzak
        // cihazın kısayolları çalışmalı.
        core.Settings.AreBrowserAcceleratorKeysEnabled = false;
        // Deny blocks pages on other origins from reading the mapped folder, while pages served
        // from the virtual host itself still load these files.
        core.SetVirtualHostNameToFolderMapping(VirtualHost, uiFolder, CoreWebView2HostResourceAccessKind.Deny);

        // Yeni pencere açılması ve sanal adresin dışına gidilmesi engellenir.
        core.NewWindowRequested += static (_, e) => e.Handled = true;
        core.NavigationStarting += static (_, e) =>
        {
            // The trailing slash is part of the check, so a host name that only begins with the
            // virtual host name is cancelled too.
            if (!e.Uri.StartsWith("https://" + VirtualHost + "/", StringComparison.OrdinalIgnoreCase))
                e.Cancel = true;
        };

        // Each message is parsed and disposed inside this handler. JsonElement values handed on
        // are valid only until then, so handlers must not keep them.
        core.WebMessageReceived += (_, e) =>
        {
            try
            {
                using var document = JsonDocument.Parse(e.WebMessageAsJson);
                OnMessage(document.RootElement);
            }
            catch (JsonException)
            {
                // Bozuk ileti düşürülür.
            }
        };
        // ?tur= arayüze hangi sayfayı göstereceğini söyler.
        core.Navigate($"https://{VirtualHost}/uzak.html?tur={_kind}");
    }

    private void OnMessage(JsonElement message)
    {
        // A message without "t" reaches the default branch with an empty type.
        var type = message.TryGetProperty("t", out var t) ? t.GetString() : "";
        switch (type)
        {
            case "tam-ekran":
                FullScreenRequested?.Invoke(this, EventArgs.Empty);
                break;

            case "kopyala":
                // Sayfada seçilen metin Windows panosuna yazılır.
                if (message.TryGetProperty("d", out var copied))
                {
                    // Clipboard calls need the UI thread, and WebView2 raises WebMessageReceived
                    // on that thread.
                    try { System.Windows.Clipboard.SetText(copied.GetString() ?? ""); }
                    catch (COMException) { /* başka bir uygulama panoyu kilitlemiş; yalnız bu seçim kaybolur */ }
                }
                break;

            case "yapistir-iste":
                // Sayfa yapıştırmak istediğinde panodaki metin gönderilir.
                try
                {
                    // When the clipboard holds no text, the page gets no reply.
                    if (System.Windows.Clipboard.ContainsText())
                        Post(new { t = "yapistir", d = System.Windows.Clipboard.GetText() });
                }
                catch (COMException) { }
                break;

            default:
                HandleMessage(type ?? "", message);
                break;
        }
    }

    /// <summary>
    /// The message is serialised right away on the calling thread, so later changes to its objects
    /// do not alter what is sent.
    /// </summary>
    protected void Post(object message)
    {
        if (Disposed) return;
        // İletiler farklı iş parçacıklarından gelebilir; gönderim sayfanın iş parçacığında yapılır.
        var json = JsonSerializer.Serialize(message);
        Web.Dispatcher.BeginInvoke(() =>
        {
            // Disposed is checked again because Dispose can run between queuing and execution. A
            // null CoreWebView2 before initialisation drops the message.
            if (Disposed) return;
            Web.CoreWebView2?.PostWebMessageAsJson(json);
        });
    }

    public void Focus()
    {
        Web.Focus();
        // Keyboard focus moves to the control first, and then the page is told so it can focus its
        // own element.
        Post(new { t = "odak" });
    }

    public virtual void Dispose()
    {
        // This is set before the view is disposed, so posts that are already queued skip the
        // disposed control.
        Disposed = true;
        Web.Dispose();
    }

    protected bool Disposed;
}
