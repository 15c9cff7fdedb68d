// Stand-in for ICSharpCode.AvalonEdit.CodeCompletion (AvalonEdit is not served here): a small
// borderless window under the caret with a filtered list. The text area keeps the keyboard: Up/Down
// and PageUp/PageDown move in the list, Enter/Tab or a click insert, Esc closes.
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Editing;

namespace ICSharpCode.AvalonEdit.CodeCompletion;

public interface ICompletionData
{
    ImageSource? Image { get; }
    string Text { get; }
    object Content { get; }
    object Description { get; }
    double Priority { get; }
    void Complete(TextArea textArea, ISegment completionSegment, EventArgs insertionRequestEventArgs);
}

public class CompletionList : ContentControl
{
    private readonly ListBox _list = new() { Focusable = false, BorderThickness = new Thickness(0), MaxHeight = 260 };

    public CompletionList()
    {
        var item = new Style(typeof(ListBoxItem));
        item.Setters.Add(new Setter(FocusableProperty, false));
        _list.ItemContainerStyle = item;
        _list.PreviewMouseLeftButtonUp += (_, e) =>
        {
            if (e.OriginalSource is DependencyObject source && ItemsControl.ContainerFromElement(_list, source) is ListBoxItem { Tag: ICompletionData data })
            {
                _list.SelectedItem = data;
                RequestInsertion(e);
            }
        };
        // The list is rebuilt once, when it is first needed, not on every added item.
        _data.CollectionChanged += (_, _) => _dirty = true;
        Content = _list;
    }

    private readonly ObservableCollection<ICompletionData> _data = new();
    private bool _dirty;

    public IList<ICompletionData> CompletionData => _data;

    /// <summary>
    /// SelectedItem can only be read here, while AvalonEdit's CompletionList also lets it be set.
    /// </summary>
    public ICompletionData? SelectedItem
    {
        get
        {
            EnsureFiltered();
            return (_list.SelectedItem as ListBoxItem)?.Tag as ICompletionData;
        }
    }

    internal void EnsureFiltered()
    {
        if (_dirty) Filter("");
    }

    internal event EventHandler<EventArgs>? InsertionRequested;

    public void RequestInsertion(EventArgs e) => InsertionRequested?.Invoke(this, e);

    /// <summary>Shows the items that contain the text and selects the best one, or none.</summary>
    public void SelectItem(string text) => Filter(text);

    private void Filter(string text)
    {
        _dirty = false;
        var shown = text.Length == 0 ? CompletionData.ToList()
            : CompletionData.Where(d => d.Text.Contains(text, StringComparison.OrdinalIgnoreCase)).ToList();
        // The best item is the first whose text starts with the typed text, or else the first that
        // contains it. Priority is never read, unlike AvalonEdit, where it breaks ties between
        // equally good matches.
        var best = text.Length == 0 ? shown.FirstOrDefault()
            : shown.FirstOrDefault(d => d.Text.StartsWith(text, StringComparison.OrdinalIgnoreCase)) ?? shown.FirstOrDefault();
        if (shown.Count == 0) shown = CompletionData.ToList();
        _list.Items.Clear();
        foreach (var data in shown)
        {
            // Each row shows only Content, with Description as its tooltip. Image is never drawn,
            // unlike AvalonEdit's list, which shows it beside the content.
            var row = new ListBoxItem { Content = data.Content, Tag = data, ToolTip = data.Description };
            _list.Items.Add(row);
            if (data == best) _list.SelectedItem = row;
        }
        if (best is null) _list.SelectedItem = null;
        else _list.ScrollIntoView(_list.SelectedItem);
    }

    internal void Move(int by)
    {
        EnsureFiltered();
        if (_list.Items.Count == 0) return;
        _list.SelectedIndex = Math.Clamp(_list.SelectedIndex + by, 0, _list.Items.Count - 1);
        _list.ScrollIntoView(_list.SelectedItem);
    }
}

public class CompletionWindow : Window
{
    private readonly TextArea _area;

    public CompletionWindow(TextArea textArea)
    {
        _area = textArea;
        StartOffset = EndOffset = textArea.CaretIndex;
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        ShowActivated = false;
        SizeToContent = SizeToContent.Height;
        BorderBrush = Brushes.Gray;
        BorderThickness = new Thickness(1);
        Owner = GetWindow(textArea);
        Content = CompletionList;
        CompletionList.InsertionRequested += (_, e) =>
        {
            var item = CompletionList.SelectedItem;
            var segment = new SimpleSegment(StartOffset, Math.Max(0, EndOffset - StartOffset));
            Close();
            item?.Complete(_area, segment, e);
            _area.Focus();
        };
        // Keys are taken where they start to tunnel (the window), before the text area's own handling.
        UIElement keys = Owner is { } owner ? owner : _area;
        keys.PreviewKeyDown += Area_PreviewKeyDown;
        _area.SelectionChanged += Area_CaretMoved;
        _area.LostKeyboardFocus += Area_LostKeyboardFocus;
        Closed += (_, _) =>
        {
            keys.PreviewKeyDown -= Area_PreviewKeyDown;
            _area.SelectionChanged -= Area_CaretMoved;
            _area.LostKeyboardFocus -= Area_LostKeyboardFocus;
        };
        Loaded += (_, _) => PlaceUnderCaret();
    }

    public CompletionList CompletionList { get; } = new();

    public int StartOffset { get; set; }

    public int EndOffset { get; set; }

    public bool CloseWhenCaretAtBeginning { get; set; }

    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        CompletionList.EnsureFiltered();
    }

    private void PlaceUnderCaret()
    {
        var rect = _area.GetRectFromCharacterIndex(_area.CaretIndex);
        if (rect.IsEmpty || PresentationSource.FromVisual(_area) is not { CompositionTarget: { } target }) return;
        var screen = target.TransformFromDevice.Transform(_area.PointToScreen(rect.BottomLeft));
        Left = screen.X;
        Top = screen.Y + 2;
    }

    private void Area_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        switch (e.Key)
        {
            case Key.Down: CompletionList.Move(1); break;
            case Key.Up: CompletionList.Move(-1); break;
            case Key.PageDown: CompletionList.Move(10); break;
            case Key.PageUp: CompletionList.Move(-10); break;
            // With nothing chosen the key goes on to the text (a new line or a tab).
            case Key.Enter or Key.Tab when Keyboard.Modifiers == ModifierKeys.None && CompletionList.SelectedItem is null: Close(); return;
            case Key.Enter or Key.Tab when Keyboard.Modifiers == ModifierKeys.None: CompletionList.RequestInsertion(e); break;
            case Key.Escape: Close(); break;
            default: return;
        }
        e.Handled = true;
    }

    private void Area_CaretMoved(object sender, RoutedEventArgs e)
    {
        var caret = _area.CaretIndex;
        if (caret < StartOffset || (CloseWhenCaretAtBeginning && caret == StartOffset) || _area.SelectionLength > 0)
        {
            Close();
            return;
        }
        EndOffset = caret;
        CompletionList.SelectItem(_area.Document.GetText(StartOffset, caret - StartOffset));
    }

    private void Area_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        if (e.NewFocus is Visual v && (ReferenceEquals(v, this) || IsAncestorOf(v))) return;
        Close();
    }
}
