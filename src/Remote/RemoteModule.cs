/*
 * Connects the remote-connections view to the module host. Initialize stores the host and builds
 * the view with callbacks that forward full-screen and file-open requests to the host; CanClose
 * asks for confirmation when sessions are open and then closes them. Initialize must run before
 * View or CanClose, since both fields start as null.
 */
using System.Windows;
using System.Windows.Input;
using Zenmetix.App.Core;

namespace Zenmetix.App.Modules.Remote
{
    /// <summary>Uzak Bağlantılar modülü. Sunum ve sekme mantığı <see cref="RemoteView"/> denetiminde.</summary>
    public sealed class RemoteModule : IModule
    {
        private IModuleHost _host = null!;
        private RemoteView _view = null!;

        public string Name => "Uzak Masaüstü (RDP)";
        public string Description => "Sunucularınızın bilgilerini kaydedin; Uzak Masaüstü (RDP), SSH ve VNC ile Zenmetix'nun içinde sekmelerde ya da tam ekran bağlanın.";
        public string MenuGroup => "Uzak Bağlantılar";
        public string IconGlyph => "\uE8AF";
        public FrameworkElement View => _view;
        public IEnumerable<KeyBinding> Shortcuts => [];

        public void Initialize(IModuleHost host)
        {
            _host = host;
            // Full-screen changes and file opening are passed to the host.
            _view = new RemoteView()
            {
                SetWindowFullScreen = on => _host.SetFullScreen(on),
                OpenFile = path => _host.OpenFile(path),
            };
            // Status text raised while the view is not visible is dropped and never reaches the
            // host.
            _view.StatusChanged += (_, text) => { if (_view.IsVisible) _host.SetStatus(text); };
        }

        public bool CanClose()
        {
            var open = _view.OpenSessionCount;
            // With zero open sessions no prompt is shown; any answer other than Yes cancels
            // closing and leaves every session open.
            if (open > 0 && MessageBox.Show(_host.Window,
                    $"{open} uzak masaüstü bağlantısı açık. Kapatılsın mı? (Uzaktaki oturumlar açık kalır, sonra yeniden bağlanabilirsiniz.)",
                    "Zenmetix", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return false;
            // Runs before returning true, so the host closes only after the sessions are ended.
            _view.CloseAll();
            return true;
        }
    }
}
