using System.Windows;
using System.Windows.Input;

namespace Zenmetix.App.Core;

/// <summary>Ana pencerede menüden ve ana sayfa kartlarından açılan bir modül.</summary>
public interface IModule
{
    string Name { get; }
    string Description { get; }
    string IconGlyph { get; }

    /// <summary>Menüde ortak bir üst başlık altında toplanacaksa o başlık; yoksa modül menüde tek başına durur.</summary>
    string? MenuGroup => null;

    /// <summary>Modülün alt menü girdileri; boşsa menü girdisi doğrudan modülü açar.</summary>
    IReadOnlyList<ModuleMenuItem> SubMenu => [];

    /// <summary>Initialize çağrılmadan önce null.</summary>
    FrameworkElement View { get; }

    IEnumerable<KeyBinding> Shortcuts { get; }

    void Initialize(IModuleHost host);

    /// <summary>Pencere kapanırken sorulur; false dönen modül kapanmayı durdurur.</summary>
    bool CanClose();
}

/// <summary>Modüllerin ana pencereden aldığı hizmetler.</summary>
public interface IModuleHost
{
    Window Window { get; }
    void SetStatus(string text);
    void SetBadge(IModule module, int count);
    void SetFullScreen(bool on);
    void ShowModule(IModule module);

    /// <summary>Dosyayı onu açabilen ilk modülde açar.</summary>
    void OpenFile(string path);
}

/// <summary>Dosya açabilen modül: komut satırından, ikinci örnekten ya da başka modülden gelen dosyalar.</summary>
public interface IFileOpener
{
    bool CanOpen(string path);
    void OpenFile(string path);
}

/// <summary>Modülün alt menüsündeki bir girdi.</summary>
public sealed record ModuleMenuItem(string Header, Action Open);
