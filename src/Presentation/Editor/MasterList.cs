using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using DocumentFormat.OpenXml.Packaging;
using Zenmetix.App.Modules.Presentation.Model;
using Zenmetix.App.Modules.Presentation.Render;

namespace Zenmetix.App.Modules.Presentation.Editor;

/// <summary>Asıl görünümün sol şeridi: her slayt ana ve altında düzenleri, küçük resimleriyle. Tıklanan öğe düzenlenir.</summary>
public sealed class MasterList : ScrollViewer
{
    private const double MasterWidth = 176, LayoutWidth = 150;
    private readonly StackPanel _stack = new() { Margin = new Thickness(0, 6, 0, 30) };
    private readonly Dictionary<OpenXmlPart, Image> _imageOf = [];
    private readonly Dictionary<OpenXmlPart, Border> _frameOf = [];
    private readonly HashSet<OpenXmlPart> _stale = [];
    private PptxDocument? _doc;
    private ImageCache _images = new();
    private bool _rendering;

    public OpenXmlPart? Current { get; private set; }
    public event Action<OpenXmlPart>? CurrentChanged;

    public MasterList()
    {
        Content = _stack;
        Width = 226;
        VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
        HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled;
        Background = Ribbon.Back;
    }

    /// <summary>Belgenin asıllarını listeler; <paramref name="select"/> yoksa ilk düzen (ya da asıl) seçilir.</summary>
    public void Load(PptxDocument doc, ImageCache images, OpenXmlPart? select)
    {
        _doc = doc;
        _images = images;
        Current = select;
        Rebuild();
    }

    /// <summary>Listeyi yeniden kurar; eklenen/silinen düzenler görünür, bayat küçük resimler yeniden çizilir.</summary>
    public void Rebuild()
    {
        if (_doc is null) return;
        _stack.Children.Clear();
        _imageOf.Clear();
        _frameOf.Clear();
        var masters = MasterOps.Masters(_doc);
        var all = masters.SelectMany(m => m.Layouts.Prepend<OpenXmlPart>(m.Master)).ToList();
        bool changed = Current is null || !all.Contains(Current);
        if (changed) Current = masters.FirstOrDefault().Layouts?.FirstOrDefault() ?? (OpenXmlPart?)masters.FirstOrDefault().Master;
        int number = 1;
        foreach (var (master, layouts) in masters)
        {
            _stack.Children.Add(Item(master, $"{number++}", MasterWidth, 10));
            foreach (var layout in layouts)
                _stack.Children.Add(Item(layout, "", LayoutWidth, 36));
        }
        foreach (var part in all) _stale.Add(part);
        Highlight();
        RenderLater();
        if (changed && Current is { } first) CurrentChanged?.Invoke(first);
    }

    /// <summary>Değişen parçanın küçük resmini yeniler; bir asıl değişince düzenleri de ondan etkilenir.</summary>
    public void Invalidate(OpenXmlPart part)
    {
        if (_doc is null) return;
        if (part is SlideMasterPart master)
            foreach (var layout in master.SlideLayoutParts) _stale.Add(layout);
        _stale.Add(part);
        RenderLater();
    }

    private Border Item(OpenXmlPart part, string number, double width, double indent)
    {
        var size = _doc!.SlideSize;
        var image = new Image { Width = width, Height = width * size.Height / size.Width, Stretch = Stretch.Fill };
        _imageOf[part] = image;
        var frame = new Border
        {
            Child = image,
            BorderThickness = new Thickness(2),
            BorderBrush = Brushes.Transparent,
            Background = Brushes.White,
            Cursor = Cursors.Hand,
            ToolTip = MasterOps.Name(_doc, part),
        };
        _frameOf[part] = frame;
        var row = new DockPanel { Margin = new Thickness(indent - (number.Length > 0 ? 10 : 0), 4, 8, 4) };
        row.Children.Add(new TextBlock { Text = number, Width = 14, Foreground = Ribbon.Muted, VerticalAlignment = VerticalAlignment.Top });
        row.Children.Add(frame);
        var item = new Border { Child = row, Background = Brushes.Transparent };
        item.MouseLeftButtonDown += (_, e) =>
        {
            e.Handled = true;
            if (ReferenceEquals(Current, part)) return;
            Current = part;
            Highlight();
            CurrentChanged?.Invoke(part);
        };
        return item;
    }

    private void Highlight()
    {
        foreach (var (part, frame) in _frameOf)
            frame.BorderBrush = ReferenceEquals(part, Current) ? Ribbon.Accent : Ribbon.Line;
    }

    /// <summary>Küçük resimler arka planda teker teker çizilir, arayüz donmaz.</summary>
    private void RenderLater()
    {
        if (_rendering) return;
        _rendering = true;
        Dispatcher.BeginInvoke(RenderNext, System.Windows.Threading.DispatcherPriority.Background);
    }

    private void RenderNext()
    {
        var part = _stale.FirstOrDefault(p => _imageOf.ContainsKey(p));
        if (_doc is null || part is null) { _stale.Clear(); _rendering = false; return; }
        _stale.Remove(part);
        var image = _imageOf[part];
        try { image.Source = SlideList.Thumbnail(_doc, _images, part, 1, image.Width * 1.5); }
        catch (Exception ex) when (ex is InvalidOperationException or ArgumentException or System.Xml.XmlException) { image.Source = null; }
        Dispatcher.BeginInvoke(RenderNext, System.Windows.Threading.DispatcherPriority.Background);
    }
}
