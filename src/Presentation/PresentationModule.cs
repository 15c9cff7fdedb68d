/*
 * Lets the host open, edit, save and present PowerPoint files in tabs, each tab being a
 * PresentationSession that holds a loaded PptxDocument and its path and display name. Opening,
 * saving and closing all run through the Busy wrapper, and Save falls back to SaveAs when a
 * session has no usable path before both reach SaveTo. A two-minute DispatcherTimer snapshots
 * dirty documents on the UI thread and writes them on a background task into a recovery folder.
 * That folder is offered back to the user the first time the view becomes visible, and it is
 * cleaned on save, close and normal shutdown. Initialize must run before Shortcuts or any other
 * member that touches the view.
 */
using Microsoft.Win32;
using Zenmetix.App.Core;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using Zenmetix.App.Modules.Presentation.Editor;
using Zenmetix.App.Modules.Presentation.Model;
using System.IO;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;

namespace Zenmetix.App.Modules.Presentation;

/// <summary>
/// Sunum Düzenle: PowerPoint sunularını (.pptx/.ppsx/.potx) açan/düzenleyen, hazır şablonlarla
/// yeni sunum yapan ve sunan modül. Açık sunumlar sekmelerde tutulur.
/// </summary>
public sealed class PresentationModule : IModule, IFileOpener
{
    public string Name => "Sunum Düzenle";
    public string MenuGroup => "Dosya İşlemleri";
    public string Description => "PowerPoint sunularını açın, düzenleyin, hazır şablonlarla yeni sunum yapın ve sunun: sunucu görünümü, kalem ve lazer işaretçi, PDF'e aktarma.";
    public string IconGlyph => "\uE7F4";
    public IModuleHost Host { get; private set; } = null!;
    public FrameworkElement View => _view;

    /// <summary>
    /// The array is rebuilt on every read and the method groups such as _view.Undo bind to the
    /// current view, so reading this before Initialize has created the view throws.
    /// </summary>
    public IEnumerable<KeyBinding> Shortcuts => new[]
    {
        Bind(Key.N, ModifierKeys.Control, () => _view.ShowStart()),
        Bind(Key.O, ModifierKeys.Control, OpenDialog),
        Bind(Key.S, ModifierKeys.Control, () => Save(_view.Active)),
        Bind(Key.S, ModifierKeys.Control | ModifierKeys.Shift, () => SaveAs(_view.Active)),
        Bind(Key.W, ModifierKeys.Control, () => { if (_view.Active != null) Close(_view.Active); }),
        Bind(Key.F4, ModifierKeys.Control, () => { if (_view.Active != null) Close(_view.Active); }),
        Bind(Key.P, ModifierKeys.Control, () => _view.Run(() => Export.Print(_view))),
        Bind(Key.M, ModifierKeys.Control, () => _view.NewSlide(null)),
        Bind(Key.D, ModifierKeys.Control, _view.DuplicateSlide),
        Bind(Key.Z, ModifierKeys.Control, _view.Undo),
        Bind(Key.Y, ModifierKeys.Control, _view.Redo),
        Bind(Key.C, ModifierKeys.Control, _view.Copy),
        Bind(Key.X, ModifierKeys.Control, _view.Cut),
        Bind(Key.V, ModifierKeys.Control, _view.Paste),
        Bind(Key.G, ModifierKeys.Control, _view.Group),
        Bind(Key.G, ModifierKeys.Control | ModifierKeys.Shift, _view.Ungroup),
        Bind(Key.B, ModifierKeys.Control, () => _view.ToggleRun("b", FontWeights.Bold)),
        Bind(Key.I, ModifierKeys.Control, () => _view.ToggleRun("i", FontStyles.Italic)),
        Bind(Key.U, ModifierKeys.Control, () => _view.ToggleRun("u", TextDecorations.Underline)),
        Bind(Key.L, ModifierKeys.Control, () => _view.Align("l")),
        Bind(Key.E, ModifierKeys.Control, () => _view.Align("ctr")),
        Bind(Key.R, ModifierKeys.Control, () => _view.Align("r")),
        Bind(Key.J, ModifierKeys.Control, () => _view.Align("just")),
        Bind(Key.OemCloseBrackets, ModifierKeys.Control, () => _view.StepSize(1)),
        Bind(Key.OemOpenBrackets, ModifierKeys.Control, () => _view.StepSize(-1)),
        Bind(Key.OemCloseBrackets, ModifierKeys.Control | ModifierKeys.Shift, () => _view.Reorder(int.MaxValue)),
        Bind(Key.OemOpenBrackets, ModifierKeys.Control | ModifierKeys.Shift, () => _view.Reorder(int.MinValue)),
        Bind(Key.F, ModifierKeys.Control, () => _view.FindReplace(false)),
        Bind(Key.H, ModifierKeys.Control, () => _view.FindReplace(true)),
        Bind(Key.F5, ModifierKeys.None, () => _view.StartShow(false, false)),
        Bind(Key.F5, ModifierKeys.Shift, () => _view.StartShow(true, false)),
        Bind(Key.F5, ModifierKeys.Alt, () => _view.StartShow(false, true))
    };

