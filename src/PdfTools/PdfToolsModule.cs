/*
 * Plugs the PDF tools view into the host as a module that can also open .pdf files passed in from
 * outside. Initialize must run before OpenFile or CanClose, because the view is created there.
 */
using System.IO;
using System.Windows;
using System.Windows.Input;
using Zenmetix.App.Core;

namespace Zenmetix.App.Modules.PdfTools;

/// <summary>Dosya İşlemleri>PDF Araçları modülü; .pdf'leri açıp düzenler ve kaydeder.</summary>
public sealed class PdfToolsModule : IModule, IFileOpener
{
    private IModuleHost _host;
    private PdfToolsView _view;

    public string Name => "PDF Araçları";
    public string MenuGroup => "Dosya İşlemleri";
    public string Description => "PDF'leri birleştirin, bölün, sayfalarını düzenleyin; imza, kaşe ve filigran ekleyin; sıkıştırın, şifreleyin, taranmış belgeyi yazıya çevirin.";
    public string IconGlyph => "\uEA90";
    public FrameworkElement View => _view;

    public IEnumerable<KeyBinding> Shortcuts => [];

    public void Initialize(IModuleHost host)
    {
        _host = host;
        _view = new PdfToolsView(host);
    }

    public bool CanOpen(string path)
    {
        // Only the extension is checked, ignoring case, so "Report.PDF" is accepted.
        return Path.GetExtension(path).Equals(".pdf", StringComparison.OrdinalIgnoreCase);
    }

    public void OpenFile(string path)
    {
        // The returned task is discarded, so this returns before loading ends and does not observe
        // its failures.
        _ = _view.OpenFilesAsync([path], false);
    }

    /// <summary>Süren bir işlem veya kaydedilmemiş değişiklik varsa onay ister; kapanmaya izin verilirse görünümü kapatır.</summary>
    public bool CanClose()
    {
        // The running-work prompt comes first. Only after it passes is the unsaved-changes check
        // made, and Shutdown runs only when both allow closing.
        if (_view.IsBusy && MessageBox.Show(_host.Window, "PDF Araçları'nda süren bir işlem var. Yine de kapatılsın mı?", "Zenmetix", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return false;
        if (!_view.ConfirmDiscard()) return false;
        _view.Shutdown();
        return true;
    }
}
