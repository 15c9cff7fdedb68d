namespace Zenmetix.App.Modules.PdfTools;

/// <summary>Kaydederken PDF'teki resimlerin yeniden sıkıştırılma düzeyi.</summary>
public enum PdfCompression
{
    None = 0,
    Light,
    Medium,
    Strong,
}
