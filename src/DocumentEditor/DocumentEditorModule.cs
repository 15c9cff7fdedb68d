using System.IO;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Input;

using Zenmetix.App.Core;
using Zenmetix.App.Documents;
using Microsoft.Win32;

namespace Zenmetix.App.Modules.DocumentEditor;

/// <summary>
/// The word-processing module. Any number of documents can be open at once, each in its
/// own tab, and the result can be saved as Word, RTF or plain text or exported to PDF.
/// </summary>
public sealed class DocumentEditorModule : IModule, IFileOpener
{
    private const string OpenFilter =
        "Belgeler|*.docx;*.docm;*.doc;*.rtf;*.txt" +
        "|Word Belgesi|*.docx;*.docm" +
        "|Word 97-2003 Belgesi|*.doc" +
        "|Zengin Metin|*.rtf" +
        "|Düz Metin|*.txt";

    /// <summary>Save As offers the formats a document can be kept in; .doc and .docm are
    /// read but never written.</summary>
    private const string SaveFilter =
        "Word Belgesi|*.docx" +
        "|Zengin Metin|*.rtf" +
        "|Düz Metin|*.txt";

    /// <summary>The extensions Save As can write, in the same order as the filter above.</summary>
    private static readonly string[] SaveExtensions = [".docx", ".rtf", ".txt"];

    private IModuleHost? _host;
    private DocumentEditorView? _view;
    private int _untitledCounter;
    private AutoRecovery? _recovery;
    private bool _recoveryOffered;

    public string Name => "Belge Düzenle";
    public string MenuGroup => "Dosya İşlemleri";
    public string Description =>
        "Word belgelerini açın, düzenleyin, .docx olarak kaydedin veya PDF'e aktarın. " +
        "Birden çok belge sekmelerde açılabilir.";
    public string IconGlyph => "\uE70F";

    public ICommand NewCommand { get; }
    public ICommand OpenCommand { get; }
    public ICommand SaveCommand { get; }
    public ICommand SaveAsCommand { get; }
    public ICommand ExportPdfCommand { get; }
    public ICommand PrintCommand { get; }
    public ICommand FindCommand { get; }
    public ICommand ReplaceCommand { get; }
    public ICommand CloseTabCommand { get; }
    public ICommand PageSetupCommand { get; }
    public ICommand NextTabCommand { get; }
    public ICommand PreviousTabCommand { get; }

    public FrameworkElement View => _view!;

    public IEnumerable<KeyBinding> Shortcuts =>
    [
        new KeyBinding(NewCommand, Key.N, ModifierKeys.Control),
        new KeyBinding(OpenCommand, Key.O, ModifierKeys.Control),
        new KeyBinding(SaveCommand, Key.S, ModifierKeys.Control),
        new KeyBinding(SaveAsCommand, Key.S, ModifierKeys.Control | ModifierKeys.Shift),
        new KeyBinding(PrintCommand, Key.P, ModifierKeys.Control),
        new KeyBinding(FindCommand, Key.F, ModifierKeys.Control),
        new KeyBinding(ReplaceCommand, Key.H, ModifierKeys.Control),
        new KeyBinding(CloseTabCommand, Key.W, ModifierKeys.Control),
        new KeyBinding(CloseTabCommand, Key.F4, ModifierKeys.Control),
        new KeyBinding(NextTabCommand, Key.Tab, ModifierKeys.Control),
        new KeyBinding(PreviousTabCommand, Key.Tab, ModifierKeys.Control | ModifierKeys.Shift),
    ];

    public DocumentEditorModule()
    {
        NewCommand = new RelayCommand(NewDocument);
        OpenCommand = new RelayCommand(Open);
        SaveCommand = new RelayCommand(() => Save(_view!.ActiveTab!), HasDocument);
        SaveAsCommand = new RelayCommand(() => SaveAs(_view!.ActiveTab!), HasDocument);
        ExportPdfCommand = new RelayCommand(ExportPdf, HasDocument);
        PrintCommand = new RelayCommand(() => Run(() => _view!.Print(_view.ActiveTab!.Name)), HasDocument);
        FindCommand = new RelayCommand(() => _view!.ShowFind(false), HasDocument);
        ReplaceCommand = new RelayCommand(() => _view!.ShowFind(true), HasDocument);
        CloseTabCommand = new RelayCommand(() => CloseTab(_view!.ActiveTab!), HasDocument);
        PageSetupCommand = new RelayCommand(PageSetup, HasDocument);
        NextTabCommand = new RelayCommand(() => _view!.CycleTab(1), HasDocument);
        PreviousTabCommand = new RelayCommand(() => _view!.CycleTab(-1), HasDocument);
    }

