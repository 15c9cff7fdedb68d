/*
 * Runs batch file conversion for the shell. Files are queued per direction and checked against the
 * selected mode. They are converted one after another on a background STA thread, and job state is
 * updated through the view's dispatcher. While IsBusy is set, every command except cancel is
 * disabled and mode switching is ignored. A CancellationTokenSource, shared by CancelCommand and
 * CanClose, stops a run between files or inside the converter. Initialize must run before the
 * commands are used, because the dialogs, the status line and the selection all rely on the host
 * and view it sets.
 */
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using Microsoft.Win32;
using Zenmetix.App.Core;

namespace Zenmetix.App.Modules.Conversion;

/// <summary>
/// The Conversion module menu entry: PDF ↔ Word document conversion, queued for
/// one or more files. The direction is a choice of the module, not of a tab.
/// </summary>
public sealed class ConversionModule : ObservableObject, IModule
{
    private const string PdfGlyph = "\uEA90";
    private const string DocumentGlyph = "\uE8A5";

    private IModuleHost _host;
    private ConversionView _view;
    private CancellationTokenSource _cancellation;

    private ConversionMode _selectedMode;
    private string _outputFolder;
    private bool _isBusy;
    private double _progress;
    private string _progressText = "";

    public ConversionModule()
    {
        // Two directions. Each one builds a new converter through its factory at the start of
        // every run.
        Modes = new[]
        {
            new ConversionMode("PDF → Word", "PDF", new[] { ".pdf" }, ".docx",
                PdfGlyph, "#C42B1C", () => new BuiltInConverter()),

            new ConversionMode("Word → PDF", "Word", new[] { ".docx", ".docm", ".rtf" }, ".pdf",
                DocumentGlyph, "#185ABD", () => new BuiltInWordToPdfConverter()),
        };
        // The first direction is selected at startup.
        _selectedMode = Modes[0];

        AddFilesCommand = new RelayCommand(AddFiles, () => !IsBusy);
        // The null-conditional keeps this command disabled until Initialize creates the view. A
        // lifted comparison of null with 0 gives false.
        RemoveCommand = new RelayCommand(RemoveSelected, () => !IsBusy && _view?.SelectedJobs.Count > 0);
        ClearCommand = new RelayCommand(() => SelectedMode.Jobs.Clear(), () => !IsBusy && SelectedMode.Jobs.Count > 0);
        // Enabled while any job is not Done. This means failed jobs and cancelled jobs, which are
        // back in Waiting, can be converted again.
        ConvertCommand = new RelayCommand(async () => await ConvertAllAsync(),
            () => !IsBusy && SelectedMode.Jobs.Any(j => j.State != JobState.Done));
        // Only signals the token. The worker checks it between files and also passes it to the
        // converter.
        CancelCommand = new RelayCommand(() => _cancellation?.Cancel(), () => IsBusy);
        ChooseFolderCommand = new RelayCommand(ChooseFolder, () => !IsBusy);
        // Resetting to null makes output go beside each source file again.
        ResetFolderCommand = new RelayCommand(() => OutputFolder = null, () => !IsBusy && OutputFolder != null);
    }

    public string Name => "Dönüştürme İşlemleri";
    public string Description => "PDF'yi Word'e, Word'ü PDF'ye dönüştürün. Birden çok dosya tek seferde çevrilebilir.";
    public string IconGlyph => "\uE8AB";

    /// <summary>
    /// Builds new menu items on every read. Each item's action goes through the SelectedMode
    /// setter, so it is ignored during a run.
    /// </summary>
    public IReadOnlyList<ModuleMenuItem> SubMenu => Modes
        .Select(m => new ModuleMenuItem(m.Name, () => SelectedMode = m)).ToList();

    /// <summary>The conversion directions this module offers.</summary>
    public IReadOnlyList<ConversionMode> Modes { get; }

    public ConversionMode SelectedMode
    {
        get => _selectedMode;
        set
        {
            // Ignored while a run is in progress. The status line is refreshed only when Set
            // reports a real change.
            if (!IsBusy && Set(ref _selectedMode, value))
            {
                UpdateStatus();
            }
        }
    }

    /// <summary>Folder for converted files; null writes beside each source file.</summary>
    public string OutputFolder { get => _outputFolder; set { if (Set(ref _outputFolder, value)) OnPropertyChanged(nameof(OutputFolderText)); } }
    public string OutputFolderText => OutputFolder ?? "Kaynak dosyaların yanına";

