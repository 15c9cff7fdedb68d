// Stand-in for ICSharpCode.AvalonEdit.Document (AvalonEdit is not served here): the document of a
// TextEditor, kept in the editor's TextBox. Offsets are 0-based; lines and columns are 1-based, and
// "\r\n", "\n" and "\r" each end a line.
using System.Windows.Controls;

namespace ICSharpCode.AvalonEdit.Document;

/// <summary>A run of text in a document.</summary>
public interface ISegment
{
    int Offset { get; }
    int Length { get; }
    int EndOffset { get; }
}

/// <summary>A line/column position (both 1-based).</summary>
public readonly record struct TextLocation(int Line, int Column);

internal sealed class SimpleSegment(int offset, int length) : ISegment
{
    public int Offset { get; } = offset;
    public int Length { get; } = length;
    public int EndOffset => Offset + Length;
}

public sealed class TextDocument
{
    private readonly TextBox _box;
    private string? _text;
    private List<int>? _lineStarts;

    internal TextDocument(TextBox box)
    {
        _box = box;
        // The box may report the caret move of an edit before the text change: both drop the copy.
        _box.TextChanged += (_, _) => Invalidate();
        _box.SelectionChanged += (_, _) => Invalidate();
    }

    private void Invalidate()
    {
        _text = null;
        _lineStarts = null;
    }

    public string Text
    {
        get => _text ??= _box.Text;
        set => _box.Text = value;
    }

    public int TextLength => Text.Length;

    public int LineCount => LineStarts.Count;

    public char GetCharAt(int offset) => Text[offset];

    public string GetText(int offset, int length) => Text.Substring(offset, length);

    public TextLocation GetLocation(int offset)
    {
        offset = Math.Clamp(offset, 0, TextLength);
        var starts = LineStarts;
        var index = starts.BinarySearch(offset);
        if (index < 0) index = ~index - 1;
        return new TextLocation(index + 1, offset - starts[index] + 1);
    }

    /// <summary>Offset of a line/column, clamped to the document and to the line's end.</summary>
    internal int GetOffset(int line, int column)
    {
        var starts = LineStarts;
        line = Math.Clamp(line, 1, starts.Count);
        var start = starts[line - 1];
        var end = line < starts.Count ? starts[line] : TextLength;
        // The line's own text stops before its line break.
        while (end > start && Text[end - 1] is '\n' or '\r') end--;
        return start + Math.Clamp(column - 1, 0, end - start);
    }

    /// <summary>Replaces a range as one undo step; the caret ends after the new text.</summary>
    public void Replace(int offset, int length, string text)
    {
        _box.Select(offset, length);
        _box.SelectedText = text;
        _box.Select(offset + text.Length, 0);
    }

    public void Replace(ISegment segment, string text) => Replace(segment.Offset, segment.Length, text);

    private List<int> LineStarts
    {
        get
        {
            if (_lineStarts is not null) return _lineStarts;
            var text = Text;
            var starts = new List<int> { 0 };
            for (var i = 0; i < text.Length; i++)
            {
                if (text[i] == '\r' && i + 1 < text.Length && text[i + 1] == '\n') i++;
                else if (text[i] is not ('\r' or '\n')) continue;
                starts.Add(i + 1);
            }
            return _lineStarts = starts;
        }
    }
}
