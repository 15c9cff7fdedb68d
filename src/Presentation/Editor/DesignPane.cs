/*
 * Builds a side panel that offers design treatments for one slide as clickable cards with rendered
 * previews. Load clears the list, asks DesignIdeas.For for the slide's treatments and adds one
 * card per idea. It then queues each preview render on the dispatcher at background priority.
 * Clicking a card raises Picked with that idea, and the header's close button raises
 * CloseRequested. A generation counter shared by Load and the queued renders makes previews still
 * pending from an earlier Load do nothing.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using DocumentFormat.OpenXml.Packaging;
using Zenmetix.App.Modules.Presentation.Model;
using Zenmetix.App.Modules.Presentation.Render;

namespace Zenmetix.App.Modules.Presentation.Editor;

/// <summary>The Design pane — a panel of ready-made slide treatments (PowerPoint's Design Ideas). One
/// click on a card raises <see cref="Picked"/> for that treatment.</summary>
internal sealed class DesignPane : DockPanel
{
    /// <summary>
    /// Holds the cards inside the scroll viewer, and each Load empties it before refilling.
    /// </summary>
    private readonly StackPanel _list = new() { Margin = new Thickness(10, 0, 10, 10) };
    public event Action? CloseRequested;
    public event Action<DesignIdea>? Picked;

    public DesignPane()
    {
        Background = Brushes.White;
        var head = new DockPanel { Margin = new Thickness(10, 8, 6, 6) };
        var close = Ribbon.Small("\uE711", null, "Bölmeyi kapat", () => CloseRequested?.Invoke());
        DockPanel.SetDock(close, Dock.Right);
        head.Children.Add(close);
        head.Children.Add(new TextBlock { Text = "Tasarım önerileri", FontSize = 14, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center });
        DockPanel.SetDock(head, Dock.Top);
        Children.Add(head);
        var hint = new TextBlock { Text = "Bir öneriye tıklayınca slayda uygulanır (Ctrl+Z ile geri alınır).", Foreground = Ribbon.Muted, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(10, 0, 10, 8), FontSize = 12 };
        DockPanel.SetDock(hint, Dock.Top);
        Children.Add(hint);
        Children.Add(new ScrollViewer { Content = _list, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
    }

    /// <summary>
    /// Each Load increments this, and every queued preview compares it with the value captured when
    /// it was queued.
    /// </summary>
    private int _generation;

    public void Load(PptxDocument doc, ImageCache images, SlidePart slide, int number)
    {
        var generation = ++_generation;
        _list.Children.Clear();
        foreach (var idea in DesignIdeas.For(doc, images, slide))
        {
            // Height keeps the slide's aspect ratio: a slide 16 wide and 9 high gives 240 × 9 / 16
            // = 135.
            var thumb = new Image { Width = 240, Height = 240d * doc.SlideSize.Height / doc.SlideSize.Width, Stretch = Stretch.Fill };
            var card = new Border { Background = Ribbon.Back, BorderBrush = Ribbon.Line, BorderThickness = new Thickness(1), Margin = new Thickness(0, 0, 0, 10), Cursor = System.Windows.Input.Cursors.Hand,
                ToolTip = "Uygula: " + idea.Name,
                Child = new StackPanel { Children = { thumb, new TextBlock { Text = idea.Name, FontSize = 12, Margin = new Thickness(6, 3, 6, 4) } } } };
            card.MouseEnter += (_, _) => card.BorderBrush = Ribbon.Accent;
            card.MouseLeave += (_, _) => card.BorderBrush = Ribbon.Line;
            // Raises Picked with the idea captured for this card and leaves applying it to
            // subscribers.
            card.MouseLeftButtonUp += (_, _) => Picked?.Invoke(idea);
            _list.Children.Add(card);
            // Previews render at background priority: each is a copy of the slide with the idea applied, then painted
            Dispatcher.BeginInvoke(() =>
            {
                // A later Load has replaced this card, so its preview is skipped.
                if (generation != _generation) return;
                // An InvalidOperationException, ArgumentException or NullReferenceException hides
                // this card, and other exceptions propagate.
                try
                {
                    // The idea is applied to a copy of the slide XML, so the slide itself is not
                    // changed here.
                    var copy = new System.Xml.Linq.XDocument(doc.Xml(slide));
                    idea.Apply(copy.Root!);
                    // The disposable from PreviewXml stays alive while the thumbnail below renders
                    // and is disposed when the try block ends.
                    using var _ = doc.PreviewXml(slide, copy);
                    thumb.Source = SlideList.Thumbnail(doc, images, slide, number, 480);
                }
                catch (Exception e) when (e is InvalidOperationException or ArgumentException or NullReferenceException) { card.Visibility = Visibility.Collapsed; }
            }, System.Windows.Threading.DispatcherPriority.Background);
        }
    }
}