    public void Initialize(IModuleHost host)
    {
        _host = host;
        _view = new DocumentEditorView { DataContext = this };

        // The recovery service reads the live tab list on every pass rather than a copy taken now.
        _recovery = new AutoRecovery(() => _view.OpenTabs);

        _view.DocumentChanged += (_, tab) =>
        {
            // Every edit bumps the stamp, which is how AutoRecovery tells an already-snapshotted
            // state from a new one.
            tab.ChangeStamp++;
            UpdateStatus();
        };
        _view.ActiveTabChanged += (_, _) => UpdateStatus();
        _view.CloseRequested += (_, tab) => CloseTab(tab);
        _view.FileDropped += (_, path) => OpenFile(path);
        _view.NewRequested += (_, _) => NewDocument();
        _view.TemplateRequested += (_, template) =>
        {
            if (template == null)
            {
                NewDocument();
                return;
            }
            Run(() =>
            {
                _view.OpenTab(template.Create(), null, ++_untitledCounter);
                _view.FocusEditor();
            });
        };
        _view.Loaded += (_, _) =>
        {
            UpdateStatus();
            _view.FocusEditor();
            OfferRecovery();
        };
    }

    /// <summary>After an unclean shutdown, brings unsaved work back — but only once, and
    /// only for documents that really were left behind rather than closed on purpose.</summary>
    private void OfferRecovery()
    {
        // Loaded can fire again when the view is reattached; the flag keeps the question to once
        // per run.
        if (_recoveryOffered)
        {
            return;
        }
        _recoveryOffered = true;

        var leftovers = AutoRecovery.Leftovers();
        if (leftovers.Count == 0)
        {
            return;
        }

        string list = string.Join("\n", leftovers.Select(l => $"• {l.Name}  ({l.Time:dd.MM.yyyy HH:mm})"));
        MessageBoxResult answer = MessageBox.Show(_host!.Window,
            $"Zenmetix beklenmedik şekilde kapanmış. Kaydedilmemiş {leftovers.Count} belge kurtarıldı:\n\n{list}\n\n"
            + "Açılsın mı? (Hayır derseniz kurtarılan kopyalar silinir.)",
            "Belge kurtarma", MessageBoxButton.YesNo, MessageBoxImage.Question);

        foreach (var leftover in leftovers)
        {
            if (answer == MessageBoxResult.Yes)
            {
                if (!Run(() =>
                {
                    // A recovered document opens untitled with no path, so a save asks where to
                    // put it instead of overwriting the original.
                    EditorTab tab = _view!.OpenTab(DocxReader.Read(leftover.Docx), null, ++_untitledCounter);
                    tab.RecoveredName = Path.GetFileNameWithoutExtension(leftover.Name);
                    // Marked dirty so the recovered work is snapshotted again and a close still
                    // asks about it.
                    tab.IsDirty = true;
                }))
                {
                    continue;
                }
            }
            // Each leftover is deleted unless it failed to open: opened copies now live in their tab
            // and get new snapshots, refused ones are meant to go.
            AutoRecovery.DeleteLeftover(leftover.Docx);
        }

        UpdateStatus();
    }

    private bool HasDocument() => _view?.ActiveTab != null;

    /// <summary>Asks about every document that still holds unsaved work. Cancelling on any
    /// one of them cancels the whole close.</summary>
    public bool CanClose()
    {
        // Copied to a list because saving from the prompt can change the tabs being iterated.
        foreach (EditorTab tab in _view!.OpenTabs.Where(t => t.IsDirty).ToList())
        {
            _view.Activate(tab);
            if (!ConfirmDiscard(tab))
            {
                return false;
            }
        }
        // Only reached when every prompt agreed, so deleting all snapshots here cannot throw away
        // work the user kept.
        _recovery!.ForgetAll();                  // clean shutdown: nothing left to recover
        return true;
    }

    private void NewDocument()
    {
        _view!.OpenTab(DocumentDefaults.CreateDocument(), null, ++_untitledCounter);
        _view.FocusEditor();
    }

