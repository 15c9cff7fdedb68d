/*
 * Builds a two-column start screen. The left column holds an open button, a return button and the
 * recently opened files. The right column is a template gallery grouped by origin. Refresh
 * rebuilds both columns on every call. Cards without a cached thumbnail go into a queue, and
 * RenderNext works through that queue one entry per Background-priority dispatcher callback, so
 * the window stays responsive while previews load. Thumbnails live in a static cache shared by
 * every instance and kept across refreshes. Dropped files and clicked recent entries are passed to
 * the module's OpenFile.
 */
using System.Xml.Linq;
using System.IO;
using System.IO.Compression;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;
using Zenmetix.App.Modules;
using Zenmetix.App.Modules.Presentation.Model;
using Zenmetix.App.Modules.Presentation.Render;

namespace Zenmetix.App.Modules.Presentation.Editor;

public sealed class StartScreen : Grid
{
    readonly PresentationView _view;
    readonly StackPanel _recent = new StackPanel();
    readonly StackPanel _gallery = new StackPanel { Margin = new Thickness(28, 20, 28, 30) };
    /// <summary>
    /// Pairs each template entry with the image control waiting for its thumbnail; RenderNext
    /// consumes it front to back.
    /// </summary>
    readonly Queue<(TemplateEntry Entry, Image Image)> _pending = new Queue<(TemplateEntry Entry, Image Image)>();
    /// <summary>
    /// Kept as a field because Refresh toggles its visibility depending on whether a presentation
    /// is active.
    /// </summary>
    readonly Button _back;