    /// <summary>
    /// Wraps the action in a RelayCommand and attaches it to the key and modifier combination; the
    /// same key can appear twice with different modifiers, as with Ctrl+S and Ctrl+Shift+S.
    /// </summary>
    private static KeyBinding Bind(Key key, ModifierKeys modifiers, Action action)
        => new(new RelayCommand(action, null), key, modifiers);

    /// <summary>
    /// Sets Host and creates the view before anything else can use them. The recovery timer starts
    /// here at once, even while the view is still hidden.
    /// </summary>
    public void Initialize(IModuleHost host)
    {
        Host = host;
        _view = new PresentationView(this);
        _view.IsVisibleChanged += (_, _) =>
        {
            // UpdateStatus runs on every show, while OfferRecovery runs on every show but acts
            // only on the first because of its own flag.
            if (_view.IsVisible) { _view.UpdateStatus(); OfferRecovery(); }
        };
        _recoveryTimer.Tick += (_, _) => SaveRecovery();
        _recoveryTimer.Start();
    }
    private PresentationView _view = null!;

    public bool CanOpen(string path)
    {
        // The extension is lowercased, so "Deck.PPTX" yields ".pptx" and matches, while a path
        // with no extension yields "" and is rejected.
        var ext = Path.GetExtension(path).ToLowerInvariant();
        return ext is ".pptx" or ".ppsx" or ".potx" or ".pptm" or ".ppt";
    }

    private const string OpenFilter = "PowerPoint sunuları|*.pptx;*.ppsx;*.potx;*.pptm|Tüm dosyalar|*.*";

    /// <summary>Diyalogla bir veya birden fazla sunu açar (CTRL+O).</summary>
    public void OpenDialog()
    {
        var dialog = new OpenFileDialog { Title = "Sunum aç", Filter = OpenFilter, Multiselect = true };
        // Each selected file goes through OpenFile separately, so a file that is already open just
        // activates its tab.
        if (dialog.ShowDialog(Host.Window) == true)
            foreach (var path in dialog.FileNames)
                OpenFile(path);
    }

    public void OpenFile(string path)
    {
        // Aynı dosya zaten açıksa onu öne getir.
        var existing = _view.Sessions.FirstOrDefault(s => string.Equals(s.Path, path, StringComparison.OrdinalIgnoreCase));
        // The comparison ignores case, so "C:\A.pptx" and "c:\a.PPTX" count as the same open
        // session.
        if (existing != null)
        {
            _view.Activate(existing);
            return;
        }
        // A .potx template opens as a fresh untitled presentation with a null path, so saving it
        // goes to SaveAs and the template file itself is never overwritten.
        bool template = Path.GetExtension(path).Equals(".potx", StringComparison.OrdinalIgnoreCase);
        Busy(() =>
        {
            var doc = PptxDocument.Open(path);
            var session = template
                ? new PresentationSession(doc, null, $"Sunu{++_untitled}")   // şablon: adsız başlar
                : new PresentationSession(doc, path, Path.GetFileNameWithoutExtension(path));
            _view.Open(session);
            // Templates stay out of the recent list because the session carries no path of its
            // own.
            if (!template)
                RecentFiles.Add(path);
            // Gösteri (.ppsx) açılınca doğrudan sunulur.
            if (Path.GetExtension(path).Equals(".ppsx", StringComparison.OrdinalIgnoreCase))
                _view.Dispatcher.BeginInvoke(new Action(() => _view.StartShow(false, false)), DispatcherPriority.Loaded);
        });
    }

    /// <summary>Hazır şablondan (katalog) yeni, adsız sunum — sekmede açılır.</summary>
    public void NewFromTemplate(TemplateEntry entry)
        => Busy(() =>
        {
            var doc = Templates.Create(entry);
            // _untitled is shared with template opens and pre-incremented, so the first untitled
            // tab is "Sunu1", the next "Sunu2", whichever route created them.
            _view.Open(new PresentationSession(doc, null, $"Sunu{++_untitled}"));
        });

