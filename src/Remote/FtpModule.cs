using System.Windows;
using System.Windows.Input;
using Zenmetix.App.Core;

namespace Zenmetix.App.Modules.Remote;

/// <summary>
/// FTP Yönetimi: kayıtlı FTP/FTPS/SFTP siteleri ve iki panelli dosya aktarımı. Uzak masaüstü
/// görünümünde bir SSH bağlantısı için "Dosyalar (SFTP)" istenince de burada açılır.
/// </summary>
public sealed class FtpModule : IModule
{
    private IModuleHost _host = null!;
    private RemoteView _view = null!;

    public string Name => "FTP Yönetimi";
    public string Description => "FTP, FTPS ve SFTP sitelerinizi kaydedin; dosyaları sürükleyip bırakarak aktarın, klasörleri eşitleyin.";
    public string MenuGroup => "Uzak Bağlantılar";
    public string IconGlyph => "\uE8B7";
    public FrameworkElement View => _view;
    public IEnumerable<KeyBinding> Shortcuts => [];

    public void Initialize(IModuleHost host)
    {
        _host = host;
        _view = new RemoteView(files: true)
        {
            SetWindowFullScreen = on => _host.SetFullScreen(on),
            OpenFile = path => _host.OpenFile(path),
        };
        _view.StatusChanged += (_, text) => { if (_view.IsVisible) _host.SetStatus(text); };
        // Başka görünümden gelen dosya isteği bu modülü öne getirir ve sekmeyi burada açar.
        RemoteView.FilesRequested += connection =>
        {
            _host.ShowModule(this);
            _view.OpenFilesFor(connection);
        };
    }

    public bool CanClose()
    {
        var open = _view.OpenSessionCount;
        if (open > 0 && MessageBox.Show(_host.Window,
                $"{open} dosya aktarım bağlantısı açık. Kapatılsın mı? (Süren aktarımlar durur.)",
                "Zenmetix", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return false;
        _view.CloseAll();
        return true;
    }
}
