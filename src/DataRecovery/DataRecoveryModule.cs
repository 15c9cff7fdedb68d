/*
 * Registers deep-scan data recovery with the host as a menu module; Initialize must run before
 * View or CanClose, because both use the view it creates.
 */
using System.Windows;
using System.Windows.Input;
using Zenmetix.App.Core;

namespace Zenmetix.App.Modules.DataRecovery;

/// <summary>Silinen dosyaları Geri Dönüşüm Kutusu'ndan, bilgisayar disklerinden, USB sürücülerden ve hafıza kartlarından geri getirir.</summary>
public sealed class DataRecoveryModule : IModule
{
    private IModuleHost? _host;
    private DataRecoveryView? _view;

    public string Name => "Veri Kurtarma";
    public string MenuGroup => "Yararlı Programlar";

    public string Description =>
        "Silinen dosyaları geri getirin: Geri Dönüşüm Kutusu, bilgisayar diskleri, USB bellek ve hafıza kartları; " +
        "biçimlendirilmiş disklerde derin tarama.";

    public string IconGlyph => "\uE777";
    public FrameworkElement View => _view!;
    public IEnumerable<KeyBinding> Shortcuts => [];

    public void Initialize(IModuleHost host)
    {
        _host = host;
        _view = new DataRecoveryView(host);
    }

    public bool CanClose()
    {
        // Closing during a scan or recovery asks first; any answer but Yes keeps the module open,
        // otherwise the view is shut down before closing is allowed.
        if (_view!.IsBusy && MessageBox.Show(_host!.Window, "Veri Kurtarma'da süren bir tarama ya da kurtarma var. Durdurulsun mu?", "Zenmetix",
                MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
        {
            return false;
        }
        _view.Shutdown();
        return true;
    }
}
