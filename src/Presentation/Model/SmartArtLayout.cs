/*
 * Holds one layout entry as an immutable record of five strings.
 */
namespace Zenmetix.App.Modules.Presentation.Model;

/// <summary>
/// Records compare by value, so two entries with all five strings equal are equal.
/// </summary>
public sealed record SmartArtLayout(
    string Id,
    string Name,
    string Group,
    string Glyph,
    string Description);
