/*
 * Handles slide-level commands (new, duplicate, delete, hide, sections, layout change, slide
 * clipboard) and ribbon text formatting for the presentation editor. Every formatting command goes
 * through FormatText. FormatText applies a change to the live text edit session when one is open;
 * otherwise it rewrites the selected shapes' XML as one named undoable step, and then refreshes
 * the ribbon. The _updatingRibbon flag stops ribbon controls from applying changes while the
 * ribbon itself is being refreshed. Most slide commands first end any text edit and finish by
 * calling ShowSlide, so the editor moves to the affected slide.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Documents;
using System.Xml.Linq;
using DocumentFormat.OpenXml.Packaging;
using Microsoft.Win32;
using Zenmetix.App.Modules.Presentation.Model;
using Zenmetix.App.Modules.Presentation.Render;
using PptxDocument = Zenmetix.App.Modules.Presentation.Model.PptxDocument;

namespace Zenmetix.App.Modules.Presentation.Editor;

public sealed partial class PresentationView : DockPanel
{
    /// <summary>
    /// Inserts a slide after the active one, or at the end when no slide is active. When no layout
    /// is given, one is chosen from the active slide and the document's layouts, then the new slide
    /// is shown.
    /// </summary>
    public void NewSlide(SlideLayoutPart? layout = null)
    {
        if (Doc is null) return;
        _editor.EndTextEdit();
        var current = Active.Current;
        // Yeni slayt aktif slaydın hemen sonuna eklenir (PowerPoint davranışı), sonuna değil.
        var insert = current is null ? Doc.Slides.Count : Doc.IndexOf(current) + 1;
        // Keeps the active slide's layout unless that layout's root has type "title". A title
        // layout, or no active slide, falls to the first layout of type "obj", and then to the
        // first layout. Example: adding after a title slide gives an "obj" layout rather than a
        // second title slide.
        layout ??= current?.SlideLayoutPart is { } curLayout && (Doc.Xml(curLayout).Root is not { } lroot || Ooxml.Attr(lroot, "type") != "title")
            ? curLayout
            : (Doc.Layouts.FirstOrDefault(l => Doc.Xml(l.Part).Root is { } lrt && Ooxml.Attr(lrt, "type") == "obj").Part
               ?? Doc.Layouts.FirstOrDefault().Part);
        // Only reached as null when the document has no usable layouts; in that case nothing is
        // added.
        if (layout is null) return;
        var slide = Doc.AddSlide(layout, insert);
        ShowSlide(slide);
    }
    private ContextMenu LayoutMenu() => LayoutMenu(false);
    /// <summary>
    /// Builds one item per layout with a 96-wide thumbnail. With change true, a click applies the
    /// layout to the selected slides; otherwise it adds a new slide with that layout.
    /// </summary>
    private ContextMenu LayoutMenu(bool change)
    {
        var menu = new ContextMenu();
        if (Doc is null) return menu;
        foreach (var (layout, name) in Doc.Layouts)
        {
            var item = new MenuItem { Header = name };
            try
            {
                // A failed thumbnail leaves the item without an icon, and the item is still added
                // to the menu.
                item.Icon = new System.Windows.Controls.Image { Width = 96, Source = SlideList.Thumbnail(Doc, Active.Images, layout, 1, 96) };
            }
            catch (Exception ex) when (ex is InvalidOperationException or ArgumentException) { }
            item.Click += (_, _) => { if (change) Run(() => Doc.ChangeLayout(_slides.SelectedSlides, layout)); else NewSlide(layout); };
            menu.Items.Add(item);
        }
        return menu;
    }
    public void DuplicateSlide()
    {
        if (Doc is null) return;
        _editor.EndTextEdit();
        if (!SlidesFocused && _editor.Selection.Count > 0)   // slayt sırasında basılmadıysa şekil çoğaltılır
        {
            Copy();
            Paste();
            return;
        }
        SlidePart? last = null;
        // Snapshots the selection before duplicating, and wraps all copies in one named batch. The
        // last copy made is the slide shown afterwards.
        Doc.Batch("Slaydı çoğalt", () => { foreach (var slide in _slides.SelectedSlides.ToList()) last = Doc.DuplicateSlide(slide); });
        if (last is not null) ShowSlide(last);
    }
    public void DeleteSlides()
    {
        if (Doc is null) return;
        var removing = _slides.SelectedSlides.ToList();
        if (removing.Count == 0) return;
        var at = Doc.IndexOf(removing[0]);       // silmeden ÖNCE al — Doc.IndexOf, Doc.Slides'a göreli
        Doc.DeleteSlides(removing);
        var remaining = Doc.Slides;
        // Shows the slide that now sits at the first deleted position, clamped to the end.
        // Example: with 5 slides, deleting index 4 leaves 4 slides, and Math.Min(4, 3) shows the
        // new last slide.
        if (remaining.Count > 0) ShowSlide(remaining[Math.Min(at, remaining.Count - 1)].Part);
        else ShowSlide(null);
    }
    private void ToggleHidden()
    {
        if (Doc is null) return;
        var selected = _slides.SelectedSlides.ToList();
        // The new state comes from the first selected slide only. If that slide is hidden, every
        // selected slide is unhidden; otherwise all are hidden.
        if (selected.Count > 0) Doc.SetHidden(selected, !Doc.IsHidden(selected[0]));
    }
    private void AddSection(SlidePart? slide)
    {
        if (Doc is null || slide is null) return;
        var name = Prompt("Bölüm ekle", "Bölümün adı:", "Yeni Bölüm");
        // Cancel or an empty name adds nothing. The new section starts at the given slide's index.
        if (!string.IsNullOrEmpty(name)) Doc.AddSection(Doc.IndexOf(slide), name);
    }
    /// <summary>
    /// Dispatches commands raised by the slide list by their command string; unknown strings do
    /// nothing.
    /// </summary>
    private void OnSlideCommand(string command, object? argument)
    {
        if (Doc is null) return;
        switch (command)
        {
            case "yeni": NewSlide(); break;
            case "cogalt": DuplicateSlide(); break;
            case "sil": DeleteSlides(); break;
            // Cut copies the selected slides to the clipboard before deleting them, so the slides
            // are still there to copy.
            case "kes": ShapeClipboard.CopySlides(_slides.SelectedSlides, Doc); DeleteSlides(); break;
            case "kopyala": ShapeClipboard.CopySlides(_slides.SelectedSlides, Doc); break;
            case "yapistir":
                // The argument is the slide to paste after. The last pasted slide is then shown.
                var pasted = ShapeClipboard.PasteSlides(Doc, Doc.IndexOf((SlidePart)argument!) + 1);
                if (pasted.Count > 0) ShowSlide(pasted[^1]);
                break;
            case "gizle": ToggleHidden(); break;
            case "bolum": AddSection(argument as SlidePart); break;
            // Opens the layout menu in change mode, so a pick re-lays-out the selected slides
            // instead of adding one.
            case "duzen": LayoutMenu(change: true).IsOpen = true; break;
            case "bolum-ad":
                if (argument is PptxDocument.Section s && Prompt("Bölümü yeniden adlandır", "Bölümün adı:", s.Name) is { Length: > 0 } name)
                    Doc.RenameSection(s.Id, name);
                break;
            case "bolum-kaldir":
                if (argument is PptxDocument.Section r) Doc.RemoveSection(r.Id);
                break;
        }
    }

    /// <summary>
    /// Shows a modal text prompt owned by this view's window. It returns the trimmed text on OK,
    /// and null on cancel or close.
    /// </summary>
    internal string? Prompt(string title, string label, string value)
    {
        var box = new TextBox { Text = value, Margin = new Thickness(0, 6, 0, 12), Padding = new Thickness(4) };
        var ok = new Button { Content = "Tamam", IsDefault = true, Width = 86, Margin = new Thickness(0, 0, 8, 0) };
        var cancel = new Button { Content = "Vazgeç", IsCancel = true, Width = 86 };
        var window = new Window
        {
            Title = title, Width = 380, SizeToContent = SizeToContent.Height, ResizeMode = ResizeMode.NoResize,
            WindowStartupLocation = WindowStartupLocation.CenterOwner, Owner = Window.GetWindow(this), ShowInTaskbar = false,
            Content = new StackPanel
            {
                Margin = new Thickness(16),
                Children =
                {
                    new TextBlock { Text = label },
                    box,
                    new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Children = { ok, cancel } }
                }
            }
        };
        // Setting DialogResult closes the dialog. The cancel button's IsCancel closes it without a
        // true result.
        ok.Click += (_, _) => window.DialogResult = true;
        // Selecting the preset text on load lets typing replace it at once.
        box.Loaded += (_, _) => { box.Focus(); box.SelectAll(); };
        return window.ShowDialog() != true ? null : box.Text.Trim();
    }

    /// <summary>Bir değişikliği uygular: metin düzenlenirken imi seçime; yoksa seçili şekillere (geri alınabilir).</summary>
    private void FormatText(string undoName, Action<TextEditSession> inSession, Action<XElement> onShape)
    {
        // Ignores ribbon events raised while UpdateRibbonState is writing values back into the
        // controls.
        if (_updatingRibbon) return;
        if (_editor.TextSession is { } session)
        {
            inSession(session);
            // Gives focus back to the text box, so typing can continue after a ribbon click.
            session.Box.Focus();
        }
        else
        {
            // The undo name labels the shape-level change applied to every selected shape.
            _editor.ApplyToSelection(undoName, onShape);
        }
        UpdateRibbonState();
    }

    private void ApplyFont()
    {
        var name = _fontBox.Text.Trim();
        // A blank font name is ignored.
        if (name.Length == 0 || _updatingRibbon) return;
        FormatText("Yazı tipi", session => session.Apply(TextElement.FontFamilyProperty, TextRenderer.Font(name)), shape =>
        {
            // Sets the latin typeface child in the shape's run properties.
            ShapeOps.SetRunChild(shape, () => new XElement(Ooxml.A + "latin", new XAttribute("typeface", name)), "latin");
        });
    }

    private void ApplySize()
    {
        // Accepts a comma as the decimal separator, so "12,5" parses as 12.5. Values outside
        // 1–4000 points are ignored.
        if (_updatingRibbon || !double.TryParse(_sizeBox.Text.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var pt)
            || pt < 1 || pt > 4000) return;
        SetSize(pt);
    }

    private void SetSize(double pt) =>
        FormatText("Yazı boyutu", session => session.Apply(TextElement.FontSizeProperty, pt * 96 / 72 * session.FontScale), shape =>
        {
            // The shape XML stores size in hundredths of a point, so 12.5 pt is written as "1250".
            ShapeOps.SetRunAttribute(shape, "sz", ((int)Math.Round(pt * 100)).ToString(CultureInfo.InvariantCulture));
        });

    /// <summary>Büyü/Küçült: PowerPoint'in yuvarlak boyut kademeleri.</summary>
    public void StepSize(int direction)
    {
        // Falls back to 18 when the current format reports no size.
        var current = CurrentFormat().Size ?? 18;
        // The 0.1 margin keeps a size already on a step from picking that same step. Past the
        // listed steps, growing adds 4, and shrinking subtracts 2 but never goes below 1.
        var next = direction > 0
            ? Steps.FirstOrDefault(s => s > current + 0.1, current + 4)
            : Steps.LastOrDefault(s => s < current - 0.1, Math.Max(1, current - 2));
        SetSize(next);
    }

    public void ToggleRun(string name, object? value)
    {
        // Names other than b, i and u read the strikethrough state.
        var on = name switch
        {
            "b" => CurrentFormat().Bold,
            "i" => CurrentFormat().Italic,
            "u" => CurrentFormat().Underline,
            _ => CurrentFormat().Strike
        };
        // The target state is taken from the format before any change. It is used only on the
        // shape path; the session path toggles through WPF.
        var to = !on;
        var undo = name switch { "b" => "Kalın", "i" => "İtalik", "u" => "Altı çizili", _ => "Üstü çizili" };
        FormatText(undo, session =>
        {
            switch (name)
            {
                case "b": EditingCommands.ToggleBold.Execute(null, session.Box); break;
                case "i": EditingCommands.ToggleItalic.Execute(null, session.Box); break;
                case "u": EditingCommands.ToggleUnderline.Execute(null, session.Box); break;
                default:
                    // WPF'te üstü çizgi komutu yok; üstü çizgi TextDecorations ile uygulanır.
                    var strike = ((session.Box.Selection.GetPropertyValue(Inline.TextDecorationsProperty)) as TextDecorationCollection)?.Any(d => d.Location == TextDecorationLocation.Strikethrough) == true;
                    session.Apply(Inline.TextDecorationsProperty, strike ? new TextDecorationCollection() : TextDecorations.Strikethrough);
                    break;
            }
            _ = value;
        }, shape => ShapeOps.SetRunAttribute(shape, name, name switch
        {
            "u" => to ? "sng" : "none",
            "strike" => to ? "sngStrike" : "noStrike",
            _ => to ? "1" : "0"
        }));
    }

    /// <summary>
    /// Offers the active slide's color set in the picker when both a document and an editor slide
    /// are present; otherwise it offers none.
    /// </summary>
    private void PickColor(FrameworkElement anchor, string noneText, Action<XElement?, Color?> picked) =>
        ColorPicker.Show(anchor, Active is { } a && _editor.Slide is { } slide
                ? RenderContext.For(a.Document, a.Images, slide).Colors
                : null, noneText, picked);

    private void ApplyTextColor(XElement? element, Color? color) =>
        FormatText("Yazı rengi", session =>
        {
            // A null color (the "none" choice) resets the live text to black.
            session.Apply(TextElement.ForegroundProperty, color is { } c ? TextRenderer.Frozen(c) : (SolidColorBrush)System.Windows.Media.Brushes.Black);
        }, shape =>
        {
            // Run properties are created only when a color is being set. Clearing touches only
            // existing ones.
            foreach (var rpr in ShapeOps.RunProperties(shape, create: element is not null).ToList())
            {
                if (element is null) rpr.Elements().Where(e => e.Name.LocalName is "solidFill" or "gradFill" or "noFill").Remove();
                else ShapeOps.SetChild(rpr, new XElement(Ooxml.A + "solidFill", new XElement(element)), "solidFill", "gradFill", "noFill", "pattFill");
            }
        });

    private void ApplyHighlight(XElement? element, Color? color) =>
        FormatText("Vurgu", session => session.Apply(TextElement.BackgroundProperty, color is { } c ? TextRenderer.Frozen(c) : null), shape =>
        {
            foreach (var rpr in ShapeOps.RunProperties(shape, create: element is not null).ToList())
            {
                // A null choice removes the highlight element. Otherwise a copy of the picked
                // color is placed under a new highlight.
                if (element is null) rpr.Element(Ooxml.A + "highlight")?.Remove();
                else ShapeOps.SetChild(rpr, new XElement(Ooxml.A + "highlight", new XElement(element)), "highlight");
            }
        });

    private void ClearFormatting() =>
        FormatText("Biçimi temizle", session => session.Box.Selection.ClearAllProperties(), shape =>
        {
            foreach (var rpr in ShapeOps.RunProperties(shape, create: false).ToList())
            {
                // Removes bold, italic, underline, strike, size, baseline, caps and spacing
                // attributes from existing run properties, as well as fills, highlight and font
                // children. No run properties are created.
                foreach (var a in new[] { "b", "i", "u", "strike", "sz", "baseline", "cap", "spc" }) rpr.SetAttributeValue(a, null);
                rpr.Elements().Where(e => e.Name.LocalName is "solidFill" or "highlight" or "gradFill" or "noFill" or "latin" or "ea" or "cs").Remove();
            }
        });

    private void SetBullets(string kind)
    {
        // The bullet state is checked only for the first selected shape outside text editing. If
        // every paragraph already has this kind, including the case where there are no paragraphs,
        // the bullets are removed.
        var selected = _editor.TextSession is null && _editor.Selection.FirstOrDefault() is { } sel
            && sel.TextBodies().SelectMany(b => b.Elements(Ooxml.A + "p")).All(p => p.Element(Ooxml.A + "pPr")?.Element(Ooxml.A + (kind == "number" ? "buAutoNum" : "buChar")) is not null);
        var target = selected ? "none" : kind;    // aynı işaret ikinci kez basılırsa kaldırılır
        FormatText("Madde işaretleri", session => session.ChangeParagraphs(pPr =>
        {
            // Inside a text session each paragraph toggles on its own state.
            var has = pPr.Element(Ooxml.A + (kind == "number" ? "buAutoNum" : "buChar")) is not null;
            ShapeOps.SetBullets(pPr, has ? "none" : kind);
        }), shape =>
        {
            foreach (var pPr in ShapeOps.ParagraphProperties(shape).ToList()) ShapeOps.SetBullets(pPr, target);
        });
    }

    public void ChangeLevel(int delta) =>
        FormatText("Düzey", session => session.ChangeLevel(delta), shape =>
        {
            foreach (var pPr in ShapeOps.ParagraphProperties(shape).ToList())
            {
                // Levels are clamped to 0–8. Level 0 is stored by removing the attribute, so level
                // 1 minus 1 drops "lvl", and level 8 plus 1 stays at 8.
                var lvl = Math.Clamp((Ooxml.AttrInt(pPr, "lvl") ?? 0) + delta, 0, 8);
                pPr.SetAttributeValue("lvl", lvl == 0 ? null : lvl);
            }
        });

    public void Align(string algn) =>
        FormatText("Hizala", session => session.ChangeParagraphs(pPr => pPr.SetAttributeValue("algn", algn)), shape =>
        {
            foreach (var pPr in ShapeOps.ParagraphProperties(shape).ToList()) pPr.SetAttributeValue("algn", algn);
        });

    private ContextMenu LineSpacingMenu()
    {
        var menu = new ContextMenu();
        // With the "0.0#" format, 2 shows one decimal place and 1.15 keeps both of its decimal
        // places.
        foreach (var spacing in new[] { 1.0, 1.15, 1.5, 2, 2.5, 3 })
            menu.Items.Add(Ribbon.Item(spacing.ToString("0.0#", Turkish), () =>
                FormatText("Satır aralığı", session => session.ChangeParagraphs(pPr => ShapeOps.SetLineSpacing(pPr, spacing)),
                    shape => { foreach (var pPr in ShapeOps.ParagraphProperties(shape).ToList()) ShapeOps.SetLineSpacing(pPr, spacing); })));
        return menu;
    }

    private ContextMenu AnchorMenu()
    {
        var menu = new ContextMenu();
        foreach (var (label, anchor) in new[] { ("Üst", "t"), ("Orta", "ctr"), ("Alt", "b") })
            menu.Items.Add(Ribbon.Item(label, () =>
            {
                // Anchoring applies to whole shapes, so any text edit is closed first.
                _editor.EndTextEdit();
                _editor.ApplyToSelection("Metni hizala", shape =>
                {
                    // Shapes without a txBody are skipped. A missing bodyPr is added as the body's
                    // first child before the anchor is set.
                    var body = shape.Element(Ooxml.P + "txBody"); if (body is null) return;
                    var pr = body.Element(Ooxml.A + "bodyPr");
                    if (pr is null) { pr = new XElement(Ooxml.A + "bodyPr"); body.AddFirst(pr); }
                    pr.SetAttributeValue("anchor", anchor);
                });
            }));
        return menu;
    }

    /// <summary>
    /// A pick from the gallery puts the editor into insert mode for that preset shape.
    /// </summary>
    private void ShowShapes(FrameworkElement anchor) => ShapeGallery.Show(anchor, (preset, name) => _editor.BeginInsert(preset, name));
}
