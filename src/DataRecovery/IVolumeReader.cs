namespace Zenmetix.App.Modules.DataRecovery;

/// <summary>
/// Okunacak birim: ham bölüm ya da disk görüntüsü. Read tamponu önce sıfırlar, birimin sonuna
/// kırpar; sonun ötesindeki bir konumda hata vermez, tampon sıfır kalır.
/// </summary>
public interface IVolumeReader : IDisposable
{
    long Length { get; }

    void Read(long offset, Span<byte> buffer);
}

/// <summary>Tarayıcıların bulduklarını ve ilerlemeyi bildirdiği yer; çağrılar tarama iş parçacığından gelir.</summary>
internal interface IScanSink
{
    CancellationToken Cancellation { get; }

    /// <summary><paramref name="fraction"/> 0..1 arası.</summary>
    void Progress(double fraction, string text);

    void Found(FoundFile file);
}

/// <summary>Tür süzgecinin sırası (süzgeçteki sıra − 1); sıra değişmemeli.</summary>
public enum FileCategory
{
    Image,
    Document,
    Video,
    Music,
    Archive,
    Other,
}
