/*
 * Runs a tabbed spreadsheet editor inside the module host: keyboard shortcuts and menu commands
 * act on the view's active tab, and every command is wired up in the constructor. Files arrive
 * from the open dialog, drag and drop, or the host through the file-opener interface; they are
 * read on a background thread and then either replace a pristine active tab or open a new one.
 * Saving goes from Save to SaveAs when needed, then to SaveTo, then to Run, with confirmations
 * along the way. Initialize must run before anything else, because the view and host fields are
 * only set there.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Microsoft.Win32;
using Zenmetix.App.Core;

namespace Zenmetix.App.Modules.Spreadsheet
{
    public sealed class SpreadsheetModule : IModule, IFileOpener
    {
        /// <summary>
        /// SaveAs turns the dialog's 1-based FilterIndex into an index into this array, so its
        /// order must match the entries in SaveFilter.
        /// </summary>
        private static readonly string[] SaveExtensions = [".xlsx", ".csv"];

        /// <summary>
        /// The first entry combines every readable type, so the open dialog shows all spreadsheets
        /// by default.
        /// </summary>
        private const string OpenFilter =
            "Tablolar|*.xlsx;*.xlsm;*.xls;*.csv|" +
            "Excel Kitabı|*.xlsx;*.xlsm|" +
            "Excel 97-2003 Kitabı|*.xls|" +
            "CSV (noktalı virgülle ayrılmış)|*.csv";

        private const string SaveFilter =
            "Excel Kitabı|*.xlsx|" +
            "CSV (noktalı virgülle ayrılmış, yalnızca etkin sayfa)|*.csv";

        private IModuleHost? _host;
        private SpreadsheetView? _view;
        /// <summary>
        /// The counter is incremented before use, so the first new workbook gets 1. It never goes
        /// down, so numbers are not reused after tabs close.
        /// </summary>
        private int _untitledCounter;
        /// <summary>
        /// These are the paths whose load is still in flight. They block a second load of the same
        /// file before its tab exists, and they keep the busy cursor on until the last load
        /// finishes.
        /// </summary>
        private readonly HashSet<string> _opening = new(StringComparer.OrdinalIgnoreCase);

        public SpreadsheetModule()
        {
            NewCommand = new RelayCommand(NewWorkbook);
            OpenCommand = new RelayCommand(Open);
            // Commands guarded by HasWorkbook only run when there is an active tab, which is why
            // their actions can use the null-forgiving ActiveTab.
            SaveCommand = new RelayCommand(() => Save(_view!.ActiveTab!), HasWorkbook);
            SaveAsCommand = new RelayCommand(() => SaveAs(_view!.ActiveTab!), HasWorkbook);
            UndoCommand = new RelayCommand(() => _view!.ActiveTab!.Undo(), () => _view?.ActiveTab?.CanUndo == true);
            RedoCommand = new RelayCommand(() => _view!.ActiveTab!.Redo(), () => _view?.ActiveTab?.CanRedo == true);
            CloseTabCommand = new RelayCommand(() => CloseTab(_view!.ActiveTab!), HasWorkbook);
            NextTabCommand = new RelayCommand(() => _view!.CycleTab(1), HasWorkbook);
            PreviousTabCommand = new RelayCommand(() => _view!.CycleTab(-1), HasWorkbook);
            PrintCommand = new RelayCommand(() => _view!.Print(), HasWorkbook);
            ExportPdfCommand = new RelayCommand(ExportPdf, HasWorkbook);
            FindCommand = new RelayCommand(() => _view!.ShowFind(false), HasWorkbook);
            ReplaceCommand = new RelayCommand(() => _view!.ShowFind(true), HasWorkbook);
        }

        public string Name => "Tablo Düzenle";
        public string MenuGroup => "Dosya İşlemleri";
        public string Description => "Excel dosyalarını açın, düzenleyin ve yenilerini oluşturun. Formüller hesaplanır; Excel gerekmez.";
        public string IconGlyph => "\uE80A";

        public FrameworkElement View => _view!;

        public ICommand NewCommand { get; }
        public ICommand OpenCommand { get; }
        public ICommand SaveCommand { get; }
        public ICommand SaveAsCommand { get; }
        public ICommand UndoCommand { get; }
        public ICommand RedoCommand { get; }
        public ICommand CloseTabCommand { get; }
        public ICommand NextTabCommand { get; }
        public ICommand PreviousTabCommand { get; }
        public ICommand PrintCommand { get; }
        public ICommand ExportPdfCommand { get; }
        public ICommand FindCommand { get; }
        public ICommand ReplaceCommand { get; }

        /// <summary>
        /// A new set of bindings is built on every read. Ctrl+W and Ctrl+F4 both map to the same
        /// close command.
        /// </summary>
        public IEnumerable<KeyBinding> Shortcuts =>
        [
            new KeyBinding(NewCommand, Key.N, ModifierKeys.Control),
            new KeyBinding(OpenCommand, Key.O, ModifierKeys.Control),
            new KeyBinding(SaveCommand, Key.S, ModifierKeys.Control),
            new KeyBinding(SaveAsCommand, Key.S, ModifierKeys.Control | ModifierKeys.Shift),
            new KeyBinding(UndoCommand, Key.Z, ModifierKeys.Control),
            new KeyBinding(RedoCommand, Key.Y, ModifierKeys.Control),
            new KeyBinding(CloseTabCommand, Key.W, ModifierKeys.Control),
            new KeyBinding(CloseTabCommand, Key.F4, ModifierKeys.Control),
            new KeyBinding(NextTabCommand, Key.Tab, ModifierKeys.Control),
            new KeyBinding(PreviousTabCommand, Key.Tab, ModifierKeys.Control | ModifierKeys.Shift),
            new KeyBinding(PrintCommand, Key.P, ModifierKeys.Control),
            new KeyBinding(FindCommand, Key.F, ModifierKeys.Control),
            new KeyBinding(ReplaceCommand, Key.H, ModifierKeys.Control)
        ];

        public void Initialize(IModuleHost host)
        {
            _host = host;
            _view = new SpreadsheetView { DataContext = this };
            _view.ActiveTabChanged += (_, _) => UpdateStatus();
            _view.CloseRequested += (_, tab) => CloseTab(tab);
            _view.FileDropped += (_, path) => OpenFile(path);
            _view.NewRequested += (_, _) => NewWorkbook();
            // UpdateStatus does nothing while the view is invisible, so the status is refreshed
            // again once the view is loaded.
            _view.Loaded += (_, _) => { UpdateStatus(); _view.FocusGrid(); };
        }

        private bool HasWorkbook() => _view?.ActiveTab is not null;

        /// <summary>
        /// The ToList snapshot keeps the loop stable if the tab collection changes during a prompt.
        /// Each dirty tab is activated so the user sees which workbook the question is about. The
        /// first Cancel returns false and the remaining tabs are not asked.
        /// </summary>
        public bool CanClose()
        {
            foreach (var tab in _view!.OpenTabs.Where(t => t.IsDirty).ToList())
            {
                _view.Activate(tab);
                if (!ConfirmDiscard(tab)) return false;
            }
            return true;
        }

        private void NewWorkbook()
        {
            AddTab(WorkbookTab.CreateNew(++_untitledCounter));
        }

        /// <summary>
        /// Subscribing to Changed keeps the status bar text current as the workbook is edited.
        /// </summary>
        private void AddTab(WorkbookTab tab)
        {
            tab.Changed += (_, _) => UpdateStatus();
            _view!.OpenTab(tab);
            UpdateStatus();
            _view.FocusGrid();
        }

        private void Open()
        {
            var dialog = new OpenFileDialog { Title = "Tablo Aç", Filter = OpenFilter, Multiselect = true };
            if (dialog.ShowDialog(_host!.Window) == true)
                foreach (var file in dialog.FileNames) OpenFile(file);
        }

        public bool CanOpen(string path) =>
            Path.GetExtension(path).ToLowerInvariant() is ".xlsx" or ".xlsm" or ".xls" or ".csv";

        /// <summary>
        /// This is async void, so callers cannot await it. All failures are caught inside and shown
        /// in a message box.
        /// </summary>
        public async void OpenFile(string path)
        {
            var existing = _view!.OpenTabs.FirstOrDefault(t =>
                string.Equals(t.Path, path, StringComparison.OrdinalIgnoreCase));
            if (existing is not null)
            {
                _view.Activate(existing);
                return;
            }
            // Add returns false when the same path is already loading, for example a double drop,
            // so the second request is ignored.
            if (!_opening.Add(path)) return;
            Mouse.OverrideCursor = Cursors.AppStarting;
            _host!.SetStatus("Açılıyor: " + Path.GetFileName(path));
            try
            {
                // Büyük dosyalarda arayüz kilitlenmesin diye ağır okuma arkaplanda yapılır.
                var tab = await Task.Run(() => WorkbookTab.Open(path, 0));
                // After the await, the code runs on the UI thread again, so touching the view and
                // subscribing here is valid.
                tab.Changed += (_, _) => UpdateStatus();
                var current = _view.ActiveTab;
                // A pristine active tab is swapped for the loaded one and closed, instead of being
                // left open beside it.
                if (current is not null && current.IsPristine)
                {
                    _view.ReplaceTab(current, tab);
                    current.Close();
                }
                else
                {
                    _view.OpenTab(tab);
                }
                UpdateStatus();
                _view.FocusGrid();
                // The legacy notice is shown only after the tab is visible and focused.
                if (tab.LegacyNotice is { } notice)
                    MessageBox.Show(_host.Window, notice, "Zenmetix", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                // The status is refreshed so the "opening" message does not stay after a failure.
                UpdateStatus();
                MessageBox.Show(_host.Window, ex.Message, "Hata", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                _opening.Remove(path);
                // The cursor is cleared only when no other load is still running. For example,
                // with two files picked at once, it resets after the second one finishes.
                if (_opening.Count == 0) Mouse.OverrideCursor = null;
            }
        }

        private void CloseTab(WorkbookTab tab)
        {
            // The tab is activated before the prompt so the question refers to the visible
            // workbook. Cancelling leaves the tab open.
            _view!.Activate(tab);
            if (!ConfirmDiscard(tab)) return;
            _view.CloseTab(tab);
            UpdateStatus();
        }

        private bool Save(WorkbookTab tab)
        {
            // The tab is written in place only when it has a path ending in .xlsx or .csv.
            // Untitled tabs and opened .xlsm or .xls files go to SaveAs instead.
            var extension = tab.Path is null ? null : Path.GetExtension(tab.Path).ToLowerInvariant();
            if (tab.Path is null || !SaveExtensions.Contains(extension))
                return SaveAs(tab);

            return SaveTo(tab, tab.Path);
        }

        private bool SaveAs(WorkbookTab tab)
        {
            // An untitled tab suggests Name + ".xlsx", which gives index 0 and FilterIndex 1. A
            // .csv path gives FilterIndex 2, and an .xls path gives -1, which falls back to
            // FilterIndex 1.
            var suggested = tab.Path ?? tab.Name + ".xlsx";
            var extIndex = Array.IndexOf(SaveExtensions, Path.GetExtension(suggested).ToLowerInvariant());
            var dialog = new SaveFileDialog
            {
                Title = "Farklı Kaydet",
                Filter = SaveFilter,
                FilterIndex = extIndex >= 0 ? extIndex + 1 : 1,
                FileName = Path.GetFileNameWithoutExtension(suggested),
                InitialDirectory = Path.GetDirectoryName(tab.Path) ?? "",
                AddExtension = true
            };
            if (dialog.ShowDialog(_host!.Window) != true) return false;

            var path = dialog.FileName;
            // A typed extension outside the list gets the chosen filter's extension appended. For
            // example, "rapor.txt" with FilterIndex 2 becomes "rapor.txt.csv".
            if (!SaveExtensions.Contains(Path.GetExtension(path).ToLowerInvariant()))
                path += SaveExtensions[dialog.FilterIndex - 1];

            // Declining the CSV warning returns false, so nothing is written.
            if (Path.GetExtension(path).Equals(".csv", StringComparison.OrdinalIgnoreCase) &&
                MessageBox.Show(_host.Window,
                    "CSV dosyasına yalnızca etkin sayfanın değerleri yazılır; biçimlendirme, formüller ve diğer sayfalar kaybolur. Devam edilsin mi?",
                    "Zenmetix", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                return false;

            return SaveTo(tab, path);
        }

        private bool SaveTo(WorkbookTab tab, string path)
        {
            // The unsupported-content warning is asked once per tab. After a Yes, later saves skip
            // it.
            if (tab.HasUnsupportedContent && !tab.UnsupportedWarningShown)
            {
                var result = MessageBox.Show(_host!.Window,
                    "Bu dosyada grafik veya özet tablo (pivot) var. Zenmetix bunları desteklemediği için " +
                    "kaydedince kaybolurlar.\n\nYine de kaydedilsin mi? (Özgün dosyayı korumak için \"Farklı Kaydet\" ile yeni bir ad verebilirsiniz.)",
                    "Zenmetix", MessageBoxButton.YesNo, MessageBoxImage.Warning);
                if (result != MessageBoxResult.Yes) return false;
                tab.UnsupportedWarningShown = true;
            }
            return Run(() =>
            {
                // The view's column widths are pushed into the tab before it is written.
                _view!.SyncColumnWidths(tab);
                tab.Save(path);
                UpdateStatus();
            });
        }

        private void ExportPdf()
        {
            var tab = _view!.ActiveTab!;
            var dialog = new SaveFileDialog
            {
                Title = "PDF olarak kaydet",
                Filter = "PDF belgesi|*.pdf",
                FileName = Path.GetFileNameWithoutExtension(tab.Name) + " - " + tab.ActiveWorksheet.Name,
                InitialDirectory = Path.GetDirectoryName(tab.Path) ?? "",
                AddExtension = true
            };
            if (dialog.ShowDialog(_host!.Window) != true) return;
            var done = false;
            // done becomes true only if ExportPdf returns true without throwing. An exception is
            // reported by Run, and in both failure cases the method stops before the status line
            // and the open prompt.
            Run(() => done = _view.ExportPdf(dialog.FileName));
            if (!done) return;
            _host.SetStatus("PDF kaydedildi: " + dialog.FileName);
            if (MessageBox.Show(_host.Window, "PDF kaydedildi. Açılsın mı?", "Zenmetix",
                    MessageBoxButton.YesNo, MessageBoxImage.Information) == MessageBoxResult.Yes)
            {
                // UseShellExecute hands the PDF to the shell, which opens it with the system's
                // default viewer.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(dialog.FileName)
                    { UseShellExecute = true });
            }
        }

        /// <summary>Kaydedilmemiş değişiklik varsa kaydetme onayı. False: vazgeçildi.</summary>
        private bool ConfirmDiscard(WorkbookTab tab)
        {
            // A clean tab is approved without asking. On Yes, the result of Save decides, so
            // cancelling its dialog counts as cancelling the close.
            if (!tab.IsDirty) return true;
            var result = MessageBox.Show(_host!.Window,
                $"\"{tab.Name}\" üzerindeki değişiklikler kaydedilsin mi?",
                "Zenmetix", MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
            return result switch
            {
                MessageBoxResult.Yes => Save(tab),
                MessageBoxResult.No => true,
                _ => false
            };
        }

        /// <summary>
        /// Run wraps a synchronous action with a wait cursor, shows any exception's message, and
        /// returns whether the action finished.
        /// </summary>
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
            // This is skipped while the view is hidden. The Loaded handler fills in the status
            // once the view appears.
            if (!_view!.IsVisible) return;
            var count = _view.OpenTabs.Count;
            // With three tabs open, the text is the active title followed by "    (3 dosya açık)".
            // With one tab, it is the title alone.
            _host!.SetStatus(_view.ActiveTab is { } tab
                ? tab.Title + (count > 1 ? $"    ({count} dosya açık)" : "")
                : "Açık dosya yok");
        }
    }
}
