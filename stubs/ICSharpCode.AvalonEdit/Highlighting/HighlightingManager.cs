// Stand-in for ICSharpCode.AvalonEdit.Highlighting (AvalonEdit is not served here). No highlighting
// engine is rebuilt: no definitions are registered, so GetDefinition answers null and text is
// shown plain.
namespace ICSharpCode.AvalonEdit.Highlighting;

public interface IHighlightingDefinition
{
    string Name { get; }
}

public sealed class HighlightingManager
{
    private readonly Dictionary<string, IHighlightingDefinition> _definitions = new(StringComparer.OrdinalIgnoreCase);

    public static HighlightingManager Instance { get; } = new();

    public IHighlightingDefinition? GetDefinition(string name) =>
        _definitions.TryGetValue(name, out var definition) ? definition : null;
}
