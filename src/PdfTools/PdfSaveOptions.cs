/*
 * Holds the save settings for page numbering, watermark, compression and password protection.
 * Clone returns an independent copy.
 */
namespace Zenmetix.App.Modules.PdfTools;

/// <summary>Sayfa numarasi, sikistirma, filigran ve parola secenekleri.</summary>
public sealed class PdfSaveOptions
{
    public bool PageNumbers { get; set; }

    public string Watermark { get; set; } = "";

    public double WatermarkOpacity { get; set; } = 0.15;

    public PdfCompression Compression { get; set; }

    public string UserPassword { get; set; } = "";

    public string OwnerPassword { get; set; } = "";

    public bool AllowPrint { get; set; } = true;

    public bool AllowCopy { get; set; } = true;

    public bool AllowEdit { get; set; } = true;

    /// <summary>
    /// True if a user password is set or any permission is denied. An owner password alone does not
    /// count.
    /// </summary>
    public bool Encrypted => UserPassword.Length > 0 || !AllowPrint || !AllowCopy || !AllowEdit;

    public PdfSaveOptions Clone() => (PdfSaveOptions)MemberwiseClone();
}