    public bool IsBusy { get => _isBusy; private set => Set(ref _isBusy, value); }
    public double Progress { get => _progress; private set => Set(ref _progress, value); }
    public string ProgressText { get => _progressText; private set => Set(ref _progressText, value); }

    public ICommand AddFilesCommand { get; }
    public ICommand RemoveCommand { get; }
    public ICommand ClearCommand { get; }
    public ICommand ConvertCommand { get; }
    public ICommand CancelCommand { get; }
    public ICommand ChooseFolderCommand { get; }
    public ICommand ResetFolderCommand { get; }

    public FrameworkElement View => _view;

    /// <summary>
    /// Returns new KeyBinding objects on each read, all bound to the same command instances.
    /// </summary>
    public IEnumerable<KeyBinding> Shortcuts => new[]
    {
        new KeyBinding(AddFilesCommand,  Key.O, ModifierKeys.Control),
        new KeyBinding(ConvertCommand,   Key.Enter, ModifierKeys.Control),
        new KeyBinding(RemoveCommand,    Key.Delete, ModifierKeys.None),
    };

    public void Initialize(IModuleHost host)
    {
        _host = host;
        // The view uses this module as its DataContext. Its drop filter reads SelectedMode through
        // it.
        _view = new ConversionView { DataContext = this };
        _view.FilesDropped += (_, files) => AddPaths(files);
        // The view raises Activated when it is loaded, so the status line is refreshed each time
        // the view appears.
        _view.Activated += (_, _) => UpdateStatus();
    }

    public bool CanClose()
    {
        if (!IsBusy)
        {
            return true;
        }
        // During a run, closing needs confirmation. On Yes, the token is cancelled and true is
        // returned at once, without waiting for the worker, which is a background thread.
        var answer = MessageBox.Show(_host.Window, "Dönüştürme devam ediyor. Durdurup çıkmak istiyor musunuz?",
            "Zenmetix", MessageBoxButton.YesNo, MessageBoxImage.Question);
        if (answer != MessageBoxResult.Yes)
        {
            return false;
        }
        _cancellation?.Cancel();
        return true;
    }

    private void AddFiles()
    {
        OpenFileDialog dialog = new()
        {
            Title = SelectedMode.InputKind + " Dosyası Ekle",
            Filter = SelectedMode.OpenFilter,
            Multiselect = true,
        };
        if (dialog.ShowDialog(_host.Window) == true)
        {
            AddPaths(dialog.FileNames);
        }
    }

    private void AddPaths(IEnumerable<string> paths)
    {
        // Files added by dialog or drop during a run are discarded.
        if (IsBusy)
        {
            return;
        }
        // Read once, so every path in this call goes to the same queue.
        ConversionMode mode = SelectedMode;
        foreach (string path in paths)
        {
            // Skips files of the wrong type and files already queued. The check ignores case, so
            // C:\A.pdf and c:\a.PDF count as one file.
            if (!mode.Accepts(path) || mode.Jobs.Any(j => j.SourcePath.Equals(path, StringComparison.OrdinalIgnoreCase)))
            {
                continue;
            }
            ConversionJob job = new(path);
            mode.Jobs.Add(job);
            // The page count is started without awaiting. ReadPdfPageCountAsync catches its own
            // errors, so nothing unobserved escapes.
            if (Path.GetExtension(path).Equals(".pdf", StringComparison.OrdinalIgnoreCase))
            {
                _ = ReadPdfPageCountAsync(job);
            }
        }
        UpdateStatus();
    }

    /// <summary>Reads the PDF's page count in the background.</summary>
    private static async Task ReadPdfPageCountAsync(ConversionJob job)
    {
        // The ellipsis shows while the read waits for the gate and while it runs.
        job.Pages = "…";
        try
        {
            // PageCountGate lets at most two reads run at once. The others wait here.
            await PageCountGate.WaitAsync();
            try
            {
                // Parsing runs on the thread pool. The await resumes on the caller's context,
                // which is the UI thread where AddPaths starts it, so Pages is set there.
                job.Pages = (await Task.Run(() =>
                {
                    using UglyToad.PdfPig.PdfDocument document = UglyToad.PdfPig.PdfDocument.Open(job.SourcePath);
                    return document.NumberOfPages;
                })).ToString();
            }
            finally
            {
                // Released even when parsing throws, so one bad file cannot block later reads.
                PageCountGate.Release();
            }
        }
        catch (UglyToad.PdfPig.Exceptions.PdfDocumentEncryptedException)
        {
            // An encrypted file also gets a message in the list. Other failures only mark the
            // count as unknown.
            job.Pages = "?";
            job.Message = "Şifreli PDF";
        }
        catch (Exception)
        {
            job.Pages = "?";
        }
    }

