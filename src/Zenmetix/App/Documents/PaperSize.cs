namespace Zenmetix.App.Documents;

/// <summary>
/// Kâğıt boyutu, dikey yönde (WidthPx &lt; HeightPx), 96 dpi piksel olarak. Sayfa düzeni
/// penceresindeki liste DisplayMemberPath kullanmadığı için etiket ToString'den gelir.
/// </summary>
public sealed record PaperSize(string Name, double WidthPx, double HeightPx)
{
    public override string ToString()
    {
        var tr = System.Globalization.CultureInfo.GetCultureInfo("tr-TR");
        string Cm(double px) => Math.Round(DocumentDefaults.PxToCm(px), 2).ToString(tr);
        return $"{Name} ({Cm(WidthPx)} × {Cm(HeightPx)} cm)";
    }
}
