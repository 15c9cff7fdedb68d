/*
 * Wraps an AssistantView as a host module and mirrors the view's latest summary into the host
 * status only while the view is visible. Initialize must run before View or CanClose are used,
 * because both depend on the view it creates.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;
using Zenmetix.App.Core;

namespace Zenmetix.App.Modules.Assistant;

/// <summary>Yapay zekâ asistanı modülü — sohbet, metnin yazdırılması, özetletilmesi.</summary>
public sealed class AssistantModule : IModule
{
    /// <summary>
    /// Last summary reported by the view, kept so it can be shown again whenever the view becomes
    /// visible; empty until the first report.
    /// </summary>
    private string _summary = "";

    public string Name => "Asistan";
    public string Description => "Yapay zekâyla sohbet edin: soru sorun, metin yazdırın, özetletin. Konuşmalarınız yalnızca bu bilgisayarda saklanır.";
    public string IconGlyph => "\uE8BD";   // Chat
    public FrameworkElement View => _view;
    public IEnumerable<KeyBinding> Shortcuts => Array.Empty<KeyBinding>();

    private IModuleHost? _host;
    private AssistantView? _view;
    public void Initialize(IModuleHost host)
    {
        _host = host;
        _view = new AssistantView(null);
        _view.SummaryChanged += (_, summary) =>
        {
            _summary = summary;
            if (_view.IsVisible) _host.SetStatus(summary);
        };
        _view.IsVisibleChanged += (_, _) =>
        {
            if (_view.IsVisible) _host.SetStatus(_summary);
        };
    }

    // Arka planda konuşma üretmesin — sekme kapanınca akış da bırakılır.
    public bool CanClose()
    {
        // The close request is never refused; the view is only stopped first.
        _view!.Stop();
        return true;
    }
}
