/*
 * Describes one conversion direction: which input extensions it accepts, what it produces, how its
 * files are shown, and a factory for its converter. Each instance also owns its own job queue, so
 * the directions keep separate lists.
 */
using System.Collections.ObjectModel;
using System.IO;
using Zenmetix.App.Core;

namespace Zenmetix.App.Modules.Conversion;

/// <summary>One direction the module converts in: which files it accepts and how.</summary>
public sealed class ConversionMode : ObservableObject
{
    public ConversionMode(string name, string inputKind, string[] inputExtensions, string outputExtension,
                          string fileGlyph, string fileColor, Func<IFileConverter> createConverter)
    {
        Name = name;
        InputKind = inputKind;
        InputExtensions = inputExtensions;
        OutputExtension = outputExtension;
        FileGlyph = fileGlyph;
        FileColor = fileColor;
        CreateConverter = createConverter;
        Jobs = new ObservableCollection<ConversionJob>();
    }

    public string Name { get; }
    public string InputKind { get; }
    public string[] InputExtensions { get; }
    public string OutputExtension { get; }
    public string FileGlyph { get; }
    public string FileColor { get; }
    /// <summary>
    /// Called once per run to get a fresh converter, which the run disposes when it ends.
    /// </summary>
    public Func<IFileConverter> CreateConverter { get; }
    public ObservableCollection<ConversionJob> Jobs { get; }

    /// <summary>
    /// Builds a dialog filter of the form "label|patterns". For .docx and .rtf, the pattern part is
    /// "*.docx;*.rtf".
    /// </summary>
    public string OpenFilter => $"{InputKind} dosyaları|" +
        string.Join(";", InputExtensions.Select(e => "*" + e));

    public string EmptyTitle => $"{InputKind} dosyalarını buraya sürükleyip bırakın";

    /// <summary>
    /// Compares the extension, dot included, ignoring case, so FILE.PDF matches ".pdf". A path with
    /// no extension gives an empty string, which matches no entry.
    /// </summary>
    public bool Accepts(string path)
        => InputExtensions.Contains(Path.GetExtension(path), StringComparer.OrdinalIgnoreCase);

    public override string ToString() => Name;
}
