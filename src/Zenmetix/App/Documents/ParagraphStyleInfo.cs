namespace Zenmetix.App.Documents;

/// <summary>
/// Bir paragraf stili: editörün stil kutusunda Name ile görünür, Word'e Id ile yazılır.
/// Renk "#RRGGBB" biçimindedir; null yazı tipi belge varsayılanı (Calibri) demektir.
/// </summary>
public sealed record ParagraphStyleInfo(
    string Id,
    string Name,
    string? FontName,
    double SizePt,
    string? Color = null,
    bool Bold = false,
    bool Italic = false,
    double IndentPx = 0,
    bool Centered = false)
{
    /// <summary>The style box has no DisplayMemberPath, so the Turkish name is shown through this.</summary>
    public override string ToString() => Name;
}