    private void Open()
    {
        var dialog = new OpenFileDialog
        {
            Title = "Belge Aç",
            Filter = OpenFilter,
            Multiselect = true,
        };
        if (dialog.ShowDialog(_host!.Window) != true)
        {
            return;
        }
        foreach (string path in dialog.FileNames)
        {
            OpenFile(path);
        }
    }

    /// <summary>True for the document formats this module takes over — used by the shell to
    /// hand a document to the right module.</summary>
    public bool CanOpen(string path) =>
        Path.GetExtension(path).ToLowerInvariant() is ".docx" or ".docm" or ".doc" or ".rtf";

    /// <summary>Opens a document in a new tab, or brings it forward if it is already open.</summary>
    public void OpenFile(string path)
    {
        // Paths are compared ignoring case because Windows file names are case-insensitive.
        EditorTab? open = _view!.OpenTabs.FirstOrDefault(t =>
            string.Equals(t.Path, path, StringComparison.OrdinalIgnoreCase));
        if (open != null)
        {
            _view.Activate(open);
            return;
        }

        Run(() =>
        {
            var document = PlainFormats.Load(path);
            EditorTab? active = _view.ActiveTab;

            // A document that was never touched is handed over rather than left sitting
            // behind a tab nobody is using any more.
            if (active != null && active.IsPristine)
            {
                // Reusing an untouched tab keeps the tab count down when a file is opened right
                // after a fresh start.
                _view.LoadInto(active, document);
                active.Path = path;
                active.IsDirty = false;
            }
            else
            {
                // Opened files get 0 because only untitled documents consume a number from the
                // counter.
                _view.OpenTab(document, path, 0);
            }

            RecentDocuments.Add(path);
            UpdateStatus();
            _view.FocusEditor();
        });
    }

    private void PageSetup()
    {
        EditorTab tab = _view!.ActiveTab!;
        FlowDocument document = tab.Editor.Document;

        // Read and written through the document itself, so saving to Word keeps the size
        // and the margins that otherwise only lived on an on-screen control.
        var setup = new PageSetupDialog(DocumentDefaults.GetPageSize(document),
            DocumentDefaults.GetPageMargins(document))
        {
            Owner = _host!.Window,
        };
        if (!setup.ShowDialog().GetValueOrDefault())
        {
            return;
        }
        DocumentDefaults.SetPageSize(document, setup.PageSize);
        DocumentDefaults.SetPageMargins(document, setup.Margins);
        _view.RefreshPageLayout(tab);
    }

    private void CloseTab(EditorTab tab)
    {
        _view!.Activate(tab);
        if (!ConfirmDiscard(tab))
        {
            return;
        }
        _view.CloseTab(tab);
        _recovery!.Forget(tab);
        UpdateStatus();
    }

    // ---- saving ---------------------------------------------------------------

    private bool Save(EditorTab tab)
    {
        // Files whose extension Save cannot write, such as .doc or .docm, go through Save As so
        // the original format is never overwritten with different content.
        if (tab.Path == null || !SaveExtensions.Contains(Path.GetExtension(tab.Path).ToLowerInvariant()))
        {
            // A .doc opened earlier cannot go back into Word's format.
            return SaveAs(tab);
        }
        return SaveTo(tab, tab.Path);
    }