    /// <summary>Ctrl+S — sunuyu kendi yoluna kaydeder; adsız ya da .pptm ise farklı kaydet diyaloğu açılır.</summary>
    public bool Save(PresentationSession? session)
    {
        if (session == null) return false;
        // A .pptm path also goes through SaveAs because the save dialog offers only .pptx and
        // .ppsx.
        if (session.Path == null || Path.GetExtension(session.Path).Equals(".pptm", StringComparison.OrdinalIgnoreCase))
            return SaveAs(session);
        return SaveTo(session, session.Path);
    }

    /// <summary>CTRL + SHIFT + S — farklı kaydet: .pptx ya da .ppsx olarak, diyalogla yol seçilir.</summary>
    public bool SaveAs(PresentationSession? session)
    {
        if (session == null) return false;
        var dialog = new SaveFileDialog
        {
            Title = "Farklı kaydet",
            Filter = "PowerPoint sunusu|*.pptx|PowerPoint gösterisi (açılınca sunulur)|*.ppsx",
            FileName = Path.GetFileNameWithoutExtension(session.Path ?? session.Name),
            InitialDirectory = Path.GetDirectoryName(session.Path) ?? Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
            AddExtension = true,
            DefaultExt = ".pptx"
        };
        // A cancelled dialog returns false, which ConfirmDiscard treats as "do not close".
        if (dialog.ShowDialog(Host.Window) != true) return false;
        return SaveTo(session, dialog.FileName);
    }

    /// <summary>Şablon olarak kaydet — şablon listesinde (Templates.UserFolder) görünür;
    /// yeni sunum ekranının «Şablonlarım» bölümünden seçilip kullanılır.</summary>
    public void SaveAsTemplate(PresentationSession? session)
    {
        if (session == null) return;
        // Pending edits are committed before prompting so the saved template matches what the user
        // sees.
        _view.CommitPendingEdits();
        var name = _view.Prompt("Şablon olarak kaydet",
                "Şablonun adı (Yeni sunum ekranında \"Şablonlarım\"da görünür):",
                Path.GetFileNameWithoutExtension(session.Path ?? session.Name));
        if (string.IsNullOrWhiteSpace(name)) return;
        Busy(() =>
        {
            Directory.CreateDirectory(Templates.UserFolder);
            // Invalid file-name characters are removed by splitting on them and rejoining, so
            // "Q1/Q2" becomes "Q1Q2.potx". An existing template of the same name is overwritten.
            File.WriteAllBytes(Path.Combine(Templates.UserFolder, string.Concat(name.Split(Path.GetInvalidFileNameChars())) + ".potx"),
                session.Document.SaveToBytes(PresentationDocumentType.Template));
            System.Windows.MessageBox.Show(Host.Window, "Şablon kaydedildi: " + name + "\n\nYeni sunum ekranında \"Şablonlarım\" altında görünür.", "Zenmetix",
                MessageBoxButton.OK, MessageBoxImage.Information);
        });
    }

    /// <summary>Sunuyu verilen yola kaydeder; sekme adını, son dosyaları ve kurtarma kopyasını günceller.</summary>
    private bool SaveTo(PresentationSession session, string path)
        => Busy(() =>
        {
            _view.CommitPendingEdits();                 // notlar ve açık metin düzenlemesi belgeye aktarılsın
            session.Document.Save(path);
            // The order matters. The document is written and marked clean first, and only then do
            // the session's Path and Name change and the recovery copy get deleted, so an
            // exception thrown by Save leaves the session dirty with its old path and its recovery
            // copy in place.
            session.Document.MarkSaved();
            session.Path = path;
            session.Name = Path.GetFileNameWithoutExtension(path);
            RecentFiles.Add(path);
            DeleteRecovery(session);
            // The session is activated again after its Path and Name have changed.
            _view.Activate(session);
            Host.SetStatus("Kaydedildi: " + path);
        });

    /// <summary>Sekmeyi kapatır — kaydedilmemiş değişiklik varsa sorar (Kaydet / Kaydetme / Vazgeç).</summary>
    public void Close(PresentationSession session)
    {
        if (!ConfirmDiscard(session)) return;
        DeleteRecovery(session);
        _view.Remove(session);
    }

