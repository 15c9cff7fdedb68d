// Stand-in for ICSharpCode.AvalonEdit.TextEditor and TextEditorOptions (AvalonEdit is not served
// here): a control with an optional line-number gutter around a TextArea (a WPF TextBox), with the
// members Zenmetix calls. No syntax highlighting engine is rebuilt: SyntaxHighlighting is kept only.
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Editing;
using ICSharpCode.AvalonEdit.Highlighting;

namespace ICSharpCode.AvalonEdit;

public class TextEditorOptions
{
    public bool HighlightCurrentLine { get; set; }
    public bool ConvertTabsToSpaces { get; set; }
    public int IndentationSize { get; set; } = 4;
}

/// <summary>
/// This is a ContentControl whose Content is the gutter-and-text panel, while AvalonEdit's
/// TextEditor is a Control built from its template.
/// </summary>
public class TextEditor : ContentControl
{
    private readonly LineNumberMargin _lineNumbers;
    private bool _wordWrap;

    public TextEditor()
    {
        Options = new TextEditorOptions();
        TextArea = new TextArea(Options);
        _lineNumbers = new LineNumberMargin(TextArea) { Visibility = Visibility.Collapsed };
        var panel = new DockPanel();
        DockPanel.SetDock(_lineNumbers, Dock.Left);
        panel.Children.Add(_lineNumbers);
        panel.Children.Add(TextArea);
        Content = panel;
        IsTabStop = false;
        TextArea.TextChanged += (_, _) => TextChanged?.Invoke(this, EventArgs.Empty);
    }

    public TextArea TextArea { get; }

    public TextDocument Document => TextArea.Document;

    public TextEditorOptions Options { get; }

    /// <summary>
    /// Setting this changes nothing on screen, unlike AvalonEdit, which colours the text with the
    /// definition.
    /// </summary>
    public IHighlightingDefinition? SyntaxHighlighting { get; set; }

    public event EventHandler? TextChanged;

    /// <summary>The whole text; setting it starts a new undo history with the caret at the start.</summary>
    public string Text
    {
        get => Document.Text;
        set
        {
            TextArea.Text = value;
            TextArea.IsUndoEnabled = false;
            TextArea.IsUndoEnabled = true;
            TextArea.CaretIndex = 0;
        }
    }

    public bool ShowLineNumbers
    {
        get => _lineNumbers.Visibility == Visibility.Visible;
        set => _lineNumbers.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
    }

    public Brush LineNumbersForeground
    {
        get => _lineNumbers.Foreground;
        set => _lineNumbers.Foreground = value;
    }

    public bool WordWrap
    {
        get => _wordWrap;
        set
        {
            _wordWrap = value;
            TextArea.TextWrapping = value ? TextWrapping.Wrap : TextWrapping.NoWrap;
            TextArea.HorizontalScrollBarVisibility = value ? ScrollBarVisibility.Disabled : ScrollBarVisibility.Auto;
        }
    }

    public int CaretOffset
    {
        get => TextArea.CaretIndex;
        set => TextArea.CaretIndex = value;
    }

    public int SelectionStart => TextArea.SelectionStart;

    public int SelectionLength => TextArea.SelectionLength;

    public string SelectedText => TextArea.SelectedText;

    public void Select(int start, int length) => TextArea.Select(start, length);

    public bool Undo()
    {
        if (!TextArea.CanUndo) return false;
        return TextArea.Undo();
    }

    public bool Redo()
    {
        if (!TextArea.CanRedo) return false;
        return TextArea.Redo();
    }

    public void ScrollToLine(int line) => ScrollTo(line, 1);

    public void ScrollTo(int line, int column)
    {
        var offset = Document.GetOffset(line, column);
        var layoutLine = TextArea.GetLineIndexFromCharacterIndex(offset);
        if (layoutLine >= 0) TextArea.ScrollToLine(layoutLine);
        var rect = TextArea.GetRectFromCharacterIndex(offset);
        if (!rect.IsEmpty && (rect.Left < 0 || rect.Right > TextArea.ViewportWidth))
            TextArea.ScrollToHorizontalOffset(Math.Max(0, TextArea.HorizontalOffset + rect.Left - TextArea.ViewportWidth / 2));
    }

    protected override void OnGotKeyboardFocus(KeyboardFocusChangedEventArgs e)
    {
        base.OnGotKeyboardFocus(e);
        // Focus on the editor itself goes on to its text area.
        if (e.NewFocus == this) TextArea.Focus();
    }

    /// <summary>The gutter with the numbers of the visible lines.</summary>
    private sealed class LineNumberMargin : FrameworkElement
    {
        private readonly TextArea _area;

        public LineNumberMargin(TextArea area)
        {
            _area = area;
            area.TextChanged += (_, _) => { InvalidateMeasure(); InvalidateVisual(); };
            area.AddHandler(ScrollViewer.ScrollChangedEvent, new ScrollChangedEventHandler((_, _) => InvalidateVisual()));
            area.SizeChanged += (_, _) => InvalidateVisual();
        }

        public Brush Foreground { get; set; } = Brushes.Gray;

        private FormattedText Format(string text) => new(text, CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
            new Typeface(_area.FontFamily, FontStyles.Normal, FontWeights.Normal, FontStretches.Normal),
            _area.FontSize, Foreground, VisualTreeHelper.GetDpi(this).PixelsPerDip);

        protected override Size MeasureOverride(Size availableSize)
        {
            var digits = Math.Max(2, _area.Document.LineCount.ToString(CultureInfo.InvariantCulture).Length);
            return new Size(Format(new string('9', digits)).Width + 12, 0);
        }

        protected override void OnRender(DrawingContext dc)
        {
            dc.DrawRectangle(Brushes.Transparent, null, new Rect(RenderSize));
            var first = _area.GetFirstVisibleLineIndex();
            var last = _area.GetLastVisibleLineIndex();
            if (first < 0 || last < 0) return;
            var text = _area.Document.Text;
            var origin = _area.TranslatePoint(new Point(0, 0), this);
            for (var i = first; i <= last; i++)
            {
                var start = _area.GetCharacterIndexFromLineIndex(i);
                // A wrapped continuation gets no number.
                if (start > 0 && text[start - 1] is not ('\n' or '\r')) continue;
                var rect = _area.GetRectFromCharacterIndex(start);
                if (rect.IsEmpty) continue;
                var number = Format(_area.Document.GetLocation(start).Line.ToString(CultureInfo.InvariantCulture));
                dc.DrawText(number, new Point(ActualWidth - number.Width - 6, origin.Y + rect.Top));
            }
        }
    }
}