    private bool SaveAs(EditorTab tab)
    {
        string suggested = tab.Path ?? tab.Name + ".docx";
        // The filter index is one-based, so a found extension at position 0 selects filter 1; an
        // unknown extension falls back to Word.
        int index = Array.IndexOf(SaveExtensions, Path.GetExtension(suggested).ToLowerInvariant());

        var dialog = new SaveFileDialog
        {
            Title = "Farklı Kaydet",
            Filter = SaveFilter,
            FilterIndex = index >= 0 ? index + 1 : 1,
            FileName = Path.GetFileNameWithoutExtension(suggested),
            InitialDirectory = Path.GetDirectoryName(tab.Path) ?? "",
            AddExtension = true,
        };
        if (dialog.ShowDialog(_host!.Window) != true)
        {
            return false;
        }

        // Whatever the name says wins over the filter, so a name typed by hand still produces
        // a file the chosen format can actually read back.
        string path = dialog.FileName;
        if (!SaveExtensions.Contains(Path.GetExtension(path).ToLowerInvariant()))
        {
            // FilterIndex is one-based, hence the minus one into the zero-based extension array.
            path += SaveExtensions[dialog.FilterIndex - 1];
        }

        // Plain text drops formatting, tables and images, so it needs explicit consent; declining
        // cancels the save and returns false.
        if (Path.GetExtension(path).Equals(".txt", StringComparison.OrdinalIgnoreCase)
            && MessageBox.Show(_host.Window,
                "Düz metin olarak kaydedilirse biçimlendirme, tablolar ve resimler kaybolur. Devam edilsin mi?",
                "Zenmetix", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
        {
            return false;
        }
        return SaveTo(tab, path);
    }

    /// <summary>Writes the document in the format its name announces — one module, one place
    /// that knows how to serialise — and only then marks the tab clean.</summary>
    private bool SaveTo(EditorTab tab, string path)
    {
        return Run(() =>
        {
            FlowDocument document = tab.Editor.Document;
            // Any extension other than .rtf or .txt is written as Word, which matches the .docx
            // entry in the filter.
            switch (Path.GetExtension(path).ToLowerInvariant())
            {
                case ".rtf":
                    PlainFormats.SaveRtf(document, path);
                    break;
                case ".txt":
                    PlainFormats.SaveText(document, path);
                    break;
                default:
                    DocxWriter.Write(document, path);
                    break;
            }
            // Path and state change only after the write succeeded; if it throws, Run reports the
            // error and the tab stays dirty with its old path.
            tab.Path = path;
            tab.RecoveredName = null;            // saved under its real name now
            tab.IsDirty = false;
            RecentDocuments.Add(path);
            // Forgetting after the write keeps the snapshot available if saving fails halfway.
            _recovery!.Forget(tab);              // saved, so the snapshot is no longer needed
            UpdateStatus();
        });
    }

    private void ExportPdf()
    {
        EditorTab tab = _view!.ActiveTab!;
        var dialog = new SaveFileDialog
        {
            Title = "PDF Olarak Dışa Aktar",
            Filter = "PDF|*.pdf",
            FileName = Path.GetFileNameWithoutExtension(tab.Path ?? tab.Name),
            InitialDirectory = Path.GetDirectoryName(tab.Path) ?? "",
            AddExtension = true,
            DefaultExt = ".pdf",
        };
        if (dialog.ShowDialog(_host!.Window) != true)
        {
            return;
        }

        // The open prompt appears only when the export succeeded.
        if (Run(() => PdfExporter.Export(tab.Editor.Document, dialog.FileName))
            && MessageBox.Show(_host.Window, "PDF kaydedildi. Şimdi açmak ister misiniz?",
                "Zenmetix", MessageBoxButton.YesNo, MessageBoxImage.Information) == MessageBoxResult.Yes)
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(dialog.FileName)
            {
                UseShellExecute = true,
            });
        }
    }

    /// <summary>Asks what to do about this document's unsaved changes. True to proceed.</summary>
    private bool ConfirmDiscard(EditorTab tab)
    {
        if (!tab.IsDirty)
        {
            return true;
        }
        var answer = MessageBox.Show(_host!.Window,
            $"\"{tab.Name}\" üzerindeki değişiklikler kaydedilsin mi?",
            "Zenmetix", MessageBoxButton.YesNoCancel, MessageBoxImage.Question);

        // Yes only proceeds if the save actually succeeded, so a cancelled Save As or a failed
        // write keeps the document open.
        return answer switch
        {
            MessageBoxResult.Yes => Save(tab),
            MessageBoxResult.No => true, // discard
            _ => false,                  // cancel
        };
    }

    /// <summary>Runs one file operation with the wait cursor and an error box, so every
    /// command gives the same feedback. True when it succeeded.</summary>
    private bool Run(Action action)
    {
        Mouse.OverrideCursor = Cursors.Wait;
        try
        {
            action();
            return true;
        }
        catch (Exception ex)
        {
            MessageBox.Show(_host!.Window, ex.Message, "Hata", MessageBoxButton.OK, MessageBoxImage.Error);
            return false;
        }
        finally
        {
            Mouse.OverrideCursor = null;
        }
    }

    private void UpdateStatus()
    {
        // Status belongs to the host and is only updated while this module's view is showing.
        if (!_view!.IsVisible)
        {
            return;
        }
        int count = _view.OpenTabs.Count;
        EditorTab? tab = _view.ActiveTab;
        if (tab == null)
        {
            _host!.SetStatus("Açık belge yok");
            return;
        }
        string suffix = count > 1 ? $"    ({count} belge açık)" : "";
        _host!.SetStatus(tab.Title + suffix);
    }
}
