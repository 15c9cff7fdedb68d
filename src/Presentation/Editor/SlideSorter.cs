/*
 * Shows every slide of the active session as a card with a large preview, reorders slides by drag
 * and drop, and returns to the editing view on a double-click. Rebuild recreates all cards from
 * the document. Previews come from a cache keyed by slide part and position number, or are queued
 * on the dispatcher at Background priority. Invalidate removes cache entries when a part changes.
 * OnDrop works out the drop position from the card layout and hands the move to the document.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using DocumentFormat.OpenXml.Packaging;
using Zenmetix.App.Modules.Presentation.Model;
using Brushes = System.Windows.Media.Brushes;

namespace Zenmetix.App.Modules.Presentation.Editor;

/// <summary>
/// Slayt sıralayıcı: büyük önizlemeli kartlar; sürükleyip bırakarak yeniden sırala, çift
/// tıkla sıralayıcıyı kapat ve düzenleme görünümüne dön.
/// </summary>
public sealed class SlideSorter : Grid
{
    /// <summary>
    /// Custom clipboard format name, so that drops carrying other data are ignored by OnDrop.
    /// </summary>
    private const string DragDataFormat = "ZenmetixSlaytlar";

    private readonly PresentationView _view;
    private readonly WrapPanel _wrap = new() { Margin = new Thickness(24) };
    /// <summary>
    /// The key includes the displayed number, so a slide that moves to a new position misses the
    /// cache and gets a fresh preview.
    /// </summary>
    private readonly Dictionary<(SlidePart, int), BitmapSource> _thumbs = [];
    /// <summary>
    /// Incremented by every Rebuild. Queued preview jobs compare against it to detect that they are
    /// stale.
    /// </summary>
    private int _generation;

    public SlideSorter(PresentationView view)
    {
        _view = view;
        Background = Ribbon.Frozen(Color.FromRgb(233, 235, 239));
        Children.Add(new ScrollViewer { Content = _wrap, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        AllowDrop = true;
        Drop += OnDrop;
        Rebuild();
    }

    /// <summary>Değişen parçaya ait önizlemeleri önbellekten atar.</summary>
    public void Invalidate(OpenXmlPart part)
    {
        if (part is SlidePart slide)
        {
            // yalnızca bu slaytın önizlemeleri atılır, diğerleri önbellekte kalır
            foreach ((SlidePart, int) k in _thumbs.Keys.Where(k => k.Item1 == slide).ToList())
            {
                // Keys are copied with ToList first, because removing entries while enumerating
                // the live key collection would throw.
                _thumbs.Remove(k);
            }
        }
        else if (part is SlideLayoutPart or SlideMasterPart or ThemePart)
        {
            // düzen, asıl slayt veya tema değişti: tüm önizlemeler geçersiz
            _thumbs.Clear();
        }
    }

    /// <summary>
    /// Önizlemeler arayüz iş parçacığında sırayla, Background önceliğiyle üretilir; yer tutucular
    /// hemen çizilir, kullanıcı girdisi önce işlenir. Nesil damgası, arada yeniden kurulan
    /// sıralayıcının bayat sonuçla kirlenmesini önler.
    /// </summary>
    public void Rebuild()
    {
        _wrap.Children.Clear();
        // Each queued job captures this value. A later Rebuild raises the field, and older jobs
        // then return without doing anything.
        int generation = ++_generation;
        PresentationSession? session = _view.Active;
        if (session == null)
        {
            return;
        }

        PptxDocument doc = session.Document;
        Size size = doc.SlideSize;
        int number = 0;
        foreach (SlideRef slideRef in doc.Slides)
        {
            number++;
            SlidePart slide = slideRef.Part;
            // Width is fixed at 256 and height follows the slide aspect ratio, e.g. 16:9 gives 256
            // × 9 / 16 = 144. Hidden slides are drawn at 45% opacity.
            Image image = new() { Width = 256, Height = 256 * size.Height / size.Width, Opacity = doc.IsHidden(slide) ? 0.45 : 1 };
            // A per-iteration copy, so each closure sees its own slide number rather than the
            // final loop value.
            int n = number;
            if (_thumbs.TryGetValue((slide, n), out BitmapSource? cached))
            {
                image.Source = cached;
            }
            else
            {
                Dispatcher.BeginInvoke(() =>
                {
                    if (generation != _generation || _view.Active != session)
                    {
                        return; // sıralayıcı bu arada yeniden kuruldu — dokunma
                    }
                    if (_thumbs.TryGetValue((slide, n), out BitmapSource? ready))
                    {
                        image.Source = ready; // önbellekte zaten var — tekrar üretme
                        return;
                    }
                    // If rendering throws InvalidOperationException, the card keeps an empty image
                    // and nothing is cached.
                    try
                    {
                        BitmapSource t = SlideList.Thumbnail(doc, session.Images, slide, n, 512);
                        _thumbs[(slide, n)] = t; // 512 px üretilir, WPF küçültür
                        image.Source = t;
                    }
                    catch (InvalidOperationException)
                    {
                    }
                }, System.Windows.Threading.DispatcherPriority.Background);
            }
            Border card = new()
            {
                Child = new StackPanel
                {
                    Children =
                    {
                        new Border { Child = image, BorderThickness = new Thickness(2), BorderBrush = ReferenceEquals(slide, session.Current) ? Ribbon.Accent : Ribbon.Line, Background = Brushes.White },
                        new TextBlock { Text = number + (doc.IsHidden(slide) ? "  (gizli)" : ""), HorizontalAlignment = System.Windows.HorizontalAlignment.Center, Margin = new Thickness(0, 4, 0, 0), Foreground = Ribbon.Muted },
                    },
                },
                Margin = new Thickness(10),
                Tag = slide,
                Cursor = Cursors.Hand,
                Background = Brushes.Transparent,
            };
            // Captured per card by both handlers below, so the mouse-down point is shared with the
            // move check.
            Point start = default;
            card.MouseLeftButtonDown += (_, e) =>
            {
                start = e.GetPosition(this);
                if (e.ClickCount == 2)
                {
                    _view.CloseSorter(slide);
                }
            };
            card.MouseMove += (_, e) =>
            {
                // Dragging starts only after the pointer moves more than 8 px with the button
                // held, so plain clicks and double-clicks do not begin a drag.
                if (e.LeftButton == MouseButtonState.Pressed && (e.GetPosition(this) - start).Length > 8)
                {
                    DragDrop.DoDragDrop(card, new DataObject(DragDataFormat, new List<SlidePart> { slide }), DragDropEffects.Move);
                }
            };
            _wrap.Children.Add(card);
        }
    }

    private void OnDrop(object sender, DragEventArgs e)
    {
        // Ignores drops without this sorter's format, and drops made while no session is active.
        if (e.Data.GetData(DragDataFormat) is not List<SlidePart> dragged || _view.Active is not { } session)
        {
            return;
        }
        Point p = e.GetPosition(_wrap);
        int index = 0;
        foreach (FrameworkElement child in _wrap.Children.OfType<FrameworkElement>())
        {
            Point origin = child.TranslatePoint(new Point(0, 0), _wrap);
            // Counts the cards that lie before the pointer. These are cards on earlier rows, plus
            // cards on the same row whose horizontal midpoint is left of it. For example, with
            // three cards per row, a drop on the second row past the middle of its first card
            // gives index 4.
            if (p.Y > origin.Y + child.ActualHeight || (p.Y >= origin.Y && p.X > origin.X + child.ActualWidth / 2))
            {
                index++;
            }
        }
        // Subtracts dragged slides that sit before the drop point. For example, dragging slide
        // index 1 to index 4 passes 3, counted among the slides left once the dragged one is
        // lifted out.
        int removed = dragged.Count(m => session.Document.IndexOf(m) < index);
        session.Document.MoveSlides(dragged, index - removed);
    }
}