    public StartScreen(PresentationView view)
    {
        _view = view;
        Background = Brushes.White;
        ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(280) });
        ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        var left = new StackPanel { Margin = new Thickness(24, 24, 16, 24) };
        left.Children.Add(new TextBlock { Text = "Sunum", FontSize = 26, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 4) });
        left.Children.Add(new TextBlock { Text = "PowerPoint dosyalarını açın, düzenleyin ve sunun.", Foreground = Ribbon.Muted, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 18) });
        var open = new Button
        {
            Content = "  Sunum aç…  ",
            Padding = new Thickness(10, 7, 10, 7),
            HorizontalAlignment = HorizontalAlignment.Left,
            Background = Ribbon.Accent,
            Foreground = Brushes.White,
            BorderThickness = new Thickness(0),
            Cursor = System.Windows.Input.Cursors.Hand,
        };
        open.Click += (_, _) => _view.Module.OpenDialog();
        left.Children.Add(open);
        _back = new Button
        {
            Content = "← Açık sunuma dön",
            Padding = new Thickness(8, 4, 8, 4),
            Margin = new Thickness(0, 10, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Left,
            Background = Brushes.Transparent,
            Cursor = System.Windows.Input.Cursors.Hand,
        };
        _back.Click += (_, _) => _view.CancelStart();
        left.Children.Add(_back);
        left.Children.Add(new TextBlock { Text = "Son açılanlar", FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 26, 0, 6) });
        left.Children.Add(_recent);

        Children.Add(new Border { Background = Ribbon.Back, BorderBrush = Ribbon.Line, BorderThickness = new Thickness(0, 0, 1, 0), Child = new ScrollViewer { Content = left, VerticalScrollBarVisibility = ScrollBarVisibility.Auto } });
        var right = new ScrollViewer { Content = _gallery, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        SetColumn(right, 1);
        Children.Add(right);

        AllowDrop = true;
        // Only file drops yield a string array; any other drag data fails the pattern match and is
        // ignored. Each dropped path is opened in turn.
        Drop += (_, e) =>
        {
            if (e.Data.GetData(DataFormats.FileDrop) is string[] drops)
            {
                foreach (var path in drops)
                    _view.Module.OpenFile(path);
            }
        };
    }

    /// <summary>
    /// Keyed by template file path, or by design Id for built designs without a file. A failed
    /// render stores null here, so that key is not retried until its entry is removed.
    /// </summary>
    static readonly Dictionary<string, System.Windows.Media.Imaging.BitmapSource> Thumbnails = new Dictionary<string, System.Windows.Media.Imaging.BitmapSource>();

    public void Refresh()
    {
        // Collapsed rather than hidden, so the recent list moves up when no presentation is open.
        _back.Visibility = _view.Active == null ? Visibility.Collapsed : Visibility.Visible;
        _recent.Children.Clear();
        var files = RecentFiles.List();
        // With no recent files, the placeholder is added and the loop below runs zero times.
        if (files.Count == 0)
            _recent.Children.Add(new TextBlock { Text = "Henüz yok.", Foreground = Ribbon.Muted });
        foreach (var path in files)
        {
            var row = new StackPanel { Margin = new Thickness(0, 3, 0, 3), Cursor = System.Windows.Input.Cursors.Hand, Background = Brushes.Transparent, ToolTip = path };
            row.Children.Add(new TextBlock { Text = Path.GetFileNameWithoutExtension(path), FontWeight = FontWeights.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis });
            row.Children.Add(new TextBlock { Text = Path.GetDirectoryName(path), FontSize = 11, Foreground = Ribbon.Muted, TextTrimming = TextTrimming.CharacterEllipsis });
            // Each foreach iteration gets its own path variable, so every row opens its own file.
            row.MouseLeftButtonUp += (_, _) => _view.Module.OpenFile(path);
            _recent.Children.Add(row);
        }

        // Both are cleared together so queued images from the discarded gallery are never filled
        // in.
        _gallery.Children.Clear();
        _pending.Clear();
        var all = Templates.All();
        // GroupBy keeps groups in the order their first entry appears in Templates.All.
        foreach (var group in all.GroupBy(t => t.Group))
        {
            var header = new DockPanel { Margin = new Thickness(0, 12, 0, 8) };
            var label = new TextBlock
            {
                Text = group.Key == "Zenmetix" ? "Zenmetix tasarımları" : group.Key == "Şablonlarım" ? "Şablonlarım" : "Office şablonları",
                FontSize = 18,
                FontWeight = FontWeights.SemiBold,
            };
            header.Children.Add(label);
            _gallery.Children.Add(header);
            var wrap = new WrapPanel();
            foreach (var entry in group)
                wrap.Children.Add(Card(entry));
            // The add card is appended only after the Zenmetix group, so it does not appear if
            // that group has no entries.
            if (group.Key == "Zenmetix")
                wrap.Children.Add(AddTemplateCard());
            _gallery.Children.Add(wrap);
        }
        // Shown below the gallery as a hint whenever no user templates exist.
        if (!all.Any(t => t.Group == "Şablonlarım"))
        {
            _gallery.Children.Add(new TextBlock { Text = "Kendi şirket şablonunuzu eklemek için \"Şablon ekle\"ye tıklayın (.potx ya da .pptx). Açık bir sunumu da Dosya → \"Şablon olarak kaydet\" ile buraya ekleyebilirsiniz.", Foreground = Ribbon.Muted, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 12, 0, 0) });
        }
        // Allows only one RenderNext chain at a time. A chain that is already running picks up the
        // newly queued cards because the queue is shared. For example, two quick Refresh calls
        // start only one chain.
        if (!_rendering)
        {
            _rendering = true;
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new Action(RenderNext));
        }
    }

    FrameworkElement Card(TemplateEntry entry)
    {
        var image = new Image { Width = 224, Height = 126, Stretch = System.Windows.Media.Stretch.UniformToFill };
        // File takes precedence, which keeps this key identical to the one RenderNext computes and
        // the one template removal evicts.
        var key = entry.File ?? entry.Design!.Id;
        // A cached null also counts as found, so a card whose render failed keeps an empty image
        // and is not queued again.
        if (Thumbnails.TryGetValue(key, out var ready))
            image.Source = ready;
        else
            _pending.Enqueue((entry, image));

        var column = new StackPanel();
        column.Children.Add(new Border { Child = image, BorderBrush = Ribbon.Line, BorderThickness = new Thickness(1), Background = Ribbon.Back });
        column.Children.Add(new TextBlock { Text = entry.Name, Margin = new Thickness(2, 6, 2, 0), TextTrimming = TextTrimming.CharacterEllipsis, MaxWidth = 224 });
        var design = entry.Design;
        if (design != null)
        {
            column.Children.Add(new TextBlock { Text = design.Description, FontSize = 11, Foreground = Ribbon.Muted, Margin = new Thickness(2, 1, 2, 0), TextTrimming = TextTrimming.CharacterEllipsis, MaxWidth = 224 });
        }
        // The tooltip shows the file path when there is one, otherwise the design description.
        var card = new Border { Child = column, Margin = new Thickness(0, 0, 18, 18), Padding = new Thickness(6), CornerRadius = new CornerRadius(6), Cursor = System.Windows.Input.Cursors.Hand, Background = Brushes.Transparent, ToolTip = entry.File ?? entry.Design?.Description };
        card.MouseEnter += (_, _) => card.Background = Ribbon.Hover;
        card.MouseLeave += (_, _) => card.Background = Brushes.Transparent;
        card.MouseLeftButtonUp += (_, _) => _view.Module.NewFromTemplate(entry);
        // Only user templates offer removal; built-in designs and Office templates have no context
        // menu.
        if (entry.Group == "Şablonlarım")
        {
            card.ContextMenu = new ContextMenu
            {
                Items =
                {
                    Ribbon.Item("Şablonu kaldır", () =>
                    {
                        // An IOException during deletion is swallowed, and the cache eviction and
                        // rebuild still run; other exception types propagate.
                        try { File.Delete(entry.File!); } catch (IOException) { }
                        Thumbnails.Remove(entry.File!);
                        Refresh();
                    }),
                },
            };
        }
        return card;
    }

    FrameworkElement AddTemplateCard()
    {
        var box = new Border
        {
            Width = 224,
            Height = 126,
            BorderBrush = Ribbon.Line,
            BorderThickness = new Thickness(1),
            Background = Ribbon.Back,
            Child = new TextBlock { Text = "+  Şablon ekle…", FontSize = 15, Foreground = Ribbon.Muted, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center },
        };
        var column = new StackPanel();
        column.Children.Add(box);
        column.Children.Add(new TextBlock { Text = "Kendi şablonunuz (.potx / .pptx)", Margin = new Thickness(2, 6, 2, 0), Foreground = Ribbon.Muted });
        var card = new Border { Child = column, Margin = new Thickness(0, 0, 18, 18), Padding = new Thickness(6), Cursor = System.Windows.Input.Cursors.Hand, Background = Brushes.Transparent };
        card.MouseLeftButtonUp += (_, _) =>
        {
            var dialog = new OpenFileDialog { Title = "Şablon ekle", Filter = "PowerPoint şablonu ya da sunumu|*.potx;*.pptx" };
            // ShowDialog returns a nullable bool, so cancelling or closing the dialog, which gives
            // false or null, adds nothing.
            if (dialog.ShowDialog(Window.GetWindow(this)) == true)
            {
                // The add goes through the view's Run, and the gallery is then rebuilt so the new
                // template appears under its group.
                _view.Run(() => Templates.AddUserTemplate(dialog.FileName));
                Refresh();
            }
        };
        return card;
    }

    bool _rendering;

    /// <summary>
    /// Handles one queued card per call and then reschedules itself at Background priority, so
    /// input and layout are processed between thumbnails. An empty queue ends the chain and clears
    /// the flag so the next Refresh can start a new one.
    /// </summary>
    void RenderNext()
    {
        if (_pending.Count == 0)
        {
            _rendering = false;
            return;
        }

        var (entry, image) = _pending.Dequeue();
        var key = entry.File ?? entry.Design!.Id;
        // The cache is checked again because the same key can be queued more than once, for
        // example after a refresh while an earlier entry was still pending. The first render fills
        // the cache and later ones reuse it.
        if (!Thumbnails.TryGetValue(key, out var source))
        {
            source = Render(entry);
            Thumbnails[key] = source;
        }
        image.Source = source;
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new Action(RenderNext));
    }

    /// <summary>
    /// Prefers the JPEG preview stored inside the package. Without one, it builds the document and
    /// renders its first slide. It returns null for an empty document or any of the listed read
    /// failures.
    /// </summary>
    static System.Windows.Media.Imaging.BitmapSource? Render(TemplateEntry entry)
    {
        try
        {
            // A real PowerPoint saves its own rendering next to the slides; use it.
            // It is exactly the look the template was drawn with.
            if (entry.File != null)
            {
                using var archive = ZipFile.OpenRead(entry.File);
                var entryFile = archive.GetEntry("docProps/thumbnail.jpeg");
                if (entryFile != null)
                {
                    using var stream = entryFile.Open();
                    // The bytes are copied into memory and decoded with OnLoad because the zip
                    // entry stream and the archive are disposed when the method returns. Freeze
                    // makes the bitmap immutable so it can be cached and shared.
                    var buffer = new MemoryStream();
                    stream.CopyTo(buffer);
                    buffer.Position = 0;
                    var frame = System.Windows.Media.Imaging.BitmapFrame.Create(buffer, System.Windows.Media.Imaging.BitmapCreateOptions.None, System.Windows.Media.Imaging.BitmapCacheOption.OnLoad);
                    frame.Freeze();
                    return frame;
                }
            }

            // Fallback for design entries and for packages that carry no stored preview.
            using var document = Templates.Create(entry);
            if (document.Slides.Count == 0)
                return null;
            var part = document.Slides[0].Part;

            // A built design already has its title placeholder; fill it so the
            // thumbnail shows a real slide instead of the layout's placeholder text.
            if (entry.Design != null)
            {
                // Collects the drawables on the first slide that have a text body. Only the first
                // two are filled: the first with the design name, the second with its description.
                var texts = Ooxml.Drawables(ShapeOps.Tree(document.SlideRoot(part)))
                    .Where(s => s.Element(Ooxml.P + "txBody") != null).ToList();
                for (int i = 0; i < texts.Count && i < 2; i++)
                {
                    var body = texts[i].Element(Ooxml.P + "txBody")!;
                    // Existing paragraphs are removed first so the new text replaces the
                    // placeholder prompt instead of being appended after it.
                    body.Elements(Ooxml.A + "p").Remove();
                    body.Add(ShapeOps.Paragraph(i == 0 ? entry.Design.Name : entry.Design.Description));
                }
            }
            return SlideList.Thumbnail(document, new ImageCache(), part, 1, 448);
        }
        catch (Exception exception) when (exception is IOException or InvalidDataException or InvalidOperationException or ArgumentException or DocumentFormat.OpenXml.Packaging.OpenXmlPackageException or System.Xml.XmlException)
        {
            // Unreadable or malformed templates get no thumbnail. Exceptions outside this list
            // propagate out of RenderNext.
            return null;
        }
    }
}