    /// <summary>Limits concurrent page-count reads so adding hundreds of large PDFs at once
    /// cannot fan out into hundreds of simultaneous document parses.</summary>
    private static readonly SemaphoreSlim PageCountGate = new(2);

    private void RemoveSelected()
    {
        // Removes only from the current mode's queue. A copy of the selection is iterated.
        foreach (ConversionJob job in _view.SelectedJobs.ToList())
        {
            SelectedMode.Jobs.Remove(job);
        }
        UpdateStatus();
    }

    private void ChooseFolder()
    {
        OpenFolderDialog dialog = new() { Title = "Dönüştürülen dosyaların kaydedileceği klasör" };
        if (dialog.ShowDialog(_host.Window) == true)
        {
            OutputFolder = dialog.FolderName;
        }
    }

    private async Task ConvertAllAsync()
    {
        ConversionMode mode = SelectedMode;
        // Done jobs are skipped, so a rerun converts only jobs that are pending, failed or
        // cancelled.
        List<ConversionJob> jobs = mode.Jobs.Where(j => j.State != JobState.Done).ToList();
        if (jobs.Count == 0)
        {
            return;
        }

        // Set before the worker starts, which disables the other commands and mode switching for
        // the whole run.
        IsBusy = true;
        _cancellation = new CancellationTokenSource();
        CancellationToken token = _cancellation.Token;
        // Captured on the UI thread. The worker uses it to change bindable state.
        System.Windows.Threading.Dispatcher dispatcher = _view.Dispatcher;
        // Written only by the worker and read inside dispatcher.Invoke, which blocks the worker
        // until the delegate finishes.
        int finished = 0;
        Progress = 0;
        foreach (ConversionJob job in jobs)
        {
            // Every job in this run shows as queued before the first one starts.
            job.State = JobState.Waiting;
            job.Message = "Sırada";
        }

        try
        {
            // All conversions run on one dedicated STA thread. Progress is reported
            // through the view's dispatcher.
            await RunOnStaThread(() =>
            {
                using IFileConverter converter = mode.CreateConverter();
                foreach (ConversionJob job in jobs)
                {
                    // Checked between files. Jobs not yet reached keep the Waiting state set
                    // above.
                    if (token.IsCancellationRequested)
                    {
                        break;
                    }
                    // Invoke is synchronous, so the label reads, for example, "3 / 10: name"
                    // before the third of ten files starts converting.
                    dispatcher.Invoke(() =>
                    {
                        job.State = JobState.Working;
                        job.Message = "Dönüştürülüyor…";
                        ProgressText = $"{finished + 1} / {jobs.Count}: {job.FileName}";
                    });

                    string output = null;
                    JobState outcome;
                    string message;
                    try
                    {
                        // Chosen inside the try, so a failure while picking the path is recorded
                        // against this job only.
                        output = UniqueOutputPath(job, mode.OutputExtension);
                        string note = converter.Convert(job.SourcePath, output, token);
                        outcome = JobState.Done;
                        // A non-null note from the converter replaces the default completion
                        // message.
                        message = note ?? "Tamamlandı";
                    }
                    catch (OperationCanceledException)
                    {
                        // Removes any partly written output. The job goes back to Waiting, so the
                        // next run picks it up again.
                        TryDelete(output);
                        outcome = JobState.Waiting;
                        message = "İptal edildi";
                        output = null;
                    }
                    catch (Exception ex)
                    {
                        // A failure is recorded on its job, and the loop moves on to the next
                        // file.
                        TryDelete(output);
                        outcome = JobState.Failed;
                        message = FriendlyError(ex);
                        output = null;
                    }
                    // With 3 of 4 finished, Progress is 3 * 100.0 / 4 = 75. The double literal
                    // avoids integer division.
                    finished++;
                    dispatcher.Invoke(() =>
                    {
                        job.State = outcome;
                        job.Message = message;
                        job.OutputPath = output;
                        Progress = finished * 100.0 / jobs.Count;
                    });
                }
            });
        }
        catch (Exception ex)
        {
            // Reached when something outside the per-job try throws, such as the converter factory
            // or a dispatcher call. Any job still marked Working is then set to Failed.
            MessageBox.Show(_host.Window, "Dönüştürme başlatılamadı:\n" + FriendlyError(ex),
                "Hata", MessageBoxButton.OK, MessageBoxImage.Error);
            foreach (ConversionJob job in jobs.Where(j => j.State == JobState.Working))
            {
                job.State = JobState.Failed;
                job.Message = FriendlyError(ex);
            }
        }

        // Counts only this run's snapshot, not jobs added to the queue for other reasons.
        int ok = jobs.Count(j => j.State == JobState.Done);
        int failed = jobs.Count(j => j.State == JobState.Failed);
        // The cancellation wording takes precedence over the failure count.
        ProgressText = token.IsCancellationRequested
            ? $"İptal edildi. {ok} dosya dönüştürüldü."
            : failed == 0
                ? $"{ok} dosya dönüştürüldü."
                : $"{ok} dosya dönüştürüldü, {failed} dosyada hata oluştu.";
        // Cleared before UpdateStatus, which does nothing while busy.
        IsBusy = false;
        _cancellation.Dispose();
        _cancellation = null;
        UpdateStatus();
        // Makes WPF query CanExecute again now that IsBusy has changed.
        CommandManager.InvalidateRequerySuggested();
    }

