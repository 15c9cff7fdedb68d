// Stand-in for ICSharpCode.AvalonEdit.Rendering (AvalonEdit is not served here): background layers
// (current line, renderers such as search highlights) drawn by an adorner over the editor's TextBox.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Editing;

namespace ICSharpCode.AvalonEdit.Rendering;

public enum KnownLayer { Background, Selection, Text, Caret }

/// <summary>Draws behind-the-text decoration for a layer.</summary>
public interface IBackgroundRenderer
{
    KnownLayer Layer { get; }
    void Draw(TextView textView, DrawingContext drawingContext);
}

public sealed class TextView
{
    private readonly TextArea _area;
    private readonly LayerAdorner _adorner;
    private int _visibleStart, _visibleEnd = -1;

    internal TextView(TextArea area)
    {
        _area = area;
        _adorner = new LayerAdorner(this, area);
        area.Loaded += (_, _) =>
        {
            var layer = AdornerLayer.GetAdornerLayer(area);
            if (layer is not null && VisualTreeHelper.GetParent(_adorner) is null) layer.Add(_adorner);
        };
        area.Unloaded += (_, _) => AdornerLayer.GetAdornerLayer(area)?.Remove(_adorner);
        area.AddHandler(ScrollViewer.ScrollChangedEvent, new ScrollChangedEventHandler((_, _) => Redraw()));
        area.TextChanged += (_, _) => Redraw();
        area.SelectionChanged += (_, _) => Redraw();
        area.SizeChanged += (_, _) => Redraw();
    }

    public Brush? CurrentLineBackground { get; set; }

    public IList<IBackgroundRenderer> BackgroundRenderers { get; } = new List<IBackgroundRenderer>();

    public void InvalidateLayer(KnownLayer knownLayer) => Redraw();

    internal TextArea TextArea => _area;

    private void Redraw() => _adorner.InvalidateVisual();

    /// <summary>Rectangles (in the editor's coordinates) that cover a segment's visible part.</summary>
    internal IEnumerable<Rect> RectsFor(int offset, int length)
    {
        var end = offset + length;
        if (end < _visibleStart || offset > _visibleEnd) yield break;
        var text = _area.Document.Text;
        var from = offset;
        while (from <= end)
        {
            // One piece a line: the segment is cut at line breaks.
            var to = from;
            while (to < end && text[to] is not ('\r' or '\n')) to++;
            var a = _area.GetRectFromCharacterIndex(Math.Min(from, text.Length));
            var b = _area.GetRectFromCharacterIndex(Math.Min(to, text.Length));
            // An empty piece (a match of a bare line break) is marked only where the segment starts.
            if (!a.IsEmpty && !b.IsEmpty && (to > from || from == offset))
            {
                if (Math.Abs(a.Top - b.Top) < 0.5)
                    yield return new Rect(a.Left, a.Top, Math.Max(b.Left - a.Left, to > from ? 0 : 4), a.Height);
                else
                {
                    // A wrapped piece: from the start to the right edge, then up to the end.
                    yield return new Rect(a.Left, a.Top, Math.Max(_area.ActualWidth - a.Left, 0), a.Height);
                    yield return new Rect(0, a.Bottom, _area.ActualWidth, Math.Max(b.Top - a.Bottom, 0));
                    yield return new Rect(0, b.Top, b.Left, b.Height);
                }
            }
            if (to >= end) break;
            from = to + (text[to] == '\r' && to + 1 < text.Length && text[to + 1] == '\n' ? 2 : 1);
        }
    }

    internal void Render(DrawingContext dc)
    {
        var first = _area.GetFirstVisibleLineIndex();
        var last = _area.GetLastVisibleLineIndex();
        if (first < 0 || last < 0) return;
        _visibleStart = _area.GetCharacterIndexFromLineIndex(first);
        _visibleEnd = _area.GetCharacterIndexFromLineIndex(last) + _area.GetLineLength(last);
        dc.PushClip(new RectangleGeometry(new Rect(0, 0, _area.ActualWidth, _area.ActualHeight)));
        if (_area.Options.HighlightCurrentLine && CurrentLineBackground is not null && _area.SelectionLength == 0)
        {
            var caret = _area.GetRectFromCharacterIndex(_area.CaretIndex);
            if (!caret.IsEmpty) dc.DrawRectangle(CurrentLineBackground, null, new Rect(0, caret.Top, _area.ActualWidth, caret.Height));
        }
        foreach (var renderer in BackgroundRenderers) renderer.Draw(this, dc);
        dc.Pop();
    }

    private sealed class LayerAdorner : Adorner
    {
        private readonly TextView _view;

        public LayerAdorner(TextView view, UIElement adorned) : base(adorned)
        {
            _view = view;
            IsHitTestVisible = false;
        }

        protected override void OnRender(DrawingContext drawingContext) => _view.Render(drawingContext);
    }
}

/// <summary>Turns document segments into rectangles on the text view.</summary>
public static class BackgroundGeometryBuilder
{
    public static IEnumerable<Rect> GetRectsForSegment(TextView textView, ISegment segment) =>
        textView.RectsFor(segment.Offset, segment.Length);
}
