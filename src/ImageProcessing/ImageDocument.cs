using System.Windows.Media.Imaging;

namespace Zenmetix.App.Modules.ImageProcessing;

/// <summary>
/// Açık resim, geri al / yinele geçmişi ve kaydedilmiş sürüme göre değişiklik durumu.
/// Her düzenleme yeni bir (donmuş) görsel nesnesi verir; geçmiş bu nesneleri tutar.
/// </summary>
public sealed class ImageDocument
{
    // Büyük resimlerde her adım bir tam kopya tutar; geçmiş bu sayıyla sınırlı kalır.
    private const int MaxHistory = 30;

    private readonly LinkedList<BitmapSource> _undo = new();
    private readonly Stack<BitmapSource> _redo = new();
    private BitmapSource? _saved;

    public BitmapSource? Image { get; private set; }
    public string? FilePath { get; private set; }

    /// <summary>Görsel, en son açılan ya da kaydedilen nesne değilse değişmiş sayılır.</summary>
    public bool IsDirty => !ReferenceEquals(Image, _saved);
    public bool CanUndo => _undo.Count > 0;
    public bool CanRedo => _redo.Count > 0;

    public event EventHandler? Changed;

    /// <summary>Düzenlemenin sonucunu yeni durum yapar; yinele geçmişi silinir.</summary>
    public void Push(BitmapSource image)
    {
        if (Image is not null)
        {
            _undo.AddLast(Image);
            if (_undo.Count > MaxHistory) _undo.RemoveFirst();
        }
        _redo.Clear();
        Image = image;
        OnChanged();
    }

    public void Undo()
    {
        if (_undo.Last is not { } last) return;
        _undo.RemoveLast();
        _redo.Push(Image!);
        Image = last.Value;
        OnChanged();
    }

    public void Redo()
    {
        if (_redo.Count == 0) return;
        _undo.AddLast(Image!);
        Image = _redo.Pop();
        OnChanged();
    }

    /// <summary>Dosyadan açılan görsel: geçmiş sıfırlanır, belge değişmemiş sayılır.</summary>
    public void SetLoaded(BitmapSource image, string path)
    {
        _undo.Clear();
        _redo.Clear();
        Image = _saved = image;
        FilePath = path;
        OnChanged();
    }

    /// <summary>Geçerli görsel <paramref name="path"/> yoluna kaydedildi.</summary>
    public void MarkSaved(string path)
    {
        FilePath = path;
        _saved = Image;
        OnChanged();
    }

    /// <summary>Eşzamanlı kaydeder; hata olursa istisna çağırana gider.</summary>
    public void Save(string path)
    {
        ImageOperations.Save(Image!, path);
        MarkSaved(path);
    }

    private void OnChanged() => Changed?.Invoke(this, EventArgs.Empty);
}