    /// <summary>Runs <paramref name="action"/> on a fresh STA thread and returns when it
    /// completes. Rethrows any exception it threw.</summary>
    private static Task RunOnStaThread(Action action)
    {
        // Completed from the worker thread. Whatever awaits the task resumes after the action ends
        // or throws.
        var completion = new TaskCompletionSource();
        Thread thread = new(() =>
        {
            try
            {
                action();
                completion.SetResult();
            }
            catch (Exception ex)
            {
                completion.SetException(ex);
            }
            finally
            {
                // Shuts down any dispatcher the action created on this thread. If there is none,
                // FromThread returns null and nothing happens.
                System.Windows.Threading.Dispatcher.FromThread(Thread.CurrentThread)?.InvokeShutdown();
            }
        })
        {
            // A background thread does not keep the process alive after the application exits.
            IsBackground = true,
            Name = "Dönüştürme",
        };
        // The apartment state has to be set before Start.
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        return completion.Task;
    }

    /// <summary>Appends " (1)", " (2)", … until the name is free.</summary>
    private string UniqueOutputPath(ConversionJob job, string extension)
    {
        // A null OutputFolder means the source file's own folder.
        string folder = OutputFolder ?? job.Folder;
        string baseName = Path.GetFileNameWithoutExtension(job.SourcePath);
        string path = Path.Combine(folder, baseName + extension);
        int number = 1;
        // If report.pdf and report (1).pdf both exist in the folder, the loop returns report
        // (2).pdf.
        while (File.Exists(path))
        {
            path = Path.Combine(folder, $"{baseName} ({number}){extension}");
            number++;
        }
        return path;
    }

    private static void TryDelete(string path)
    {
        try
        {
            // A null path means the job failed before an output path was chosen.
            if (path != null && File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch (IOException) { }
    }

    /// <summary>
    /// Maps a few known failures to short messages. The IOException case matches on text inside the
    /// exception message. Any other exception shows its own message.
    /// </summary>
    private static string FriendlyError(Exception ex) => ex switch
    {
        UglyToad.PdfPig.Exceptions.PdfDocumentEncryptedException => "Şifreli PDF açılamadı",
        UnauthorizedAccessException => "Kayıt klasörüne yazma izni yok",
        IOException io when io.Message.Contains("being used", StringComparison.OrdinalIgnoreCase)
                            => "Dosya başka bir programda açık",
        _ => ex.Message,
    };

    private void UpdateStatus()
    {
        // Leaves the status line alone during a run, and also before Initialize sets the host.
        if (IsBusy || _host == null)
        {
            return;
        }
        // The count covers only the selected direction's queue.
        int count = SelectedMode.Jobs.Count;
        _host.SetStatus(count == 0
            ? SelectedMode.Name + ": dosya ekleyin"
            : $"{SelectedMode.Name}: {count} dosya listede");
    }

    /// <summary>Opens a result file with its default application.</summary>
    public static void OpenFile(string path) => System.Diagnostics.Process.Start(
        new System.Diagnostics.ProcessStartInfo(path) { UseShellExecute = true });

    /// <summary>Selects the result file in Explorer.</summary>
    public static void ShowInFolder(string path)
        => System.Diagnostics.Process.Start("explorer.exe", $"/select,\"{path}\"");
}
