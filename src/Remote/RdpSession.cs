/*
 * Hosts a remote desktop ActiveX control inside WPF, configures it from a RemoteConnection,
 * connects it, and turns the control's callbacks into StatusChanged and Disconnected events. The
 * constructor rents a pooled control and marks this session as its owner. Connect runs
 * ConnectCore, and if a COMException occurs it swaps in a new control and tries once more. The
 * internal On...Event methods route work to the UI dispatcher through Raise, which drops it once
 * the session is disposed. Dispose detaches the session, closes a live connection and returns the
 * pool entry.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Forms.Integration;

namespace Zenmetix.App.Modules.Remote;

/// <summary>
/// Arayüzdeki uzak masaüstü sekmesi. Uzak masaüstü ActiveX denetimi bir Windows Forms
/// denetimidir; WPF ağacına <see cref="WindowsFormsHost"/> ile eklenir.
///
/// Denetim <see cref="RdpControlPool"/> havuzundan alınır; sekme kapatılınca bağlantı
/// kesilir ve denetim havuza geri verilir.
/// </summary>
public sealed class RdpSession : IRemoteSession, IDisposable
{
    /// <summary>
    /// The settings are read again on every connect and resize, and the class id is reused by
    /// ReplaceControl to build a new control of the same kind.
    /// </summary>
    private readonly RemoteConnection _connection;
    private readonly string _clsid;

    /// <summary>
    /// ReplaceControl swaps this field and _entry together, so members should read them fresh and
    /// not keep their own copies.
    /// </summary>
    private RdpAxControl _control;

    /// <summary>
    /// Denetimin havuzdaki kaydı.
    /// </summary>
    private RdpControlPool.Entry _entry;

    /// <summary>
    /// The handler is kept in a field so that ReplaceControl and Dispose can remove the same
    /// delegate.
    /// </summary>
    private readonly EventHandler _sizeChanged;
    private bool _disposed;
    /// <summary>
    /// Acts as a debounce: each size change restarts the timer, so FitToWindow runs once, 500 ms
    /// after the last change, and Tick stops the timer.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _resizeTimer = new()
    {
        Interval = TimeSpan.FromMilliseconds(500)
    };

    public RdpSession(RemoteConnection connection, string clsid)
    {
        _connection = connection;
        _clsid = clsid;

        // denetimi havuzdan al ve hemen ağaca ekle
        _entry = RdpControlPool.Rent(clsid);
        // Events routed through the pool reach this session only while Owner points here, and
        // Dispose clears it.
        _entry.Owner = this;
        _control = _entry.Control;
        Host = new WindowsFormsHost { Child = _control };

        // boyut düzeltmesi: uzak ekran boyutu, pencere boyutlandırma BİTTİKTEN sonra
        // bir zamanlayıcıyla tek seferlik pencereye uyarlanır.
        _resizeTimer.Tick += (_, _) => { _resizeTimer.Stop(); FitToWindow(); };
        // Size changes are ignored until the session is connected and unless the mode is
        // FitToWindow.
        _sizeChanged = (_, _) =>
        {
            if (!IsConnected || _connection.ScreenMode != RdpScreenMode.FitToWindow)
            {
                return;
            }
            _resizeTimer.Stop();
            _resizeTimer.Start();
        };
        _control.SizeChanged += _sizeChanged;
    }

    public WindowsFormsHost Host { get; }

    public FrameworkElement View => Host;

    public void Focus() => _control.Focus();

    public bool IsConnected { get; private set; }

    public event EventHandler<string>? StatusChanged;
    public event EventHandler<string>? Disconnected;

    /// <summary>
    /// Denetimin ActiveX nesnesi.
    /// </summary>
    private dynamic Ocx => _control.Ocx
        ?? throw new InvalidOperationException("Uzak masaüstü denetimi oluşturulamadı.");

    public void Connect(string password, bool fullScreen)
    {
        // Holds the name of the last stage that ConnectCore reported, so a second failure can say
        // where it stopped.
        var step = "";
        try
        {
            ConnectCore(password, fullScreen, s => step = s);
        }
        catch (COMException)
        {
            // denetim kullanılamaz durumdaysa yerine yenisini oluştur ve bir kez daha dene
            ReplaceControl();
            // Only one retry is made, on a fresh control, and only COMException triggers it. The
            // InvalidOperationException thrown by Ocx, or any other exception, propagates
            // unchanged.
            try
            {
                ConnectCore(password, fullScreen, s => step = s);
            }
            catch (COMException ex)
            {
                // bozuk örnek yeniden kullanılmaz
                RdpControlPool.Discard(_entry);
                throw new InvalidOperationException(
                    $"Uzak masaüstü denetimi hata verdi ({step}): {ex.Message}", ex);
            }
        }
    }

    /// <summary>
    /// Mevcut denetimi ve havuz kaydını atar, yeni bir denetim oluşturup kapsayıcıya koyar.
    /// </summary>
    private void ReplaceControl()
    {
        // The old control is unhooked first so that its size changes no longer restart the timer.
        _control.SizeChanged -= _sizeChanged;
        Host.Child = null;
        // The failed entry is discarded, not returned, so the pool never hands it out again.
        RdpControlPool.Discard(_entry);

        // The replacement is created directly rather than rented, and it fills the host.
        _entry = new RdpControlPool.Entry(new RdpAxControl(_clsid) { Dock = DockStyle.Fill }, _clsid) { Owner = this };
        _control = _entry.Control;
        _control.SizeChanged += _sizeChanged;
        Host.Child = _control;
    }

    /// <param name="step">
    /// Hatanın hangi adımda oluştuğunu bildirir.
    /// </param>
    private void ConnectCore(string password, bool fullScreen, Action<string> step)
    {
        step("denetim oluşturma");
        // The control must be created before Ocx is read, and Ocx throws if the ActiveX object is
        // still null.
        if (!_control.Created)
        {
            _control.CreateControl();
        }
        var ocx = Ocx;
        // Events are hooked on every connect because ReplaceControl may have put in a new control.
        RdpControlPool.HookEvents(_entry, (object)ocx);

        step("sunucu ayarları");
        ocx.Server = _connection.Host.Trim();
        ocx.UserName = _connection.UserName.Trim();

        // A failure to set the domain is ignored, and the connection goes ahead without it.
        TrySet(() => ocx.Domain = _connection.Domain.Trim());

        ocx.AdvancedSettings2.RDPPort = _connection.EffectivePort;

        // 32 bit renk derinliği
        ocx.ColorDepth = 32;

        // tam ekran başlığı gerçek uzak adı ifade eder
        ocx.FullScreenTitle = $"{_connection.DisplayName} - Zenmetix";
        ocx.ConnectingText = "Bağlanıyor…";
        ocx.DisconnectedText = "Bağlantı kesildi";

        step("ekran boyutu");
        // FullScreen uses the monitor bounds. Fixed clamps the stored size, so 500×300 becomes
        // 640×480 and 10000×5000 becomes 8192×5000. Any other mode uses the current control size,
        // floored at 640×480.
        var (width, height) = _connection.ScreenMode switch
        {
            RdpScreenMode.FullScreen => (Screen.FromControl(_control).Bounds.Width,
                Screen.FromControl(_control).Bounds.Height),
            RdpScreenMode.Fixed => (Math.Clamp(_connection.Width, 640, 8192),
                Math.Clamp(_connection.Height, 480, 8192)),
            _ => (Math.Max(640, _control.Width), Math.Max(480, _control.Height)),
        };
        ocx.DesktopWidth = width;
        ocx.DesktopHeight = height;
        // Smart sizing stays on in every mode except FullScreen.
        TrySet(() => ocx.AdvancedSettings2.SmartSizing = _connection.ScreenMode != RdpScreenMode.FullScreen);
        // Full screen is used if either the caller or the connection's mode asks for it.
        ocx.FullScreen = fullScreen || _connection.ScreenMode == RdpScreenMode.FullScreen;

        step("güvenlik ve paylaşım");
        // The settings object is read once and shared by the setters below.
        var advanced = ocx.AdvancedSettings2;
        TrySet(() => advanced.EnableCredSspSupport = true);
        TrySet(() => ocx.AdvancedSettings5.AuthenticationLevel = 2);
        TrySet(() => advanced.RedirectDrives = _connection.ShareDrives);
        TrySet(() => advanced.RedirectPrinters = _connection.SharePrinters);
        TrySet(() => ocx.AdvancedSettings6.RedirectClipboard = _connection.ShareClipboard);
        TrySet(() => ocx.SecuredSettings2.AudioRedirectionMode = _connection.PlaySoundLocally ? 0 : 2);
        TrySet(() => advanced.allowBackgroundInput = 1);

        // All gateway settings share one TrySet, so if one property fails, the rest of the block
        // is skipped. With an empty or whitespace host, the gateway values are written back to
        // blank so that a reused pooled control does not keep earlier values.
        TrySet(() =>
        {
            var transport = ocx.TransportSettings2;
            if (_connection.GatewayHost.Trim().Length > 0)
            {
                transport.GatewayHostname = _connection.GatewayHost.Trim();
                transport.GatewayUsageMethod = 1;
                transport.GatewayProfileUsageMethod = 1;
                transport.GatewayCredsSource = 0; // TSC_PROXY_CREDS_MODE_USERPASS
                transport.GatewayUsername = _connection.GatewayUser.Trim();
                transport.GatewayPassword = _connection.GatewayPassword;
            }
            else
            {
                transport.GatewayUsageMethod = 0;
                transport.GatewayHostname = "";
                transport.GatewayUsername = "";
                transport.GatewayPassword = "";
            }
        });

        // The password is set through the non-scriptable interface on the control's object, not
        // through the dynamic binding.
        step("şifre");
        ((IMsTscNonScriptable)_control.Ocx!).ClearTextPassword = password;

        // This status is raised synchronously on the caller's thread before Connect is called.
        StatusChanged?.Invoke(this, "Bağlanıyor…");
        step("bağlanma");
        ocx.Connect();
    }

    /// <summary>
    /// İsteğe bağlı ya da desteklenmeyen özellikler için; oluşan hata yok sayılır.
    /// </summary>
    private static void TrySet(Action set)
    {
        // Every exception type is swallowed, including runtime binder errors when a property does
        // not exist on the object.
        try
        {
            set();
        }
        catch (Exception)
        {
            // isteğe bağlı
        }
    }

    /// <summary>ActiveX olayları arayüz iş parçacığına aktarılır.</summary>
    internal void OnConnectedEvent()
        => Raise(() =>
        {
            // IsConnected becomes true only here, and it gates resizing, EnterFullScreen and
            // Disconnect.
            IsConnected = true;
            StatusChanged?.Invoke(this, "Bağlandı");
        });

    internal void OnLoginCompleteEvent()
        => Raise(() =>
        {
            StatusChanged?.Invoke(this, "Oturum açıldı");
            // pencere ölçeğiyle pencere: boyutlandırma bittikten sonra bir kez düzelt
            if (_connection.ScreenMode == RdpScreenMode.FitToWindow)
            {
                // The first fit runs 500 ms after login, through the same timer that handles
                // resizing.
                _resizeTimer.Start();
            }
        });

    internal void OnDisconnectedEvent(int reason)
        => Raise(() => HandleDisconnect(reason));

    internal void OnFatalErrorEvent(int code)
        => Raise(() => Disconnected?.Invoke(this,
            $"Uzak masaüstü denetiminde beklenmeyen hata oluştu (kod {code})."));

    internal void OnFullScreenEvent(bool entered)
        => Raise(() => StatusChanged?.Invoke(this, entered ? "Tam ekran" : "Bağlandı"));

    private void Raise(Action action)
    {
        // _disposed is checked both before queuing and again when the work runs, because Dispose
        // may happen in between.
        if (_disposed)
        {
            return;
        }
        Host.Dispatcher.BeginInvoke(() =>
        {
            if (!_disposed)
            {
                action();
            }
        });
    }

    private void HandleDisconnect(int reason)
    {
        IsConnected = false;
        var message = "";
        // For reasons 1 to 3 no description is fetched, so Disconnected fires with an empty
        // message.
        if (reason is not (1 or 2 or 3)) // olağan kapanma nedenleri
        {
            try
            {
                // Reading Ocx or the COM error details may fail, and in that case the generic
                // message below is used.
                var ocx = Ocx;
                var extended = (int)ocx.ExtendedDisconnectReason;
                message = (string)ocx.GetErrorDescription((uint)reason, (uint)extended);
            }
            catch (Exception)
            {
                message = "";
            }

            if (string.IsNullOrWhiteSpace(message))
            {
                message = $"Bağlantı kurulamadı ya da koptu (kod {reason}). Adresi, kullanıcı adını ve şifreyi kontrol edin.";
            }
        }

        // Disconnected is raised for every reason, whether expected or not.
        Disconnected?.Invoke(this, message.Trim());
    }

    /// <summary>
    /// Uzak masaüstü çözünürlüğünü pencere boyutuna uyarlar.
    /// </summary>
    private void FitToWindow()
    {
        // Resizing is skipped while the control is under 200 pixels in either direction.
        if (!IsConnected || _connection.ScreenMode != RdpScreenMode.FitToWindow
            || _control.Width < 200 || _control.Height < 200)
        {
            return;
        }

        try
        {
            var ocx = Ocx;
            // The width is rounded down to an even number, so 1025 becomes 1024.
            var width = (uint)(_control.Width & ~1);
            var height = (uint)_control.Height;
            ocx.UpdateSessionDisplaySettings(width, height, width, height, 0u, 100u, 100u);
        }
        catch (Exception)
        {
            // isteğe bağlı
        }
    }

    public void EnterFullScreen()
    {
        if (IsConnected)
        {
            TrySet(() => Ocx.FullScreen = true);
        }
    }

    public void Disconnect()
    {
        if (!IsConnected)
        {
            return;
        }
        // This does not clear IsConnected, which is cleared only when the disconnect event
        // arrives.
        TrySet(() => Ocx.Disconnect());
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }
        // The flag is set first so that any work Raise has already queued is dropped.
        _disposed = true;
        _resizeTimer.Stop();
        _control.SizeChanged -= _sizeChanged;
        _entry.Owner = null; // çekirdeğin olayı artık hiçbir yere gelmez

        // The control's own Connected value is checked, not IsConnected, so a connection whose
        // connected event has not yet been dispatched is still closed. Any failure while checking
        // counts as not connected.
        bool connected = false;
        try
        {
            connected = _control.Created && _control.Ocx is not null
                && (int)Ocx.Connected != 0;
        }
        catch (Exception)
        {
            // isteğe bağlı
        }

        if (connected)
        {
            // The entry is marked as disconnecting only when a live connection is being closed.
            _entry.Disconnecting = true;
            TrySet(() => Ocx.FullScreen = false);
            TrySet(() => Ocx.Disconnect());
        }

        // The control is detached before the host is disposed, so it stays intact when it goes
        // back to the pool.
        Host.Child = null;
        Host.Dispose();
        RdpControlPool.Return(_entry);
    }
}
