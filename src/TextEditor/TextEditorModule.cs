using System.IO;
using System.Windows;
using System.Windows.Input;
using Microsoft.Win32;
using Zenmetix.App.Core;

namespace Zenmetix.App.Modules.TextEditor;

/// <summary>
/// Dosya İşlemleri > Metin Düzenleyici: .txt, .log, .json, .xml, .sql gibi düz metin dosyalarını
/// sekmelerde açar, düzenler ve kendi kodlaması ve satır sonuyla kaydeder.
/// </summary>
public sealed class TextEditorModule : IModule, IFileOpener
{
    private const string Filter =
        "Metin dosyaları|*.txt;*.log;*.json;*.xml;*.sql;*.ini;*.md;*.csv;*.yaml;*.yml;*.cfg;*.conf;*.config|Tüm dosyalar|*.*";

    private IModuleHost _host = null!;
    private TextEditorView _view = null!;
    private int _untitled;

    public string Name => "Metin Düzenleyici";
    public string MenuGroup => "Dosya İşlemleri";
    public string Description =>
        "Düz metin, günlük, JSON, XML ve SQL dosyalarını sekmelerde açın; bulun, değiştirin ve kodlamasını koruyarak kaydedin.";
    public string IconGlyph => "\uE8A5";
    public FrameworkElement View => _view;

    public IEnumerable<KeyBinding> Shortcuts =>
    [
        Key(System.Windows.Input.Key.N, ModifierKeys.Control, NewTab),
        Key(System.Windows.Input.Key.O, ModifierKeys.Control, OpenWithDialog),
        Key(System.Windows.Input.Key.S, ModifierKeys.Control, () => SaveActive(false)),
        Key(System.Windows.Input.Key.S, ModifierKeys.Control | ModifierKeys.Shift, () => SaveActive(true)),
        Key(System.Windows.Input.Key.W, ModifierKeys.Control, () => { if (_view.ActiveTab is { } tab) Close(tab); }),
        Key(System.Windows.Input.Key.F, ModifierKeys.Control, () => _view.ShowFind(false)),
        Key(System.Windows.Input.Key.H, ModifierKeys.Control, () => _view.ShowFind(true)),
        Key(System.Windows.Input.Key.G, ModifierKeys.Control, () => _view.GoToLine()),
        Key(System.Windows.Input.Key.F3, ModifierKeys.None, () => _view.FindNext(false)),
        Key(System.Windows.Input.Key.F3, ModifierKeys.Shift, () => _view.FindNext(true)),
        Key(System.Windows.Input.Key.Tab, ModifierKeys.Control, () => _view.CycleTab(1)),
        Key(System.Windows.Input.Key.Tab, ModifierKeys.Control | ModifierKeys.Shift, () => _view.CycleTab(-1)),
    ];

    private static KeyBinding Key(Key key, ModifierKeys modifiers, Action action) =>
        new(new RelayCommand(action), key, modifiers);

    public void Initialize(IModuleHost host)
    {
        _host = host;
        _view = new TextEditorView
        {
            New = NewTab,
            Open = OpenWithDialog,
            Save = () => SaveActive(false),
            SaveAs = () => SaveActive(true),
        };
        _view.NewRequested += (_, _) => NewTab();
        _view.FileDropped += (_, path) => OpenFile(path);
        _view.CloseRequested += (_, tab) => Close(tab);
        _view.Changed += (_, _) => ShowStatus();
        _view.IsVisibleChanged += (_, _) => ShowStatus();
        NewTab();
    }

    public bool CanOpen(string path) => TextFiles.Extensions.Contains(Path.GetExtension(path));

    public void OpenFile(string path)
    {
        var full = Path.GetFullPath(path);
        if (_view.OpenTabs.FirstOrDefault(t => string.Equals(t.Path, full, StringComparison.OrdinalIgnoreCase)) is { } open)
        {
            _view.Activate(open);
            return;
        }
        TextEditorTab tab;
        try
        {
            var (text, encoding) = TextFiles.Load(full);
            tab = new TextEditorTab(Path.GetFileName(full), text, full, encoding);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            MessageBox.Show(_host.Window, $"Dosya açılamadı:\n{full}\n\n{ex.Message}", "Metin Düzenleyici",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // An untouched empty new tab gives its place to the opened file.
        var blank = _view.ActiveTab is { Path: null, IsDirty: false } active && active.Editor.Document.TextLength == 0 ? active : null;
        _view.AddTab(tab);
        if (blank is null) return;
        // Removing the blank tab selects its neighbour; the opened file stays the shown tab.
        _view.RemoveTab(blank);
        _view.Activate(tab);
    }

    private void NewTab()
    {
        _untitled++;
        _view.AddTab(new TextEditorTab($"Adsız {_untitled}.txt"));
    }

    private void OpenWithDialog()
    {
        var dialog = new OpenFileDialog { Filter = Filter, Multiselect = true, Title = "Metin dosyası aç" };
        if (dialog.ShowDialog(_host.Window) != true) return;
        foreach (var file in dialog.FileNames) OpenFile(file);
    }

    private bool SaveActive(bool saveAs) => _view.ActiveTab is { } tab && Save(tab, saveAs);

    /// <summary>Saves the tab (asking for a name when it has none or for "save as"); false when cancelled or failed.</summary>
    private bool Save(TextEditorTab tab, bool saveAs)
    {
        var path = tab.Path;
        if (saveAs || path is null)
        {
            var dialog = new SaveFileDialog
            {
                Filter = Filter,
                FileName = tab.Name,
                Title = "Farklı kaydet",
                InitialDirectory = path is null ? null : Path.GetDirectoryName(path),
            };
            if (dialog.ShowDialog(_host.Window) != true) return false;
            path = dialog.FileName;
        }
        try
        {
            tab.SaveTo(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            MessageBox.Show(_host.Window, $"Kaydedilemedi:\n{path}\n\n{ex.Message}", "Metin Düzenleyici",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }
        ShowStatus();
        return true;
    }

    /// <summary>Asks about unsaved changes; true when the tab may go.</summary>
    private bool ConfirmDiscard(TextEditorTab tab)
    {
        if (!tab.IsDirty) return true;
        _view.Activate(tab);
        var answer = MessageBox.Show(_host.Window, $"\"{tab.Name}\" kaydedilmedi. Değişiklikler kaydedilsin mi?",
            "Metin Düzenleyici", MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
        return answer switch
        {
            MessageBoxResult.Yes => Save(tab, false),
            MessageBoxResult.No => true,
            _ => false,
        };
    }

    private void Close(TextEditorTab tab)
    {
        if (ConfirmDiscard(tab)) _view.RemoveTab(tab);
    }

    private void ShowStatus()
    {
        // Only while visible, so another module's status is not overwritten.
        if (!_view.IsVisible || _view.ActiveTab is not { } tab) return;
        _host.SetStatus((tab.Path ?? tab.Name) + (tab.IsDirty ? " (kaydedilmedi)" : ""));
    }

    public bool CanClose() => _view is null || _view.OpenTabs.ToList().All(ConfirmDiscard);
}
