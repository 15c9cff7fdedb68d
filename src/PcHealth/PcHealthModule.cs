/*
 * Provides a PC health module whose view is activated only while it is visible and its host window
 * is not minimized, tracking both visibility changes and the window's state changes. A background
 * HealthMonitor is started at initialization, and its findings are shown as a toast that opens
 * this module when clicked. The view is shut down when the host window closes.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;
using Zenmetix.App.Core;
using Zenmetix.App.Modules.Mail;

namespace Zenmetix.App.Modules.PcHealth;

public sealed class PcHealthModule : IModule
{
    private IModuleHost _host = null!;
    private PcHealthView _view = null!;
    private HealthMonitor _monitor = null!;

    public string Name => "Bilgisayar Sağlığı";
    public string MenuGroup => "Yararlı Programlar";
    public string Description => "Bilgisayarınızın donanımını ve parçaların sağlığını görün: disk ömrü, pil sağlığı, sıcaklıklar, donanım hataları.";
    public string IconGlyph => "\uE95E";
    public FrameworkElement View => _view;

    /// <summary>
    /// Each read builds a new array; F5 calls the view's Refresh.
    /// </summary>
    public IEnumerable<KeyBinding>? Shortcuts => new[]
    {
        new KeyBinding(new RelayCommand(() => _view.Refresh()), Key.F5, ModifierKeys.None),
    };

    public void Initialize(IModuleHost host)
    {
        _host = host;
        _view = new PcHealthView(host);

        // Görünür değilken ölçüm (ve canlı panel) tüketilmesin
        Window? window = null;
        // Before Loaded runs, window is null, and the property pattern treats null as not
        // minimized.
        _view.IsVisibleChanged += (_, _) =>
        {
            if (_view.IsVisible && window is not { WindowState: WindowState.Minimized })
                _view.Activated();
            else
                _view.Deactivated();
        };
        _view.Loaded += (_, _) =>
        {
            // Loaded can fire repeatedly, so StateChanged is subscribed only once.
            if (window is not null)
                return;
            window = Window.GetWindow(_view);
            if (window is null)
                return;
            window.StateChanged += (_, _) =>
            {
                if (_view.IsVisible && window.WindowState != WindowState.Minimized)
                    _view.Activated();
                else
                    _view.Deactivated();
            };
        };

        // Azalan sağlık belirinceye dek arka planda izler, bulunca tepsiden bildirir
        _monitor = new HealthMonitor(findings =>
        {
            var first = findings[0];
            // With three findings the suffix reads " (+2 bulgu daha)"; with one it is empty.
            var more = findings.Count > 1 ? $" (+{findings.Count - 1} bulgu daha)" : "";
            MailToast.ShowMessage("Bilgisayar Sağlığı", first.Text + more,
                first.Advice, () => _host.ShowModule(this));
        });
        _monitor.Start();

        host.Window.Closed += (_, _) => _view.Shutdown();
    }

    public bool CanClose() => true;
}
