/*
 * Wraps the text tools view as a host module and relays the view's summary to the host status line
 * only while the view is visible. Initialize must run before View is read.
 */
using System.Windows;
using System.Windows.Input;
using Zenmetix.App.Core;

namespace Zenmetix.App.Modules.TextTools;

/// <summary>
/// Metni temizleyen ve hakkında bilgi veren modül — HTML'i düz metne
/// dönüştürmek ve karakter/kelime/cümle sayısını anında göstermek.
/// </summary>
public sealed class TextToolsModule : IModule
{
    private IModuleHost? _host;
    private TextToolsView? _view;
    private string _summary = "";

    public string Name => "Metin Araçları";
    public string MenuGroup => "Dosya İşlemleri";
    public string Description =>
        "Metindeki HTML etiketlerini temizleyin; karakter, kelime, cümle sayısını ve okuma süresini anında görün.";
    public string IconGlyph => "\xE8D2";
    public FrameworkElement View => _view!;
    public IEnumerable<KeyBinding> Shortcuts => [];

    public void Initialize(IModuleHost host)
    {
        _host = host;
        _view = new TextToolsView();
        // Caches every summary but publishes it only while the view is visible, so a hidden view
        // does not set the status.
        _view.SummaryChanged += (_, summary) =>
        {
            _summary = summary;
            if (_view.IsVisible)
            {
                _host.SetStatus(summary);
            }
        };
        // This also fires on hide; the check republishes the cached summary only when the view is
        // shown.
        _view.IsVisibleChanged += (_, _) =>
        {
            if (_view.IsVisible)
            {
                _host.SetStatus(_summary);
            }
        };
    }

    public bool CanClose() => true;
}
