/*
 * Hosts an image editor inside the application shell: commands and shortcuts call ImageOperations
 * for the pixel work, an ImageDocument holds the current image with its undo history, file path
 * and dirty flag, and a workspace view displays it. Long operations go through RunAsync, which
 * sets the shared _busy flag that the editing and file commands check in CanExecute. The work
 * itself runs on the thread pool, and the frozen result is handed to the document on the UI
 * thread. Initialize must run before anything that touches the view, status bar or dialogs,
 * because those dereference _host and _view. Saving and the unsaved-changes prompt share
 * ChooseSavePath, which switches the suggestion to PNG when the target format would drop the
 * image's transparency.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using Zenmetix.App.Core;

namespace Zenmetix.App.Modules.ImageProcessing;

/// <summary>
/// Resimleri açan, döndürüp yeniden boyutlandıran, filtre uygulayan,
/// arka planı saydamlaştıran ve biçimler arası dönüştüren araç.
/// </summary>
public sealed class ImageProcessingModule : IModule
{
    /// <summary>
    /// _host and _view stay null until Initialize, and every member that uses them with ! assumes
    /// it has already run.
    /// </summary>
    private IModuleHost? _host;
    private ImageWorkspaceView? _view;
    private readonly ImageDocument _doc = new();
    /// <summary>
    /// True only while RunAsync is executing. It makes CanEdit and the Open, Undo and Redo
    /// predicates false, and it makes ApplyAsync, SaveAsync and the file-drop handler return early.
    /// RunAsync does not check it itself, so its callers must.
    /// </summary>
    private bool _busy;

    // Kaydetmede kullanılan saydamlık bilgisi pikselleri tarar.
    // Görsel değişmedikçe sonuç da değişmez; sonucu önbellekle.
    private BitmapSource? _transparencyImage;
    /// <summary>
    /// Only meaningful while _transparencyImage is non-null. Comparing by reference works because
    /// images the module gives the document are frozen and cannot change.
    /// </summary>
    private bool _transparencyResult;

    public ImageProcessingModule()
    {
        // Bir işlem sürerken açmaya izin verilmez.
        OpenCommand = new RelayCommand(Open, () => !_busy);
        // RunAsync catches and shows its own exceptions, so the save task is discarded rather than
        // awaited.
        SaveCommand = new RelayCommand(() => _ = SaveAsync(false), CanEdit);
        SaveAsCommand = new RelayCommand(() => _ = SaveAsync(true), CanEdit);
        // Undo and Redo run synchronously through Run, which reports errors but does not set
        // _busy.
        UndoCommand = new RelayCommand(() => Run(_doc.Undo), () => !_busy && _doc.CanUndo);
        RedoCommand = new RelayCommand(() => Run(_doc.Redo), () => !_busy && _doc.CanRedo);

        RotateRightCommand = Operation(s => ImageOperations.Rotate(s, 90));
        // Left rotation is passed as 270 rather than -90.
        RotateLeftCommand = Operation(s => ImageOperations.Rotate(s, 270));
        Rotate180Command = Operation(s => ImageOperations.Rotate(s, 180));
        FlipHorizontalCommand = Operation(ImageOperations.FlipHorizontal);
        FlipVerticalCommand = Operation(ImageOperations.FlipVertical);
        ResizeCommand = new RelayCommand(Resize, CanEdit);

        OpacityCommand = new RelayCommand(ChangeOpacity, CanEdit);

        GrayscaleCommand = Operation(ImageOperations.Grayscale);
        InvertCommand = Operation(ImageOperations.Invert);
        SepiaCommand = Operation(ImageOperations.Sepia);

        // Zoom commands need only an image, so they stay available while an operation is running.
        ZoomFitCommand = new RelayCommand(() => _view!.ZoomToFit(), HasImage);
        ZoomActualCommand = new RelayCommand(() => _view!.ZoomActual(), HasImage);
        ZoomInCommand = new RelayCommand(() => _view!.ZoomIn(), HasImage);
        ZoomOutCommand = new RelayCommand(() => _view!.ZoomOut(), HasImage);

        // Invalidates the transparency cache when the document holds a different image object, and
        // refreshes the status bar. Initialize adds a second handler that redraws the view.
        _doc.Changed += (_, _) =>
        {
            // Aynı nesne değilse görsel değişmiştir.
            if (!ReferenceEquals(_doc.Image, _transparencyImage)) _transparencyImage = null;
            UpdateStatus();
        };
    }

    public string Name => "Resim İşleme";
    public string Description =>
        "Resimleri döndürün, boyutlandırın, filtre uygulayın, arka planı saydam yapın " +
        "ve farklı biçimlere dönüştürün.";
    public string IconGlyph => "\uE91B";

    public ICommand OpenCommand { get; }
    public ICommand SaveCommand { get; }
    public ICommand SaveAsCommand { get; }
    public ICommand UndoCommand { get; }
    public ICommand RedoCommand { get; }
    public ICommand RotateRightCommand { get; }
    public ICommand RotateLeftCommand { get; }
    public ICommand Rotate180Command { get; }
    public ICommand FlipHorizontalCommand { get; }
    public ICommand FlipVerticalCommand { get; }
    public ICommand ResizeCommand { get; }
    public ICommand OpacityCommand { get; }
    public ICommand GrayscaleCommand { get; }
    public ICommand InvertCommand { get; }
    public ICommand SepiaCommand { get; }
    public ICommand ZoomFitCommand { get; }
    public ICommand ZoomActualCommand { get; }
    public ICommand ZoomInCommand { get; }
    public ICommand ZoomOutCommand { get; }

    public FrameworkElement View => _view!;

    public IEnumerable<KeyBinding> Shortcuts
    {
        get
        {
            yield return new KeyBinding(OpenCommand, Key.O, ModifierKeys.Control);
            yield return new KeyBinding(SaveCommand, Key.S, ModifierKeys.Control);
            yield return new KeyBinding(SaveAsCommand, Key.S, ModifierKeys.Control | ModifierKeys.Shift);
            yield return new KeyBinding(UndoCommand, Key.Z, ModifierKeys.Control);
            yield return new KeyBinding(RedoCommand, Key.Y, ModifierKeys.Control);
            yield return new KeyBinding(ResizeCommand, Key.R, ModifierKeys.Control | ModifierKeys.Alt);
            yield return new KeyBinding(ZoomFitCommand, Key.D0, ModifierKeys.Control);
            yield return new KeyBinding(ZoomActualCommand, Key.D1, ModifierKeys.Control);
            // Both the main-keyboard and the numeric-keypad plus and minus keys are bound to zoom.
            yield return new KeyBinding(ZoomInCommand, Key.OemPlus, ModifierKeys.Control);
            yield return new KeyBinding(ZoomInCommand, Key.Add, ModifierKeys.Control);
            yield return new KeyBinding(ZoomOutCommand, Key.OemMinus, ModifierKeys.Control);
            yield return new KeyBinding(ZoomOutCommand, Key.Subtract, ModifierKeys.Control);
        }
    }

    public void Initialize(IModuleHost host)
    {
        _host = host;
        // The view binds to this module's commands through DataContext.
        _view = new ImageWorkspaceView { DataContext = this };

        // Yakınlaştırma yalnızca görüşü etkiler; değişmiş sayılmaz.
        _view.ZoomChanged += (_, _) => UpdateStatus();
        _view.FileDropped += (_, path) =>
        {
            // A drop is ignored while busy, and also when the user cancels the unsaved-changes
            // prompt.
            if (!_busy && ConfirmDiscard()) _ = LoadFileAsync(path);
        };
        // Redraws on every document change while keeping the current zoom; LoadFileAsync resets
        // the zoom itself after a load.
        _doc.Changed += (_, _) => _view.SetImage(_doc.Image, resetZoom: false);
        _view.TransparencyRequested += (_, r) =>
        {
            // r carries an X and Y pixel position, a tolerance and the contiguous flag. ApplyAsync
            // ignores the request when busy or when there is no image.
            _ = ApplyAsync(s => ImageOperations.MakeTransparent(s, r.X, r.Y, r.Tolerance, r.Contiguous));
        };
    }

    public bool CanClose()
    {
        if (_busy)
        {
            MessageBox.Show(_host!.Window, "Resim üzerinde bir işlem sürüyor. Lütfen bitmesini bekleyin.",
                "Zenmetix", MessageBoxButton.OK, MessageBoxImage.Information);
            return false;
        }

        // Closing proceeds only if nothing is unsaved, the user declines saving, or the save
        // succeeds.
        return ConfirmDiscard();
    }

    // --- Komut yardımcıları ---

    private bool HasImage() => _doc.Image is not null;
    private bool CanEdit() => !_busy && HasImage();

    private ICommand Operation(Func<BitmapSource, BitmapSource> op)
        => new RelayCommand(() => _ = ApplyAsync(op), CanEdit);

    // --- Dosya işlemleri ---

    private void Open()
    {
        if (!ConfirmDiscard()) return;

        var dialog = new OpenFileDialog
        {
            Title = "Resim Aç",
            Filter = "Resim dosyaları|*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.tif;*.tiff;*.ico;*.webp;*.jxr;*.wdp|Tüm dosyalar|*.*",
        };

        if (dialog.ShowDialog(_host!.Window) == true)
            _ = LoadFileAsync(dialog.FileName);
    }

    /// <summary>
    /// Does not check _busy; Open runs only when OpenCommand allows it, and the drop handler checks
    /// first. Loading and freezing run on the thread pool, and the code after the await updates the
    /// document and view on the UI thread.
    /// </summary>
    private Task<bool> LoadFileAsync(string path) => RunAsync(async () =>
    {
        BitmapSource image = await Task.Run(() => Frozen(ImageOperations.Load(path)));
        _doc.SetLoaded(image, path);
        // Passes resetZoom: true so a newly loaded file starts with a reset zoom, unlike the
        // Changed handler, which keeps the zoom.
        _view!.SetImage(_doc.Image, resetZoom: true);
    });

    private Task<bool> ApplyAsync(Func<BitmapSource, BitmapSource> op)
    {
        // Bir işlem sürerken yenisi alınırsa kuyruğa girmesin; düğmeler de pasifleşiyor zaten.
        if (_busy || _doc.Image is not { } source) return Task.FromResult(false);

        return RunAsync(async () =>
        {
            // source was captured before RunAsync, so op works on the image that was current when
            // the command was issued. The result must be frozen before the UI thread can use it.
            BitmapSource result = await Task.Run(() => Frozen(op(source)));
            _doc.Push(result);
        });
    }

    /// <summary>
    /// Görseli arka iş parçacığından UI iş parçacığına aktarabilmek için donmuş hale getirir.
    /// </summary>
    private static BitmapSource Frozen(BitmapSource image)
    {
        // A frozen BitmapSource can be read from any thread, and the Task.Run calls depend on
        // this. An image that is already frozen is returned as is.
        if (!image.IsFrozen) image.Freeze();
        return image;
    }

    private async Task SaveAsync(bool forceDialog)
    {
        if (_busy) return;

        string? path = ChooseSavePath(forceDialog);
        if (path is null) return;

        // CanEdit guarantees an image here. It is captured before the await, so the file receives
        // the image present when saving began, and because it is frozen the background Save can
        // read it.
        BitmapSource image = _doc.Image!;
        await RunAsync(async () =>
        {
            await Task.Run(() => ImageOperations.Save(image, path));
            _doc.MarkSaved(path);
        });
    }

    /// <summary>Onay diyaloğundan çağrıldığı için kaydı eşzamanlı yapar.</summary>
    private bool SaveBlocking()
    {
        string? path = ChooseSavePath(false);
        // Returns false when the dialog is cancelled or Save throws, which makes ConfirmDiscard
        // abort the pending close, open or drop.
        return path is not null && Run(() => _doc.Save(path));
    }

    /// <summary>
    /// Hedef dosyanın yolunu belirler. Mevcut dosya yolu yazılabilir ve saydamlık
    /// kaybı yoksa onu döndürür; aksi halde kaydet iletişim kutusunu gösterir.
    /// İptal edilirse <c>null</c> döner.
    /// </summary>
    private string? ChooseSavePath(bool forceDialog)
    {
        // Without forceDialog, the current path is reused silently if its extension is savable and
        // its format keeps any transparency the image has.
        if (!forceDialog && _doc.FilePath is { } current
            && ImageOperations.CanSave(current) && !WouldLoseTransparency(current))
            return current;

        string fileName = _doc.FilePath ?? "resim.png";
        // Example: a transparent image opened from photo.jpg is suggested as photo.png.
        if (WouldLoseTransparency(fileName))
            fileName = Path.ChangeExtension(fileName, ".png");

        // FilterIndex is 1-based and assumes SaveExtensions lists extensions in the same order as
        // the Filter entries. Example: photo.JPEG normalizes to .jpg, and if that sits at index 1,
        // entry 2 (JPEG) is preselected. An unlisted extension gives -1 and falls back to entry 1.
        int filterIndex = Array.IndexOf(ImageOperations.SaveExtensions,
            NormalizeExtension(Path.GetExtension(fileName)));
        var dialog = new SaveFileDialog
        {
            Title = "Farklı Kaydet",
            Filter = "PNG|*.png|JPEG|*.jpg;*.jpeg|BMP|*.bmp|GIF|*.gif|TIFF|*.tif;*.tiff",
            FilterIndex = filterIndex >= 0 ? filterIndex + 1 : 1,
            FileName = Path.GetFileNameWithoutExtension(fileName),
            InitialDirectory = Path.GetDirectoryName(_doc.FilePath) ?? "",
            AddExtension = true,
        };

        if (dialog.ShowDialog(_host!.Window) != true) return null;

        string path = dialog.FileName;
        // If the chosen name has no savable extension, the selected filter's extension is
        // appended. For example, "scan" under filter 2 becomes "scan" plus SaveExtensions[1].
        if (!ImageOperations.CanSave(path))
            path += ImageOperations.SaveExtensions[dialog.FilterIndex - 1];
        return path;
    }

    /// <summary>
    /// Hedef biçim saydamlığı desteklemiyor ve görselde saydamlık varsa true.
    /// </summary>
    private bool WouldLoseTransparency(string path)
        => !ImageOperations.SupportsTransparency(path) && HasTransparency(_doc.Image!);

    // Tarama pahalı; aynı görsel için sonuç önbellekten döner.
    private bool HasTransparency(BitmapSource image)
    {
        // Rescans only when asked about a different object than the cached one. Because the
        // Changed handler clears the cache when the image is replaced, the old bitmap is no longer
        // held.
        if (!ReferenceEquals(image, _transparencyImage))
        {
            _transparencyResult = ImageOperations.HasTransparency(image);
            _transparencyImage = image;
        }

        return _transparencyResult;
    }

    /// <summary>Kaydet iletişim kutusunun filtre listesiyle eşleşmesi için uzantıyı normalleştirir.</summary>
    private static string NormalizeExtension(string ext) => ext.ToLowerInvariant() switch
    {
        ".jpeg" => ".jpg",
        ".tif" => ".tiff",
        var e => e,
    };

    // --- Düzenleme araçları ---

    private void Resize()
    {
        BitmapSource image = _doc.Image!;
        // The dialog starts from the image's current pixel size.
        var dialog = new ResizeDialog(image.PixelWidth, image.PixelHeight) { Owner = _host!.Window };
        if (dialog.ShowDialog() != true) return;

        int width = dialog.NewWidth, height = dialog.NewHeight;
        _ = ApplyAsync(s => ImageOperations.Resize(s, width, height));
    }

    private void ChangeOpacity()
    {
        var dialog = new OpacityDialog(_doc.Image!) { Owner = _host!.Window };
        if (dialog.ShowDialog() != true) return;

        int percent = dialog.Percent;
        _ = ApplyAsync(s => ImageOperations.SetOpacity(s, percent));
    }

    // --- Yardımcılar ---

    /// <returns>İşleme devam edilebilirse true; "İptal" denirse false.</returns>
    private bool ConfirmDiscard()
    {
        // A document with no unsaved changes never prompts.
        if (!_doc.IsDirty) return true;

        string name = _doc.FilePath is null ? "Resim" : Path.GetFileName(_doc.FilePath);
        MessageBoxResult answer = MessageBox.Show(_host!.Window,
            $"\"{name}\" üzerindeki değişiklikler kaydedilsin mi?",
            "Zenmetix", MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
        // Yes saves synchronously and continues only if the save completed. Closing the box
        // returns Cancel, which stops the action.
        return answer switch
        {
            MessageBoxResult.Yes => SaveBlocking(),
            MessageBoxResult.No => true,
            _ => false,
        };
    }

    /// <summary>
    /// Synchronous counterpart of RunAsync for short work. It shows a wait cursor and reports
    /// failures in a message box, but leaves _busy and command states unchanged.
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

    private async Task<bool> RunAsync(Func<Task> action)
    {
        _busy = true;
        Mouse.OverrideCursor = Cursors.Wait;
        // Makes WPF re-evaluate every CanExecute now, so buttons disable while the work runs
        // rather than at the next input event.
        CommandManager.InvalidateRequerySuggested();
        try
        {
            // Exceptions thrown inside Task.Run surface at this await and are reported below.
            await action();
            return true;
        }
        catch (Exception ex)
        {
            MessageBox.Show(_host!.Window, ex.Message, "Hata", MessageBoxButton.OK, MessageBoxImage.Error);
            return false;
        }
        finally
        {
            _busy = false;
            Mouse.OverrideCursor = null;
            CommandManager.InvalidateRequerySuggested();
        }
    }

    private void UpdateStatus()
    {
        BitmapSource? image = _doc.Image;
        if (image is null)
        {
            _host!.SetStatus("Hazır");
            return;
        }

        string name = _doc.FilePath is null ? "Adsız" : Path.GetFileName(_doc.FilePath);
        string dirty = _doc.IsDirty ? " •" : "";
        double zoom = _view!.Zoom;
        // Example: photo.png with unsaved changes, 800 × 600, at zoom 0.5 shows "photo.png •
        // 800 × 600 px    %50". The zoom is rounded to a whole percent.
        _host!.SetStatus($"{name}{dirty}    {image.PixelWidth} × {image.PixelHeight} px    %{zoom * 100:0}");
    }
}

/// <summary>
/// Payload of the view's TransparencyRequested event. Initialize forwards its fields one by one to
/// ImageOperations.MakeTransparent.
/// </summary>
public sealed record TransparencyRequest(int X, int Y, int Tolerance, bool Contiguous);
