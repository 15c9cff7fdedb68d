/*
 * Runs the chart ribbon commands, keeps the animation pane and ribbon fields in step with the
 * current selection, and routes clipboard and undo/redo commands. Chart commands find the first
 * selected chart frame and its chart part, then make each change inside a named Doc.Edit call
 * scoped to that part and slide. Inserting a chart reuses the bounds of an empty content
 * placeholder when one exists and then opens the data dialog on the new frame. Clipboard commands
 * go to an active text editing session first, then choose between slides and shapes by list focus
 * and selection.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Xml.Linq;
using DocumentFormat.OpenXml.Packaging;
using P = Zenmetix.App.Modules.Presentation.Model.ShapeOps;
using Zenmetix.App.Modules.Presentation.Model;
using Zenmetix.App.Modules.Presentation.Render;
using Color = System.Windows.Media.Color;
using Canvas = System.Windows.Controls.Canvas;
using MenuItem = System.Windows.Controls.MenuItem;
using Point = System.Windows.Point;
using Rectangle = System.Windows.Shapes.Rectangle;

namespace Zenmetix.App.Modules.Presentation.Editor;

public sealed partial class PresentationView : DockPanel
{
    /// <summary>
    /// Null when there is no active tab; most commands below return early in that case.
    /// </summary>
    PptxDocument? Doc => Active?.Document;
    bool SlidesFocused => _slides.IsKeyboardFocusWithin;

    void UpdateAnimationState()
    {
        if (_animationPane is null || Doc is null || _editor.Slide is null) return;

        UpdateChartState();
        RefreshDesignPane(force: false);
        var effects = CurrentEffects();
        // Maps shape ids to names; grouping first keeps the first drawable's name when several
        // share an id, so ToDictionary cannot throw on duplicate keys.
        var names = Ooxml.Drawables(P.Tree(Doc.SlideRoot(_editor.Slide)))
            .GroupBy(s => (uint)P.Id(s)).ToDictionary(g => g.Key, g => P.Name(g.First()));
        // The pane is not reloaded while _updatingPane is set; the ribbon fields below are still
        // refreshed.
        if (!_updatingPane)
        {
            HashSet<uint> ids = _editor.Selection.Select(s => (uint)P.Id(s)).ToHashSet();
            // Keeps pane rows that are still in range and whose effect targets a selected shape.
            // If none survive, every effect of the selected shapes is chosen instead: effects on
            // shapes [A, B, A] with A selected and row 1 previously chosen gives rows 0 and 2.
            var selected = _animationPane.SelectedIndices.Where(i => i < effects.Count && ids.Contains(effects[i].ShapeId)).ToList();
            if (selected.Count == 0)
                selected = effects.Select((e, i) => (e, i)).Where(x => ids.Contains(x.e.ShapeId)).Select(x => x.i).ToList();
            // Ids with no name fall back to a label built from the id.
            _animationPane.Load(effects,
                id => names.GetValueOrDefault(id) ?? $"Şekil {id}",
                selected);
        }
        var selection = SelectedEffects();
        // The flag is raised while fields are set from code and cleared in finally, so it is reset
        // even if a step throws.
        _updatingRibbon = true;
        try
        {
            foreach (var control in _needsAnimation) control.IsEnabled = selection.Count > 0;
            if (selection.Count > 0)
            {
                // Only the first selected effect fills the fields; "with" maps to index 1, "after"
                // to 2, and any other start value to 0.
                _animStart!.SelectedIndex = selection[0].Start switch { "with" => 1, "after" => 2, _ => 0 };
                _animDuration!.Text = Seconds(selection[0].Duration);
                _animDelay!.Text = Seconds(selection[0].Delay);
            }
            else { _animStart!.SelectedIndex = -1; _animDuration!.Text = _animDelay!.Text = ""; }
            UpdateTransitionState();
        }
        finally { _updatingRibbon = false; }
        // Adorners are redrawn only while the animation tab is showing.
        if (IsAnimationTab) _editor.RedrawAdorners();
    }

    UIElement ChartGroup()
    {
        // Adds the button to _needsChart and returns it, so registration can wrap each control
        // inline.
        Button Needs(Button b) { _needsChart.Add(b); return b; }

        // The large and small buttons have empty click actions; their attached menus carry the
        // commands.
        return Ribbon.Group("Grafik",
            Ribbon.Menu(Ribbon.Large(ChartIcon(), "Grafik", "Grafik ekle: sütun, çubuk, çizgi, pasta…", () => { }), ChartInsertMenu),
            Ribbon.Column(
                Needs(Ribbon.Small("\uE70F", "Verileri düzenle", "Seçili grafiğin verilerini düzenle (grafiğe çift tıklayın)",
                    () => EditChartData())),
                Needs(Ribbon.Menu(Ribbon.Small("\uE9D2", "Grafik türü", "Seçili grafiğin türünü değiştir", () => { }), ChartTypeMenu)),
                Needs(Ribbon.Menu(Ribbon.Small("\uE8A9", "Grafik öğeleri", "Başlık, gösterge, veri etiketleri", () => { }), ChartElementsMenu))));
    }

    static UIElement ChartIcon()
    {
        // Four bottom-aligned bars, 6 units apart, with tops at 24 minus height: the last bar
        // (height 22) sits at left 20, top 2, and uses the accent brush.
        Canvas canvas = new() { Width = 26, Height = 26 };
        double[] heights = [10, 18, 14, 22];
        for (int i = 0; i < heights.Length; i++)
        {
            Rectangle bar = new()
            {
                Width = 4.5, Height = heights[i],
                Fill = i == 3 ? Ribbon.Accent : System.Windows.Media.Brushes.SteelBlue
            };
            Canvas.SetLeft(bar, 2 + i * 6);
            Canvas.SetTop(bar, 24 - heights[i]);
            canvas.Children.Add(bar);
        }
        return canvas;
    }

    ContextMenu ChartInsertMenu()
    {
        ContextMenu menu = new();
        // GroupBy keeps first-appearance order, so submenus follow the order of ChartKind.All.
        foreach (var group in ChartKind.All.GroupBy(k => k.Group))
        {
            MenuItem parent = new() { Header = group.Key };
            foreach (var kind in group)
                parent.Items.Add(Ribbon.Item(kind.Name, () => InsertChart(kind)));
            menu.Items.Add(parent);
        }
        return menu;
    }

    void InsertChart(ChartKind kind)
    {
        if (Doc is null || _editor.Slide is not { } slide) return;
        _editor.EndTextEdit(true);

        // Default bounds start 15% in and 20% down, 70% wide and 70% tall: a 960×540 slide gives
        // (144, 108, 672, 378).
        var size = Doc.SlideSize;
        var bounds = new System.Windows.Rect(size.Width * 0.15, size.Height * 0.2,
            size.Width * 0.7, size.Height * 0.7);

        XElement root = Doc.SlideRoot(slide);
        // Selected shapes are checked before all slide drawables, so a qualifying selected
        // placeholder wins. It must be an sp of type obj or body, have idx above 0 (a missing idx
        // counts as 0 and is rejected) and hold no non-empty a:t text.
        XElement? placeholder = _editor.Selection.Concat(Ooxml.Drawables(P.Tree(root))).FirstOrDefault(s =>
            s.Name.LocalName == "sp" && Placeholders.Ph(s) is { } ph &&
            Placeholders.Type(ph) is "obj" or "body" &&
            Placeholders.Ph(s) is { } p &&
            (Ooxml.AttrInt(p, "idx") ?? 0) > 0 &&
            !s.Descendants(Ooxml.A + "t").Any(t => t.Value.Length > 0));

        if (placeholder is not null)
        {
            // The placeholder's frame is resolved through its inheritance chain at scale 1; an
            // empty result keeps the default bounds.
            RenderContext context = RenderContext.For(Doc, Active!.Images, slide, 1);
            var frame = SlideRenderer.Transform(Placeholders.Chain(placeholder, context)).Item1;
            if (!frame.IsEmpty) bounds = frame;
        }

        XElement? chartFrame = null;
        // Creating the chart and placing it share one edit. The placeholder is replaced in place
        // only if it is still attached to a parent; otherwise the frame is appended to the shape
        // tree.
        Doc.Edit("Grafik ekle", () =>
        {
            chartFrame = Charts.Insert(Doc, slide, kind, bounds);
            if (placeholder is not null && placeholder.Parent is not null)
                placeholder.ReplaceWith(chartFrame);
            else
                P.Tree(root).Add(chartFrame);
        }, slide);
        // The new frame is selected and passed straight to the data dialog so the user fills it in
        // at once.
        if (chartFrame is not null)
        {
            _editor.Select([chartFrame]);
            EditChartData(chartFrame);
        }
    }

    (XElement frame, ChartPart part)? SelectedChart()
    {
        // Null when there is no document or slide, no selected chart frame, or no chart part can
        // be found for that frame.
        if (Doc is not { } doc || _editor.Slide is not { } slide) return null;
        if (_editor.Selection.FirstOrDefault(Charts.IsChart) is not { } frame) return null;
        return Charts.PartOf(slide, frame) is { } part ? (frame, part) : null;
    }

    void EditChart(string name, Action<ChartPart> action)
    {
        // Without a selected chart this does nothing; the action receives the chart part inside
        // the named edit.
        if (Doc is not { } doc || _editor.Slide is not { } slide || SelectedChart() is not { } chart) return;
        doc.Edit(name, () => action(chart.part), chart.part, slide);
    }

    void EditChartData(XElement? frame = null)
    {
        if (Doc is not { } doc || _editor.Slide is not { } slide) return;
        // An explicit frame is used when given; otherwise the selected chart's frame.
        frame ??= SelectedChart()?.frame;
        if (frame is null) return;
        if (Charts.PartOf(slide, frame) is not { } part) return;
        ChartTable table = Charts.Read(doc.Xml(part).Root);
        // The scatter flag, taken from the chart kind's element name, is passed to the dialog.
        bool scatter = ChartKind.Of(doc.Xml(part).Root)?.Element == "scatterChart";
        ChartTable? edited = ChartDataDialog.Show(Window.GetWindow(this)!, table, scatter);
        // A null result means the dialog was cancelled, and nothing is written.
        if (edited is null) return;
        doc.Edit("Grafik verileri", () => Charts.Write(doc, part, edited), part, slide);
    }

    ContextMenu ChartTypeMenu()
    {
        ContextMenu menu = new();
        // The current kind is read when the menu is built, and the item equal to it is checked.
        ChartKind? current = SelectedChart() is { } chart && Doc is { } doc ? ChartKind.Of(doc.Xml(chart.part).Root) : null;
        foreach (var group in ChartKind.All.GroupBy(k => k.Group))
        {
            MenuItem parent = new() { Header = group.Key };
            foreach (var kind in group)
            {
                MenuItem item = Ribbon.Item(kind.Name, () => EditChart("Grafik türü",
                    part => Charts.ChangeKind(Doc!, part, kind)));
                item.IsCheckable = true;
                item.IsChecked = kind == current;
                parent.Items.Add(item);
            }
            menu.Items.Add(parent);
        }
        return menu;
    }

    ContextMenu ChartElementsMenu()
    {
        ContextMenu menu = new();
        if (SelectedChart() is not { } chart || Doc is not { } doc) return menu;
        XElement root = doc.Xml(chart.part).Root;

        // The title is read once when the menu opens. Clicking the item removes an existing title
        // by setting null, or else prompts with a default, and a cancelled or empty answer changes
        // nothing.
        string? title = Charts.Title(root);
        MenuItem titleItem = Ribbon.Item("Grafik başlığı", () =>
        {
            if (title is not null)
                EditChart("Grafik başlığı", part => Charts.SetTitle(doc, part, null));
            else if (Prompt("Grafik başlığı", "Başlık:", "Grafik Başlığı") is { Length: > 0 } text)
                EditChart("Grafik başlığı", part => Charts.SetTitle(doc, part, text));
        });
        titleItem.IsCheckable = true;
        titleItem.IsChecked = title is not null;
        menu.Items.Add(titleItem);
        if (title is not null)
            menu.Items.Add(Ribbon.Item("Başlığı değiştir…", () =>
            {
                if (Prompt("Grafik başlığı", "Başlık:", title) is { Length: > 0 } text)
                    EditChart("Grafik başlığı", part => Charts.SetTitle(doc, part, text));
            }));

        MenuItem legend = new() { Header = "Gösterge" };
        string? position = Charts.LegendPosition(root);
        // A null value stands for no legend; the checked entry is the one whose code equals the
        // current position.
        foreach (var (label, value) in new[] { ("Yok", (string?)null), ("Sağda", "r"), ("Üstte", "t"), ("Solda", "l"), ("Altta", "b") })
        {
            MenuItem item = Ribbon.Item(label, () => EditChart("Gösterge",
                part => Charts.SetLegend(doc, part, value)));
            item.IsCheckable = true;
            item.IsChecked = position == value;
            legend.Items.Add(item);
        }
        menu.Items.Add(legend);

        // Clicking writes the negation of the state read when the menu was built.
        bool labels = Charts.HasDataLabels(root);
        MenuItem labelsItem = Ribbon.Item("Veri etiketleri", () =>
            EditChart("Veri etiketleri", part => Charts.SetDataLabels(doc, part, !labels)));
        labelsItem.IsCheckable = true;
        labelsItem.IsChecked = labels;
        menu.Items.Add(labelsItem);
        return menu;
    }

    /// <summary>
    /// Returns true on success; the listed exception types are shown as a warning box and give
    /// false, while any other exception propagates.
    /// </summary>
    internal bool Run(Action action)
    {
        try { action(); return true; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException
            or ArgumentException or NotSupportedException or System.Xml.XmlException or DocumentFormat.OpenXml.Packaging.OpenXmlPackageException)
        {
            MessageBox.Show(Window.GetWindow(this), ex.Message, "Zenmetix", MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }
    }

    public void Copy()
    {
        if (Doc is null) return;
        // An active text session takes precedence. Otherwise slides are copied when the slide list
        // has focus or no shape is selected, and shapes are copied together with a rendered image
        // of the selection.
        if (_editor.TextSession is { } session) { session.Box.Copy(); return; }
        if (SlidesFocused || _editor.Selection.Count == 0)
        {
            ShapeClipboard.CopySlides(_slides.SelectedSlides, Doc);
            return;
        }
        if (_editor.Slide is { } slide)
            ShapeClipboard.CopyShapes(_editor.Selection, slide, Doc, _editor.SelectionImage());
    }

    public void Cut()
    {
        if (Doc is null) return;
        if (_editor.TextSession is { } session) { session.Box.Cut(); return; }
        // Copies by the same rules, then deletes the same target: the slides or the selected
        // shapes.
        Copy();
        if (SlidesFocused || _editor.Selection.Count == 0) DeleteSlides(); else _editor.DeleteSelection();
    }

    public void Paste()
    {
        if (Doc is null || _editor.Slide is not { } slide) return;
        if (_editor.TextSession is { } session) { session.Box.Paste(); return; }
        // Slides are pasted when the clipboard holds slides and either the slide list has focus or
        // no shapes are held. They go after the current slide, and the last pasted slide is shown.
        if (ShapeClipboard.HasSlides && (SlidesFocused || !ShapeClipboard.HasShapes))
        {
            int at = Doc.IndexOf(slide) + 1;
            var pasted = ShapeClipboard.PasteSlides(Doc, at);
            if (pasted.Count > 0) ShowSlide(pasted[^1]);
        }
        else if (ShapeClipboard.HasShapes)
        {
            // Prepared shapes are added in one editor edit and then selected.
            var pasted = ShapeClipboard.PrepareShapes(slide, Doc);
            _editor.Edit("Yapıştır", () => P.Tree(Doc.SlideRoot(slide)).Add(pasted));
            _editor.Select(pasted);
        }
        else
        {
            // System clipboard fallback: an image first, then files filtered by extension
            // (case-insensitive), then text.
            var (image, files, text) = ShapeClipboard.FromWindows();
            if (image is not null)
            {
                InsertPictures([ShapeClipboard.SaveTemp(image)]);
            }
            else if (files.Length > 0)
            {
                InsertPictures(files.Where(f => Path.GetExtension(f).ToLowerInvariant()
                    is ".png" or ".jpg" or ".jpeg" or ".gif" or ".bmp" or ".tif" or ".tiff" or ".emf" or ".wmf").ToArray());
            }
            else if (!string.IsNullOrWhiteSpace(text))
            {
                var size = Doc.SlideSize;
                // The box spans 20% to 80% of the width at 40% down and 40 units tall. Its default
                // paragraphs are removed and one paragraph is added per line; CRLF is normalised
                // first so "a\r\nb" gives two paragraphs with no trailing \r.
                XElement frame = P.TextBox(Doc.SlideRoot(slide), new Rect(size.Width * 0.2, size.Height * 0.4, size.Width * 0.6, 40), "");
                XElement body = frame.Element(Ooxml.P + "txBody")!;
                body.Elements(Ooxml.A + "p").Remove();
                foreach (string line in text.Replace("\r\n", "\n").Split('\n'))
                    body.Add(P.Paragraph(line));
                _editor.AddShape(frame, "Yapıştır");
            }
        }
    }

    /// <summary>
    /// While text is being edited, undo and redo act on the text box rather than on the document.
    /// </summary>
    public void Undo() { if (_editor.TextSession is { } session) session.Box.Undo(); else Doc?.Undo(); }
    public void Redo() { if (_editor.TextSession is { } session) session.Box.Redo(); else Doc?.Redo(); }
}