    /// <summary>Kaydedilmemiş değişiklikler için üç şıklı sor. true = işlem sürsün (kaydedildi ya da bilerek atıldı).</summary>
    private bool ConfirmDiscard(PresentationSession session)
    {
        _view.CommitPendingEdits();
        // Clean documents close without a prompt.
        if (!session.Document.IsDirty) return true;
        _view.Activate(session);   // kullanıcı hangi sunu olduğunu görsün
        var r = System.Windows.MessageBox.Show(Host.Window, $"\"{session.Title.TrimEnd(' ', '•')}\" üzerindeki değişiklikler kaydedilsin mi?",
            "Zenmetix", MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
        if (r == MessageBoxResult.Yes) return Save(session);   // kaydetme başarısız olursa kapatma
        // Yes returns the result of Save, No returns true, and Cancel or a closed box returns
        // false.
        return r == MessageBoxResult.No;
    }

    /// <summary>Uygulama kapanmadan: her açık sunu için sor; tümü tamamsa true.</summary>
    public bool CanClose()
    {
        _view.CommitPendingEdits();   // notlar ve açık metin kutusu son düzenlemesini belgeye nakletsin (sorgudan önce)
        // The loop walks a copy of Sessions, and the first Cancel stops the shutdown while leaving
        // every recovery file in place.
        foreach (var s in _view.Sessions.ToList())
            if (!ConfirmDiscard(s)) return false;
        WaitRecovery();               // süren kurtarma yazımı bitsin
        // Recovery files are deleted for every session here, including those whose changes were
        // deliberately discarded, because a normal shutdown leaves nothing to recover.
        foreach (var s in _view.Sessions.ToList())
            DeleteRecovery(s);
        return true;
    }

    /// <summary>Uzun işlemler bekleme imleciyle.</summary>
    private bool Busy(Action action)
    {
        // The cursor is reset in finally, so it comes back even if the action throws. The result
        // of _view.Run is passed through to callers such as SaveTo.
        System.Windows.Input.Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;
        try { return _view.Run(action); }
        finally { System.Windows.Input.Mouse.OverrideCursor = null; }
    }

    // ---- Kurtarma (otomatik kaydet) --------------------------------------------------
    // Kaydedilmemiş her sunumu periyodik olarak PresentationPaths.Root\Kurtarma'ya yazar
    // (.pptx + .ad). Uygulama beklenmedik şekilde kapanırsa sonraki açılışta kurtarma teklif edilir;
    // Evet kopyaları yeni sekmelerde açar; kurtarma dosyaları her durumda silinir. Normal kapanmada her şey temizlenir.
    private static string RecoveryFolder => Path.Combine(PresentationPaths.Root, "Kurtarma");

    /// <summary>
    /// Runs on the UI thread from the timer tick.
    /// </summary>
    private void SaveRecovery()
    {
        // Önceki tur bitmediyse yenisini başlatma — eşzamanlı yazımların üst üste binmesini engeller.
        if (_recoveryTask is { IsCompleted: false }) return;
        var jobs = new List<(PresentationSession S, int V, byte[] Bytes, string Name)>();
        foreach (var s in _view.Sessions)
        {
            // Sessions whose ChangeCount already equals RecoveredVersion are skipped. For example,
            // if version 7 was written and nothing has changed since, no new copy is made.
            if (!s.Document.IsDirty || s.RecoveredVersion == s.Document.ChangeCount) continue;
            try
            {
                var v = s.Document.ChangeCount;
                // The document bytes are captured on the UI thread. Only packaging and disk writes
                // move to the background task, so it never touches the live document.
                jobs.Add((s, v, s.Document.FlushToBytes(), s.Path ?? s.Name));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
            { /* bu tur atlanır */ }
        }
        // If nothing needs writing, no task is created and _recoveryTask keeps pointing at the
        // last finished one.
        if (jobs.Count == 0) return;
        _recoveryTask = Task.Run(() =>
        {
            // Paketleme ve diske yazma arka planda.
            var done = new List<(PresentationSession S, int V)>();
            foreach (var j in jobs)
            {
                try
                {
                    Directory.CreateDirectory(RecoveryFolder);
                    var file = Path.Combine(RecoveryFolder, j.S.RecoveryId + ".pptx");
                    File.WriteAllBytes(file, PptxDocument.FinishPackage(j.Bytes, PresentationDocumentType.Presentation));
                    // The .ad side file holds the display name on its first line, which
                    // OfferRecovery reads back, and a round-trip timestamp on its second line.
                    File.WriteAllText(file + ".ad", j.Name + "\n" + DateTime.Now.ToString("O"));
                    done.Add((j.S, j.V));
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException or InvalidDataException or DocumentFormat.OpenXml.Packaging.OpenXmlPackageException)
                { /* bu sunu bu turda atlanır */ }
            }
            // Sonucu kullanıcı iş parçacığına bildir: sunu bu arada kapatılmış ya da kaydedilmişse kurtarma
            // kopyasını hemen temizle; değilse yalnız yazılan sürüm işaretlenir
            // (yazım sürerken yapılan düzenlemeler bir sonraki turda yazılır).
            _view.Dispatcher.BeginInvoke(new Action(() =>
            {
                foreach (var (s, v) in done)
                {
                    // If edits reached ChangeCount 9 while version 7 was being written,
                    // RecoveredVersion becomes 7 and the next tick sees 9 ≠ 7 and writes again.
                    if (!_view.Sessions.Contains(s) || !s.Document.IsDirty) DeleteRecovery(s);
                    else s.RecoveredVersion = v;
                }
            }));
        });
    }

    /// <summary>Uygulama kapanırken son kurtarma turunun bitmesini bekler.</summary>
    private void WaitRecovery()
    {
        // Wait with a timeout returns false after 30 seconds without throwing. A faulted task
        // surfaces as AggregateException, which is swallowed so shutdown continues.
        try { _recoveryTask?.Wait(TimeSpan.FromSeconds(30)); }
        catch (AggregateException) { /* kurtarma hataları kapanışı engellemesin */ }
    }

    /// <summary>
    /// Called on save, close and shutdown, and also from the background completion handler once a
    /// session has been closed or saved during a write.
    /// </summary>
    private static void DeleteRecovery(PresentationSession session)
    {
        try
        {
            var file = Path.Combine(RecoveryFolder, session.RecoveryId + ".pptx");
            File.Delete(file);
            File.Delete(file + ".ad");
        }
        catch (IOException) { }
    }

    private readonly DispatcherTimer _recoveryTimer = new() { Interval = TimeSpan.FromMinutes(2) };
    /// <summary>
    /// Ensures the recovery prompt appears at most once for the lifetime of this module.
    /// </summary>
    private bool _recoveryOffered;
    private Task? _recoveryTask;

    private void OfferRecovery()
    {
        if (_recoveryOffered) return;
        _recoveryOffered = true;
        if (!Directory.Exists(RecoveryFolder)) return;
        var files = Directory.GetFiles(RecoveryFolder, "*.pptx")
            .Where(f => _view.Sessions.All(s => !f.Contains(s.RecoveryId))).ToList();   // zaten açık olanlar atlanır
        if (files.Count == 0) return;
        // Without a readable .ad file the entry is listed under the generic name "Sunum".
        var names = files.Select(f => File.Exists(f + ".ad")
            ? (File.ReadAllLines(f + ".ad").FirstOrDefault() ?? "Sunum") : "Sunum").ToList();
        var r = System.Windows.MessageBox.Show(Host.Window,
            $"Zenmetix beklenmedik şekilde kapanmış. Kaydedilmemiş {files.Count} sunum kurtarıldı:\n\n" +
            string.Join("\n", names.Select(n => "• " + Path.GetFileName(n))) +
            "\n\nAçılsın mı? (Hayır derseniz kurtarılan kopyalar silinir.)", "Sunum kurtarma", MessageBoxButton.YesNo, MessageBoxImage.Question);
        for (int i = 0; i < files.Count; i++)
        {
            if (r == MessageBoxResult.Yes)
                Busy(() =>
                {
                    // Busy runs the action before returning, so files[i] and names[i] refer to the
                    // current loop index.
                    var doc = PptxDocument.Open(files[i]);
                    var n = names[i];
                    // Recovered copies open with a null path, so their first save goes through
                    // SaveAs instead of into the recovery folder.
                    var s2 = new PresentationSession(doc, null, Path.GetFileNameWithoutExtension(n) + " (kurtarılan)");
                    _view.Open(s2);
                });
            // Each file is deleted whatever the answer was, after it has been opened on Yes. A No
            // answer therefore discards the copies permanently.
            try { File.Delete(files[i]); File.Delete(files[i] + ".ad"); }
            catch (IOException) { }
        }
    }

    /// <summary>
    /// Counter for untitled tab names, shared by template opens and NewFromTemplate.
    /// </summary>
    private int _untitled;
}
