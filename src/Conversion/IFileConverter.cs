namespace Zenmetix.App.Modules.Conversion;

/// <summary>
/// Bir dosyayı bir biçimden ötekine çeviren dönüştürücü. Tek bir STA iş parçacığında, sırayla
/// birden çok dosya için kullanılır.
/// </summary>
public interface IFileConverter : IDisposable
{
    /// <summary>
    /// <paramref name="inputPath"/> dosyasını <paramref name="outputPath"/> olarak yazar. Null
    /// "Tamamlandı" demektir; dönen metin ise kullanıcıya gösterilen bir nottur.
    /// </summary>
    string? Convert(string inputPath, string outputPath, CancellationToken cancellation);
}
