/*
 * Shows a document's slides as a vertical strip of numbered thumbnails, grouped under collapsible
 * section headers, and turns clicks, keys, context menus and drags into events for the owner to
 * act on. Load or Rebuild puts one row per visible slide into a stack panel. Update reuses those
 * rows when the slide order, sections and slide size are unchanged, and Invalidate marks
 * thumbnails as outdated. Thumbnails are rendered one per background dispatcher turn, starting at
 * the current slide, and are cached per document so that switching back to a document reuses them.
 * The handlers share the selection, current slide and drag state through fields, and
 * UpdateHighlights repaints the borders from them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using Zenmetix.App.Modules.Presentation.Model;
using Zenmetix.App.Modules.Presentation.Render;

namespace Zenmetix.App.Modules.Presentation.Editor
{
    /// <summary>Sol şerit: teker slayt küçük resimle, yanında numarası; Bölümlere göre gruplar. Tıkla, sağ tık menü, sürükle-sırala.</summary>
    public sealed class SlideList : ScrollViewer
    {
        /// <summary>
        /// Holds section headers and slide rows in display order, and for a while also the drop
        /// marker, so child indexes never map directly to slide indexes.
        /// </summary>
        private readonly StackPanel _stack = new() { Margin = new Thickness(0, 6, 0, 30) };
        /// <summary>
        /// Display width of each thumbnail in device-independent units; each row's height is
        /// derived from it by the slide's aspect ratio.
        /// </summary>
        private const double ThumbWidth = 176;

        // BELGE BAŞINA: RENDER ÖNBELLEĞİ — her belgenin kendi küçük resim sözlüğü var; belgeye geri dönünce önbellekten gelir.
        private readonly Dictionary<PptxDocument, Dictionary<SlidePart, BitmapSource>> _thumbsByDoc = [];
        /// <summary>
        /// Refers to the loaded document's entry in _thumbsByDoc, so thumbnails written here fill
        /// that document's cache.
        /// </summary>
        private Dictionary<SlidePart, BitmapSource> _thumbs = [];
        // Küçük resmi bayatlamış, yerinde yenilenecek slaytlar
        private readonly HashSet<SlidePart> _stale = [];
        /// <summary>
        /// Both maps are refilled with the rows and let highlight, scroll and render code reach a
        /// slide's image and border without searching the panel.
        /// </summary>
        private readonly Dictionary<SlidePart, Image> _imageOf = [];
        private readonly Dictionary<SlidePart, Border> _frameOf = [];
        private readonly HashSet<string> _collapsed = [];   // kapalı bölüm kimlikleri (oturum içi)
        /// <summary>
        /// Explicit multi-selection; when it is empty, only Current counts as selected.
        /// </summary>
        private readonly List<SlidePart> _selected = [];
        /// <summary>
        /// Slides still waiting for a thumbnail, taken out by RenderNext one per dispatcher turn.
        /// </summary>
        private readonly Queue<SlidePart> _renderQueue = [];
        private string _sectionsKey = "";                    // bölüm (Id,Name,SlideIds) imzası + slayt boyutu
        private PptxDocument? _doc;
        private ImageCache _images = new();
        /// <summary>
        /// Slide parts in document order as of the last Rebuild; an index here is the slide number
        /// minus one.
        /// </summary>
        private List<SlidePart> _order = [];
        public SlidePart? Current { get; private set; }
        public event Action<SlidePart>? CurrentChanged;
        public event Action<string, object?>? Command;
        public event Action<IReadOnlyList<SlidePart>, int>? MoveRequested;
        /// <summary>
        /// True while a RenderNext chain is scheduled, so QueueRender never starts a second chain.
        /// </summary>
        private bool _rendering;
        private Point _dragStart;
        private SlidePart? _dragCandidate;

        /// <summary>
        /// With nothing selected this yields only Current, or nothing; otherwise it gives the
        /// selected slides sorted by document order rather than by click order.
        /// </summary>
        public IReadOnlyList<SlidePart> SelectedSlides => _selected.Count == 0
            ? Current is null ? [] : [Current]
            : _order.Where(_selected.Contains).ToList();

        public SlideList()
        {
            Content = _stack;
            Width = 226;
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled;
            Background = Ribbon.Back;
            Focusable = true;
            FocusVisualStyle = null;
            AllowDrop = true;
            // Thin bar that OnDragOver moves between rows; it ignores hit testing, so it never
            // becomes a drop target itself.
            var dropMarker = new Border { Height = 3, Background = Ribbon.Accent, Margin = new Thickness(26, -2, 8, -1), IsHitTestVisible = false };
            _dropMarker = dropMarker;
            PreviewKeyDown += OnKeyDown;
            DragOver += OnDragOver;
            Drop += OnDrop;
            // Leaving the list during a drag takes the marker out of the panel.
            DragLeave += (_, _) => _stack.Children.Remove(dropMarker);
        }

        /// <summary>
        /// Switching to another document swaps in its thumbnail cache, creating an empty one the
        /// first time, and forgets collapsed sections. Reloading the same document keeps both. The
        /// rows are rebuilt in either case.
        /// </summary>
        public void Load(PptxDocument doc, ImageCache images, SlidePart? current)
        {
            if (!ReferenceEquals(_doc, doc))
            {
                if (!_thumbsByDoc.TryGetValue(doc, out var cache)) _thumbsByDoc[doc] = cache = [];
                _thumbs = cache;
                _collapsed.Clear();
            }
            _doc = doc; _images = images;
            Rebuild(current);
        }

        /// <summary>Listeyi boşaltır ve belge bağını koparır.</summary>
        public void Clear()
        {
            _doc = null;
            _stack.Children.Clear();
            _imageOf.Clear();
            _frameOf.Clear();
            _renderQueue.Clear();
            _stale.Clear();
            // A new dictionary is assigned instead of clearing this one, because the old one is
            // still the cache stored in _thumbsByDoc for that document.
            _thumbs = new Dictionary<SlidePart, BitmapSource>();
            _images = new ImageCache();
            _order.Clear();
            _selected.Clear();
            Current = null;
        }

        // Kapanan belgenin küçük resim önbelleğini bırakır; o belge gösteriliyorsa listeyi de boşaltır.
        public void Forget(PptxDocument doc)
        {
            _thumbsByDoc.Remove(doc);
            if (ReferenceEquals(_doc, doc)) Clear();
        }

        /// <summary>
        /// Cheap refresh after an edit: if the slide order, sections and slide size match what
        /// Rebuild last drew, only the rows marked stale are replaced. Any structural change falls
        /// back to a full Rebuild.
        /// </summary>
        public void Update(SlidePart? current = null)
        {
            if (_doc is null) return;
            var order = _doc.Slides.Select(s => s.Part).ToList();
            var key = SectionsKey(_doc.Sections) + "|" + _doc.SlideSize;
            bool same = order.SequenceEqual(_order) && key == _sectionsKey;
            if (!same) { Rebuild(current); return; }
            // HIZLI YOL: yapı (silme/ekleme/taşıma/bölüm) değişmedi — yalnız küçük resmi bayatlamış öğeler YERİNDE değiştirilir.
            Current = current ?? Current;
            // Keeps the current slide valid; if it was removed, the first slide takes over, or
            // null on an empty deck.
            if (Current is null || !_order.Contains(Current)) Current = _order.FirstOrDefault();
            if (_stale.Count > 0)
            {
                var slideSize = _doc.SlideSize;
                // For example, a 960×540 slide gives 176 × 540 / 960 = 99 units of thumbnail
                // height.
                double height = ThumbWidth * slideSize.Height / slideSize.Width;
                foreach (var slide in _stale)
                {
                    // The display number is the one-based index; zero means the slide is no longer
                    // in the order, so it is skipped.
                    int i = _order.IndexOf(slide) + 1;
                    if (i <= 0) continue;
                    // Öğe Tag (SlidePart) ile bulunur — bölüm başlıkları çocuk sırasını kaydırır.
                    var row = _stack.Children.OfType<FrameworkElement>().FirstOrDefault(c => c.Tag == slide);
                    // A slide inside a collapsed section has no row and is skipped.
                    if (row is null) continue;
                    int pos = _stack.Children.IndexOf(row);
                    // The whole row is replaced, not just the image, so the number, hidden and
                    // animation badges that Item reads from the slide are refreshed too.
                    _stack.Children.RemoveAt(pos);
                    _stack.Children.Insert(pos, Item(slide, i, height));
                }
                _stale.Clear();
            }
            UpdateHighlights();
            QueueRender();
        }

        /// <summary>
        /// Section signature: each section's id, name and slide ids joined by tabs, one section per
        /// line, so any rename or regrouping changes the string.
        /// </summary>
        private static string SectionsKey(IReadOnlyList<PptxDocument.Section> sections) =>
            string.Join("\n", sections.Select(s => s.Id + "\t" + s.Name + "\t" + string.Join(",", s.SlideIds)));

        /// <summary>
        /// Full rebuild: recomputes the order, keeps Current if it still exists, drops vanished
        /// slides from the selection, then recreates every header and row.
        /// </summary>
        public void Rebuild(SlidePart? current = null)
        {
            if (_doc is null) return;
            _order = _doc.Slides.Select(s => s.Part).ToList();
            if (current is null) current = Current;
            if (current is null || !_order.Contains(current)) current = _order.FirstOrDefault();
            Current = current;
            // Artık belgede olmayan slaytlar seçimden düşer
            _selected.RemoveAll(s => !_order.Contains(s));
            _stack.Children.Clear(); _imageOf.Clear(); _frameOf.Clear(); _stale.Clear();
            var sections = _doc.Sections;
            _sectionsKey = SectionsKey(sections) + "|" + _doc.SlideSize;
            // Bölüm, slaydın kimliğine (Id) göre bulunur.
            var ids = _doc.Slides.ToDictionary(s => s.Part, s => s.Id);
            string? lastSection = null;
            int index = 0;
            var slideSize = _doc.SlideSize;
            double height = ThumbWidth * slideSize.Height / slideSize.Width;
            foreach (var slide in _order)
            {
                index++;
                // The first section that contains the slide wins; a slide in no section gets no
                // header.
                var section = sections.FirstOrDefault(s => s.SlideIds.Contains(ids[slide]));
                // A header is emitted only when the section differs from the previous slide's, so
                // slides in S1, S1, S2 get headers before slide 1 and before slide 3.
                if (section is not null && section.Id != lastSection) { lastSection = section.Id; _stack.Children.Add(SectionHeader(section)); }
                // index has already advanced, so slides hidden in a collapsed section still count
                // and later numbers stay equal to slide positions.
                if (section is null || !_collapsed.Contains(section.Id)) _stack.Children.Add(Item(slide, index, height));
            }
            foreach (var s in sections.Where(s => s.SlideIds.Count == 0)) _stack.Children.Add(SectionHeader(s));   // boş bölüm de kaybolmasın
            UpdateHighlights();
            QueueRender();
        }

        private FrameworkElement SectionHeader(PptxDocument.Section section)
        {
            // Clicking toggles the state: Remove returns false when the section was open, so it is
            // added instead, and the list is then rebuilt to hide or show its slides.
            bool closed = _collapsed.Contains(section.Id);
            var header = new TextBlock
            {
                Text = $"{(closed ? "▸" : "▾")}  {section.Name}   ({section.SlideIds.Count})",
                FontWeight = FontWeights.SemiBold, FontSize = 12, Foreground = Ribbon.Muted, TextTrimming = TextTrimming.CharacterEllipsis
            };
            var box = new Border { Child = header, Padding = new Thickness(8, 8, 8, 4), Background = Brushes.Transparent, Cursor = Cursors.Hand, ToolTip = "Bölüm: tıklayınca açılır / kapanır; sağ tık: yeniden adlandır, kaldır" };
            box.MouseLeftButtonUp += (_, _) => { if (!_collapsed.Remove(section.Id)) _collapsed.Add(section.Id); Rebuild(); };
            // Both menu entries only raise Command with a key and the section; the owner carries
            // out the change.
            box.ContextMenu = new ContextMenu
            {
                Items =
                {
                    Ribbon.Item("Bölümü yeniden adlandır…", () => Command?.Invoke("bolum-ad", section)),
                    Ribbon.Item("Bölümü kaldır (slaytlar kalır)", () => Command?.Invoke("bolum-kaldir", section))
                }
            };
            return box;
        }

        private FrameworkElement Item(SlidePart slide, int number, double height)
        {
            // Builds one slide row, with the number and badges in the narrow column and the
            // thumbnail frame in the wide one. Hidden slides get a struck-through number, an extra
            // badge and a faded thumbnail.
            bool hidden = _doc!.IsHidden(slide);
            // Tag holds the slide so that Update, DropIndex and OnDragOver can find this row among
            // the headers.
            var grid = new Grid { Margin = new Thickness(0, 4, 8, 4), Background = Brushes.Transparent, Tag = slide };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(26) });
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            var badges = new StackPanel { VerticalAlignment = VerticalAlignment.Top, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 0, 5, 0) };
            badges.Children.Add(new TextBlock { Text = number.ToString(), FontSize = 12, Foreground = Ribbon.Muted, HorizontalAlignment = HorizontalAlignment.Right, TextDecorations = hidden ? TextDecorations.Strikethrough : null });
            if (hidden) badges.Children.Add(new TextBlock { Text = "\uED1A", FontFamily = Ribbon.Icons, FontSize = 11, Foreground = Ribbon.Muted, HorizontalAlignment = HorizontalAlignment.Right, ToolTip = "Gizli slayt: gösteride atlanır" });
            var slideXml = _doc.SlideRoot(slide);
            // Zamanlama (p:timing) ya da geçiş varsa küçük bir rozet gösterilir.
            if (slideXml.Element(Ooxml.P + "timing") is not null || !SlideTransition.Read(slideXml).IsNone)
                badges.Children.Add(new TextBlock { Text = "\uE735", FontFamily = Ribbon.Icons, FontSize = 10, Foreground = Ribbon.Muted, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 2, 0, 0), ToolTip = "Bu slaytta geçiş ya da animasyon var" });
            grid.Children.Add(badges);
            var thumb = new Image { Width = ThumbWidth, Height = height, Stretch = Stretch.Uniform, Opacity = hidden ? .45 : 1 };
            // Uses a cached thumbnail when there is one; otherwise the image stays empty until
            // RenderNext fills it.
            if (_thumbs.TryGetValue(slide, out var bitmap)) thumb.Source = bitmap;
            var frame = new Border { BorderThickness = new Thickness(2), BorderBrush = Brushes.Transparent, Background = Brushes.White, Child = thumb, HorizontalAlignment = HorizontalAlignment.Left, CornerRadius = new CornerRadius(2) };
            Grid.SetColumn(frame, 1);
            grid.Children.Add(frame);
            // Registers the image and frame so that QueueRender and UpdateHighlights can reach
            // them.
            _imageOf[slide] = thumb; _frameOf[slide] = frame;

            grid.MouseLeftButtonDown += (_, e) => OnItemDown(slide, e);
            grid.MouseMove += (_, e) => OnItemMove(slide, e);
            grid.MouseRightButtonUp += (_, e) =>
            {
                // Sağ tık seçim dışındaki bir öğedeyse önce o öğe geçerli yapılır.
                if (!_selected.Contains(slide) && !ReferenceEquals(Current, slide)) SetCurrent(slide, true);
                // The menu is rebuilt on each right click, so the hide/show label matches the
                // slide's state at that moment.
                grid.ContextMenu = ItemMenu(slide);
            };
            return grid;
        }

        /// <summary>
        /// Every entry raises Command with its key and the clicked slide; the list itself never
        /// edits the document.
        /// </summary>
        private ContextMenu ItemMenu(SlidePart slide)
        {
            bool hidden = _doc!.IsHidden(slide);
            return new ContextMenu
            {
                Items =
                {
                    Ribbon.Item("Yeni slayt", () => Command?.Invoke("yeni", slide), "\uE710", "Ctrl+M"),
                    Ribbon.Item("Slaydı çoğalt", () => Command?.Invoke("cogalt", slide), "\uE8C8", "Ctrl+D"),
                    Ribbon.Item("Slaydı sil", () => Command?.Invoke("sil", slide), "\uE74D", "Delete"),
                    new Separator(),
                    Ribbon.Item("Kes", () => Command?.Invoke("kes", slide), "\uE8C6"),
                    Ribbon.Item("Kopyala", () => Command?.Invoke("kopyala", slide), "\uE8C8"),
                    Ribbon.Item("Yapıştır", () => Command?.Invoke("yapistir", slide), "\uE77F"),
                    new Separator(),
                    Ribbon.Item(hidden ? "Slaydı göster" : "Slaydı gizle", () => Command?.Invoke("gizle", slide), "\uED1A"),
                    Ribbon.Item("Bölüm ekle…", () => Command?.Invoke("bolum", slide)),
                    Ribbon.Item("Düzen ▸", () => Command?.Invoke("duzen", slide))
                }
            };
        }

        // ——— geçerli slayt: yalnızca sınır ve seçim vurgusu değişir, öğe görünür kaydırılır ———
        public void SetCurrent(SlidePart slide, bool notify = false)
        {
            // With Ctrl or Shift held, the multi-selection is kept; otherwise it is cleared,
            // leaving only the new current slide. Borders are then repainted, the row is scrolled
            // into view and, if asked, listeners are notified.
            Current = slide;
            if (!(Keyboard.Modifiers.HasFlag(ModifierKeys.Control) || Keyboard.Modifiers.HasFlag(ModifierKeys.Shift))) _selected.Clear();
            UpdateHighlights();
            if (_frameOf.TryGetValue(slide, out var frame)) frame.BringIntoView();
            if (notify) CurrentChanged?.Invoke(slide);
        }

        // ——— öğe üzerinde basma: tek/Ctrl/Shift seçim, tek ya da birden çok sürükle ———
        private void OnItemDown(SlidePart slide, MouseButtonEventArgs e)
        {
            // Focus is taken so that later key presses reach OnKeyDown.
            Focus();
            var mods = Keyboard.Modifiers;
            if (mods.HasFlag(ModifierKeys.Control))
            {
                // The first Ctrl-click seeds the selection with the current slide, so both it and
                // the clicked slide end up selected; later Ctrl-clicks toggle single slides.
                if (_selected.Count == 0 && Current is not null) _selected.Add(Current);
                if (!_selected.Remove(slide)) _selected.Add(slide);
            }
            else if (mods.HasFlag(ModifierKeys.Shift) && Current is not null)
            {
                // Shift selects the inclusive range between the current and the clicked slide; for
                // example, current index 4 and clicked index 1 give GetRange(1, 4), indexes 1 to
                // 4.
                int a = _order.IndexOf(Current), b = _order.IndexOf(slide);
                _selected.Clear();
                _selected.AddRange(_order.GetRange(Math.Min(a, b), Math.Abs(a - b) + 1));
            }
            else if (!_selected.Contains(slide)) _selected.Clear();
            Current = slide;
            UpdateHighlights();
            CurrentChanged?.Invoke(slide);
            // The press point is recorded here, and OnItemMove starts a drag only if the pointer
            // then moves far enough with the button still down.
            _dragStart = e.GetPosition(this);
            _dragCandidate = slide;
        }

        private void OnItemMove(SlidePart slide, MouseEventArgs e)
        {
            if (e.LeftButton != MouseButtonState.Pressed || !ReferenceEquals(_dragCandidate, slide)) return;
            // Movement of less than 8 units from the press point is treated as part of a click.
            if ((e.GetPosition(this) - _dragStart).Length < 8) return;
            // Clearing the candidate ensures that one press starts at most one drag.
            _dragCandidate = null;
            // ÇOKLU SÜRÜKLEME: seçili tüm slaytlar taşınır; basılan öğe seçili değilse yalnızca o.
            IReadOnlyList<SlidePart> drag = SelectedSlides.Contains(slide) ? SelectedSlides : [slide];
            // DoDragDrop blocks until the drag ends, so the marker removal below runs after OnDrop
            // or after a cancelled drag.
            DragDrop.DoDragDrop(this, new DataObject("ZenmetixSlaytlar", drag.ToList()), DragDropEffects.Move);
            _stack.Children.Remove(_dropMarker);
        }

        /// <summary>
        /// Returns the index of the slide a drop lands before: the first row whose vertical
        /// midpoint lies below the pointer, or the position after the last row passed. A pointer
        /// below the midpoint of slide 3 and above that of slide 4 gives index 3.
        /// </summary>
        private int DropIndex(DragEventArgs e)
        {
            var point = e.GetPosition(_stack);
            int index = 0;
            foreach (var fe in _stack.Children.OfType<FrameworkElement>())
            {
                if (fe.Tag is not SlidePart slide) continue;   // bölüm başlığının Tag'i yok
                double top = fe.TranslatePoint(new Point(), _stack).Y;
                if (point.Y < top + fe.ActualHeight / 2) return _order.IndexOf(slide);
                index = _order.IndexOf(slide) + 1;
            }
            // Below every row this is one past the last visible slide; with no rows it is 0.
            return index;
        }

        private readonly Border _dropMarker;
        private void OnDragOver(object sender, DragEventArgs e)
        {
            // Only data placed by OnItemMove under this format is accepted; anything else shows no
            // drop effect.
            if (!e.Data.GetDataPresent("ZenmetixSlaytlar")) { e.Effects = DragDropEffects.None; return; }
            e.Effects = DragDropEffects.Move;
            int index = DropIndex(e);
            _stack.Children.Remove(_dropMarker);
            // Listede BÖLÜM BAŞLIKLARI var; işaretleyici hedef slaydın öğesinin önüne konur
            var target = index < _order.Count ? _stack.Children.OfType<FrameworkElement>().FirstOrDefault(c => ReferenceEquals(c.Tag, _order[index])) : null;
            // Past the last slide the marker goes at the end of the panel, after any trailing
            // empty section headers.
            int at = target is null ? _stack.Children.Count : _stack.Children.IndexOf(target);
            _stack.Children.Insert(at, _dropMarker);
            // Kenara gelince liste yukarı / aşağı kayar
            double y = e.GetPosition(this).Y;
            // Within 30 units of the top or bottom edge, each drag-over event scrolls the list by
            // 12 units.
            if (y < 30) ScrollToVerticalOffset(VerticalOffset - 12);
            else if (y > ActualHeight - 30) ScrollToVerticalOffset(VerticalOffset + 12);
            e.Handled = true;
        }

        private void OnDrop(object sender, DragEventArgs e)
        {
            _stack.Children.Remove(_dropMarker);
            // Other payloads are ignored; only the list built in OnItemMove is handled.
            if (e.Data.GetData("ZenmetixSlaytlar") is not List<SlidePart> drag) return;
            int index = DropIndex(e);
            // Hedeften önce duran taşınan slaytlar çıkınca ekleme yeri o kadar geri kayar
            int insert = index - drag.Count(m => _order.IndexOf(m) < index);
            // The list does not reorder itself; the owner receives the slides and the adjusted
            // index.
            MoveRequested?.Invoke(drag, insert);
        }

        // ——— kenar rengiyle geçerli / seçili vurgusu ———
        private void UpdateHighlights()
        {
            // Only slides that have a row are painted, and the current border wins over the
            // selected one.
            foreach (var (slide, frame) in _frameOf)
            {
                bool current = ReferenceEquals(slide, Current), selected = _selected.Contains(slide);
                frame.BorderBrush = current ? Ribbon.Accent : selected ? Ribbon.Frozen(Color.FromRgb(0xF2, 0xA8, 0x8F)) : Ribbon.Frozen(Color.FromRgb(0xD5, 0xD8, 0xDE));
            }
        }

        // ——— tuş gezintisi ———
        private void OnKeyDown(object sender, KeyEventArgs e)
        {
            // Keys do nothing while there is no current slide.
            if (Current is null) return;
            int current = _order.IndexOf(Current);
            switch (e.Key)
            {
                // Delete and Backspace raise the command for Current alone, not for the
                // multi-selection.
                case Key.Delete or Key.Back:
                    Command?.Invoke("sil", Current); e.Handled = true; break;
                // The when guards stop at the ends: on the first slide Up stays unhandled, and
                // Down does the same on the last slide.
                case Key.Up or Key.PageUp when current > 0:
                    SetCurrent(_order[current - 1], true); e.Handled = true; break;
                case Key.Down or Key.PageDown when current < _order.Count - 1:
                    SetCurrent(_order[current + 1], true); e.Handled = true; break;
                case Key.Home:
                    SetCurrent(_order[0], true); e.Handled = true; break;
                case Key.End:
                    SetCurrent(_order[^1], true); e.Handled = true; break;
                case Key.Enter:
                    Command?.Invoke("yeni", Current); e.Handled = true; break;
                case Key.A when Keyboard.Modifiers == ModifierKeys.Control:
                    // Ctrl+A selects every slide in order, including those inside collapsed
                    // sections.
                    _selected.Clear(); _selected.AddRange(_order); UpdateHighlights(); e.Handled = true; break;
            }
        }

        // Dışarıdan değişen parça: yalnız o slayt ya da ona dayanan tüm küçük resimler yeniden çizilir.
        public void Invalidate(OpenXmlPart part)
        {
            // A changed slide loses its thumbnail and is marked stale, so Update's fast path
            // rebuilds its row.
            if (part is SlidePart slide) { _thumbs.Remove(slide); _stale.Add(slide); }
            else if (part is SlideLayoutPart or SlideMasterPart or ThemePart) _thumbs.Clear();        // düzen/ana/tema değişince tüm küçük resimler bayatlar
            else if (part is PresentationPart) return;                                                // sunum parçası: yeniden çizim gerekmez
            else if (part is NotesSlidePart) return;                                                  // notlar çizilmez
            // Queues again every displayed slide that now lacks a thumbnail.
            QueueRender();
        }

        /// <summary>
        /// For a document that is not shown, only its cache entries are dropped; its rows are
        /// recreated when it is loaded again.
        /// </summary>
        public void Invalidate(PptxDocument doc, OpenXmlPart part)
        {
            if (ReferenceEquals(doc, _doc)) { Invalidate(part); return; }
            if (!_thumbsByDoc.TryGetValue(doc, out var cache)) return;   // hiç açılmamış ⇒ ilk açılışta zaten taze üretilir
            if (part is SlidePart slide) { cache.Remove(slide); return; }
            if (part is SlideLayoutPart or SlideMasterPart or ThemePart) cache.Clear();
        }
        private void QueueRender()
        {
            // The queue is rebuilt from scratch on each call, so slides that vanished or were
            // rendered in the meantime are not queued twice.
            _renderQueue.Clear();
            // Example: with five slides and the current one at index 2, slides are queued in the
            // number order 3, 4, 5, 1, 2.
            int pivot = Current is null ? 0 : Math.Max(0, _order.IndexOf(Current));
            // Geçerli slayttan başlanır, sona gelince baştan devam edilir
            foreach (var slide in _order.Skip(pivot).Concat(_order.Take(pivot)))
                if (!_thumbs.ContainsKey(slide) && _imageOf.ContainsKey(slide)) _renderQueue.Enqueue(slide);
            // Önbellekte olan küçük resimler hemen yerine konur
            foreach (var (slide, image) in _imageOf)
                if (_thumbs.TryGetValue(slide, out var reused)) image.Source = reused;
            // Background priority lets input and layout run between thumbnails.
            if (!_rendering && _renderQueue.Count > 0) { _rendering = true; Dispatcher.BeginInvoke(RenderNext, System.Windows.Threading.DispatcherPriority.Background); }
        }
        private void RenderNext()
        {
            // An empty queue or an unloaded document ends the chain and clears the flag, so the
            // next QueueRender can start a new chain.
            if (_doc is null || _renderQueue.Count == 0) { _rendering = false; return; }
            var slide = _renderQueue.Dequeue();
            int number = _order.IndexOf(slide) + 1;
            // Skips slides removed since they were queued and slides that were already rendered.
            if (number > 0 && !_thumbs.ContainsKey(slide))
            {
                // Renders at 352 units, twice the display width, and the Image scales it down. A
                // slide that throws one of the caught exception types stays without a thumbnail,
                // and the chain moves on.
                try { var b = Thumbnail(_doc, _images, slide, number, 352); _thumbs[slide] = b; if (_imageOf.TryGetValue(slide, out var image)) image.Source = b; }
                catch (Exception ex) when (ex is InvalidOperationException or ArgumentException or System.Xml.XmlException) { }
            }
            // Each call schedules the next one, so thumbnails are produced one per dispatcher turn
            // until the queue is empty.
            Dispatcher.BeginInvoke(RenderNext, System.Windows.Threading.DispatcherPriority.Background);
        }

        /// <summary>Slaydı çizip verilen genişlikte küçük resme dönüştürür.</summary>
        public static BitmapSource Thumbnail(PptxDocument doc, ImageCache images, OpenXmlPart sheet, int number, double width) =>
            Snapshot(SlideRenderer.Render(RenderContext.For(doc, images, sheet, number)), doc.SlideSize, width);

        /// <summary>Kanvası ölçekleyip donmuş bir bitmap olarak çizer.</summary>
        public static BitmapSource Snapshot(FrameworkElement canvas, Size size, double width)
        {
            // Example: a 960×540 slide drawn at width 352 gives a scale of about 0.367 and a
            // 352×198 pixel bitmap at 96 DPI.
            double scale = width / size.Width;
            var view = new Viewbox { Child = canvas, Width = size.Width * scale, Height = size.Height * scale, Stretch = Stretch.Uniform };
            // The Viewbox is not in any window, so measure, arrange and layout must be run by hand
            // before it can be rendered.
            view.Measure(new Size(view.Width, view.Height));
            view.Arrange(new Rect(0, 0, view.Width, view.Height));
            view.UpdateLayout();
            var target = new RenderTargetBitmap((int)Math.Round(view.Width), (int)Math.Round(view.Height), 96, 96, PixelFormats.Pbgra32);
            target.Render(view);
            // Freezing makes the bitmap read-only, so it can be cached and shown in several
            // images.
            target.Freeze();
            // Detaching the child leaves the canvas without a parent, so it can be placed in
            // another container later.
            view.Child = null;
            return target;
        }
    }
}
