// Stand-in for ICSharpCode.AvalonEdit.Editing (AvalonEdit is not served here): the editing surface
// is WPF's TextBox, which does the typing, undo, selection, caret and scrolling work.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Rendering;

namespace ICSharpCode.AvalonEdit.Editing;

public class TextArea : TextBox
{
    internal TextArea(TextEditorOptions options)
    {
        Options = options;
        AcceptsReturn = true;
        AcceptsTab = true;
        BorderThickness = new Thickness(0);
        HorizontalScrollBarVisibility = ScrollBarVisibility.Auto;
        VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
        TextWrapping = TextWrapping.NoWrap;
        Document = new TextDocument(this);
        Caret = new Caret(this);
        TextView = new TextView(this);
        PreviewTextInput += (s, e) => TextEntering?.Invoke(s, e);
        // The TextBox marks typed text handled; the entered event comes after the text is in.
        AddHandler(TextInputEvent, new TextCompositionEventHandler((s, e) => TextEntered?.Invoke(s, e)), true);
        SelectionChanged += (_, _) => Caret.RaisePositionChanged();
        PreviewKeyDown += (_, e) =>
        {
            if (e.Key == Key.Tab && Keyboard.Modifiers == ModifierKeys.None && Options.ConvertTabsToSpaces && !IsReadOnly)
            {
                var column = Document.GetLocation(SelectionStart).Column;
                var spaces = Options.IndentationSize - (column - 1) % Options.IndentationSize;
                Document.Replace(SelectionStart, SelectionLength, new string(' ', spaces));
                e.Handled = true;
            }
        };
    }

    internal TextEditorOptions Options { get; }

    public TextDocument Document { get; }

    public Caret Caret { get; }

    public TextView TextView { get; }

    /// <summary>Raised before typed text goes into the document.</summary>
    public event TextCompositionEventHandler? TextEntering;

    /// <summary>Raised after typed text went into the document.</summary>
    public event TextCompositionEventHandler? TextEntered;
}

/// <summary>The caret of a TextArea; Line and Column are 1-based.</summary>
public sealed class Caret
{
    private readonly TextArea _area;

    internal Caret(TextArea area) => _area = area;

    public event EventHandler? PositionChanged;

    public int Line
    {
        get => _area.Document.GetLocation(_area.CaretIndex).Line;
        set => _area.CaretIndex = _area.Document.GetOffset(value, Column);
    }

    public int Column
    {
        get => _area.Document.GetLocation(_area.CaretIndex).Column;
        set => _area.CaretIndex = _area.Document.GetOffset(Line, value);
    }

    internal void RaisePositionChanged() => PositionChanged?.Invoke(this, EventArgs.Empty);
}
