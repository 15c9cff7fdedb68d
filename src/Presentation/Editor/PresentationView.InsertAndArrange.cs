/*
 * Implements the slide editor's arrange menu and its insert and background commands: layer order,
 * grouping, rotation, numeric position and size, tables, pictures, WordArt, date and slide-number
 * boxes, slide backgrounds, and starting a show. Most commands first check for a loaded document
 * and a current slide. They then change the slide XML inside `_editor.Edit`,
 * `_editor.ApplyToSelection` or `Doc.Edit`, each with a Turkish label. New shapes are built
 * through `ShapeOps` helpers and added with `_editor.AddShape`, or placed into the tree before the
 * new elements are passed to `_editor.Select`. Background commands work on the current slide part
 * or on every slide part, giving each slide its own copy of the fill.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using DocumentFormat.OpenXml.Packaging;
using Microsoft.Win32;
using Zenmetix.App.Modules.Presentation.Model;
using Zenmetix.App.Modules.Presentation.Render;

namespace Zenmetix.App.Modules.Presentation.Editor;

public sealed partial class PresentationView : DockPanel
{
    /// <summary>
    /// A new menu is built on each call. The reorder entries pass ±1 for a one-step move and
    /// int.MaxValue or int.MinValue for the extreme moves. The alignment entries pass string keys
    /// to `_editor.Align`.
    /// </summary>
    private ContextMenu ArrangeMenu() => new()
        {
            Items =
            {
                Ribbon.Item("Öne getir", () => Reorder(1), "\uE74A"),
                Ribbon.Item("En öne getir", () => Reorder(int.MaxValue), "\uE898"),
                Ribbon.Item("Arkaya gönder", () => Reorder(-1), "\uE74B"),
                Ribbon.Item("En arkaya gönder", () => Reorder(int.MinValue), "\uE896"),
                new System.Windows.Controls.Separator(),
                Ribbon.Item("Grupla", Group, inputGesture: "Ctrl+G"),
                Ribbon.Item("Grubu çöz", Ungroup, inputGesture: "Ctrl+Shift+G"),
                new System.Windows.Controls.Separator(),
                Ribbon.Item("Sola hizala", () => _editor.Align("left")),
                Ribbon.Item("Ortala", () => _editor.Align("center")),
                Ribbon.Item("Sağa hizala", () => _editor.Align("right")),
                Ribbon.Item("Üste hizala", () => _editor.Align("top")),
                Ribbon.Item("Ortaya hizala (dikey)", () => _editor.Align("middle")),
                Ribbon.Item("Alta hizala", () => _editor.Align("bottom")),
                Ribbon.Item("Yatay dağıt", () => _editor.Align("distributeH")),
                Ribbon.Item("Dikey dağıt", () => _editor.Align("distributeV"))
            }
        };

    public void Reorder(int delta)
    {
        // The selection is captured before the edit, so the lambda reorders the shapes that were
        // selected when the command started.
        var sel = _editor.Selection;
        if (sel.Count == 0) return;
        // Any positive delta, including int.MaxValue, gets the bring-forward label; every other
        // delta gets the send-backward label.
        _editor.Edit(delta > 0 ? "Öne getir" : "Arkaya gönder", () => ShapeOps.Reorder(sel, delta));
    }
    public void Group()
    {
        // Grouping needs at least two selected shapes.
        if (Doc is null || _editor.Slide is not { } slide || _editor.Selection.Count < 2) return;
        var sel = _editor.Selection;
        // The raw bounds are read before the edit starts and handed to `ShapeOps.Group`.
        var bounds = _editor.SelectionRawBounds;
        // Nothing happens when the selected shapes have different parents, for example one inside
        // an existing group and one directly on the slide tree.
        if (sel.Select(s => s.Parent).Distinct().Count() > 1) return;
        System.Xml.Linq.XElement? group = null;
        // `group` is assigned inside the lambda, and the selection moves to it only if `Group`
        // returned an element.
        _editor.Edit("Grupla", () => group = ShapeOps.Group(Doc.SlideRoot(slide), sel, bounds));
        if (group is not null) _editor.Select([group]);
    }
    public void Ungroup()
    {
        // Only selected `grpSp` elements are ungrouped; other selected shapes are ignored.
        var groups = _editor.Selection.Where(s => s.Name.LocalName == "grpSp").ToList();
        if (groups.Count == 0) return;
        var children = new List<System.Xml.Linq.XElement>();
        _editor.Edit("Grubu çöz", () => { foreach (var g in groups) children.AddRange(ShapeOps.Ungroup(g)); });
        // The released children of every group are gathered into one list, and that list is passed
        // to `_editor.Select`.
        _editor.Select(children);
    }

    /// <summary>Seçili şekli degrees kadar döndürür; konumu (off) olmayan xfrm'de no-op olur.</summary>
    private void Rotate(double degrees)
    {
        // Returns only when there are neither selection bounds nor selected shapes.
        if (_editor.SelectedBounds is null && _editor.Selection.Count == 0) return;
        _editor.ApplyToSelection("Döndür", shape =>
        {
            var xfrm = ShapeOps.Xfrm(shape);
            if (xfrm?.Element(Ooxml.A + "off") is null) return;
            // `rot` is stored in 60000ths of a degree. For example, 5400000 (90°) plus 45 gives
            // 135, which is stored as 8100000.
            double rot = (Ooxml.AttrDouble(xfrm, "rot") ?? 0) / 60000d + degrees;
            // C# `%` keeps the sign of the dividend, so -30 stays -30 here, and the next line
            // turns it into 330.
            rot %= 360;
            if (rot < 0) rot += 360;
            // A rotation of 0 removes the attribute. The cast to long drops fractions smaller than
            // 1/60000 of a degree.
            xfrm.SetAttributeValue("rot", rot == 0 ? null : (object)(long)(rot * 60000d));
        });
    }

    /// <summary>Konum/boyut kutularındaki santimetre değerlerini seçime uygular.</summary>
    private void ApplyNumbers()
    {
        // Accepts a comma or a dot as the decimal mark and converts centimetres to 96-dpi pixels.
        // For example, "5,08" becomes 2 inches, which is 192 px. Negative or unparseable text
        // keeps the current value.
        double Read(TextBox box, double fallback) =>
            double.TryParse(box.Text.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out double d) && d >= 0
                ? d / 2.54 * 96
                : fallback;
        // Skips while `_updatingRibbon` is set, and when there are no selection bounds.
        if (_updatingRibbon || _editor.SelectedBounds is not { } old) return;
        // Width and height never go below 1 px.
        var bounds = new Rect(Read(_x, old.X), Read(_y, old.Y), Math.Max(1, Read(_w, old.Width)), Math.Max(1, Read(_h, old.Height)));
        // If the total change across all four values is under half a pixel, nothing is resized, so
        // rounding in the boxes does not trigger a resize.
        if (Math.Abs(bounds.X - old.X) + Math.Abs(bounds.Y - old.Y) + Math.Abs(bounds.Width - old.Width) + Math.Abs(bounds.Height - old.Height) < 0.5) return;
        _editor.ResizeSelected(bounds);
    }

    private void ShowSelectionPane()
    {
        if (Doc is null || _editor.Slide is null) return;
        // Needs both a document and a current slide before the pane opens.
        SelectionPane.Show(this, _editor);
    }

    private ContextMenu TableMenu()
    {
        var menu = new ContextMenu();
        // The picker closes the menu before inserting, so the grid does not stay open over the new
        // table.
        var picker = new TablePicker((rows, cols) =>
        {
            menu.IsOpen = false;
            InsertTable(rows, cols);
        });
        // `StaysOpenOnClick` lets clicks inside the picker grid reach the picker instead of
        // closing the menu as an item click.
        menu.Items.Add(new MenuItem { Header = picker, StaysOpenOnClick = true });
        menu.Items.Add(Ribbon.Item("Tablo ekle…", () =>
        {
            var text = Prompt("Tablo ekle", "Satır × sütun (örnek: 4x3):", "4x3");
            if (text is null) return;
            // Accepts x, X, * or × as the separator; "4x3" gives 4 rows and 3 columns. Input
            // without exactly two integer parts does nothing.
            var parts = text.Split('x', 'X', '*', '×');
            // Typed sizes are clamped to 1–75; sizes from the picker reach `InsertTable`
            // unclamped.
            if (parts.Length == 2 && int.TryParse(parts[0].Trim(), out int rows) && int.TryParse(parts[1].Trim(), out int cols))
                InsertTable(Math.Clamp(rows, 1, 75), Math.Clamp(cols, 1, 75));
        }));
        return menu;
    }

    private void InsertTable(int rows, int cols)
    {
        if (Doc is null || _editor.Slide is not { } slide) return;
        var size = Doc.SlideSize;
        // The table is 75% of the slide width, centred, with its top at 28% of the slide height.
        // On a 960 px slide it is 720 px wide and starts at x = 120. A height of 0 is passed to
        // `ShapeOps.Table`.
        double width = size.Width * 0.75;
        var table = ShapeOps.Table(Doc, Doc.SlideRoot(slide), rows, cols, new Rect((size.Width - width) / 2, size.Height * 0.28, width, 0));
        _editor.AddShape(table, "Tablo ekle");
    }

    private void EditTable(System.Xml.Linq.XElement table)
    {
        if (Doc is null || _editor.Slide is null) return;
        // The dialog edits a deep copy. The original is replaced inside an edit only when the
        // dialog returns true, so cancelling leaves the slide untouched.
        var copy = new System.Xml.Linq.XElement(table);
        if (TableDialog.Edit(Window.GetWindow(this), copy))
            _editor.Edit("Tabloyu düzenle", () => table.ReplaceWith(copy));
    }

    private void InsertPicture()
    {
        var dialog = new OpenFileDialog
        {
            Title = "Resim ekle",
            Filter = "Resimler|*.png;*.jpg;*.jpeg;*.gif;*.bmp;*.tif;*.tiff;*.emf;*.wmf|Tüm dosyalar|*.*",
            Multiselect = true
        };
        // `ShowDialog` returns a nullable bool, and only an explicit true inserts the files.
        if (dialog.ShowDialog(Window.GetWindow(this)) == true)
            InsertPictures(dialog.FileNames);
    }

    /// <summary>Resimleri ekler; boş bir resim yer tutucusu varsa resim onun yerine geçer,
    /// kutusunu doldurur ve taşan kısım srcRect ile kırpılır.</summary>
    public void InsertPictures(string[] paths)
    {
        if (Doc is null || _editor.Slide is not { } slide || paths.Length == 0) return;
        Run(() =>
        {
            var root = Doc.SlideRoot(slide);
            var size = Doc.SlideSize;
            var added = new List<System.Xml.Linq.XElement>();
            // All chosen files are inserted within one `Edit` call.
            _editor.Edit("Resim ekle", () =>
            {
                foreach (var path in paths)
                {
                    // The empty placeholder is looked up again for each path.
                    var placeholder = EmptyPicturePlaceholder(root);
                    // By default the picture box covers the middle 80% of the slide, with a 10%
                    // inset on each side.
                    var pic = ShapeOps.Picture(slide, root, path, new Rect(size.Width * 0.1, size.Height * 0.1, size.Width * 0.8, size.Height * 0.8));
                    if (placeholder is not null)
                    {
                        var ph = Placeholders.Ph(placeholder);
                        // Copies the placeholder's `ph` element into the picture's `nvPr`, so the
                        // picture takes over that placeholder slot.
                        pic.Element(Ooxml.P + "nvPicPr")!.Element(Ooxml.P + "nvPr")!.Add(new System.Xml.Linq.XElement(ph!));
                        // The placeholder's box comes from its inheritance chain, rendered at
                        // scale 1.
                        Rect bounds = SlideRenderer.Transform(Placeholders.Chain(placeholder,
                            RenderContext.For(Doc, Active!.Images, slide, 1, false))).Item1;
                        var xfrm = pic.Element(Ooxml.P + "spPr")!.Element(Ooxml.A + "xfrm")!;
                        // The picture's own size is read from `a:ext` in pixels, with 1 used when
                        // `cx` or `cy` is missing.
                        double imageW = Ooxml.Px(Ooxml.AttrLong(xfrm.Element(Ooxml.A + "ext"), "cx") ?? 1);
                        double imageH = Ooxml.Px(Ooxml.AttrLong(xfrm.Element(Ooxml.A + "ext"), "cy") ?? 1);
                        // Uses the larger ratio so the image covers the box. For a 400×300 box and
                        // an 800×400 image, the ratios are 0.5 and 0.75, so 0.75 is chosen and the
                        // image becomes 600×300. `cropX` is then (600−400)/600/2 ≈ 0.1667 and
                        // `cropY` is 0.
                        double scale = Math.Max(bounds.Width / imageW, bounds.Height / imageH);
                        double cropX = (imageW * scale - bounds.Width) / (imageW * scale) / 2;
                        double cropY = (imageH * scale - bounds.Height) / (imageH * scale) / 2;
                        // `srcRect` goes directly after `blip`, with equal crops on opposite sides
                        // in 1/100000 units. In the example above, `l` and `r` are 16666 and no
                        // `t` or `b` is written.
                        pic.Element(Ooxml.P + "blipFill")!.Element(Ooxml.A + "blip")!.AddAfterSelf(
                            new System.Xml.Linq.XElement(Ooxml.A + "srcRect",
                                cropX > 0.0001 ? new System.Xml.Linq.XAttribute("l", (int)(cropX * 100000)) : null,
                                cropX > 0.0001 ? new System.Xml.Linq.XAttribute("r", (int)(cropX * 100000)) : null,
                                cropY > 0.0001 ? new System.Xml.Linq.XAttribute("t", (int)(cropY * 100000)) : null,
                                cropY > 0.0001 ? new System.Xml.Linq.XAttribute("b", (int)(cropY * 100000)) : null));
                        ShapeOps.SetBounds(pic, bounds, null);
                        placeholder.ReplaceWith(pic);
                    }
                    else
                    {
                        // With no empty placeholder available, the picture is appended to the
                        // slide's shape tree.
                        ShapeOps.Tree(root).Add(pic);
                    }
                    added.Add(pic);
                }
            });
            _editor.Select(added);
        });
    }

    /// <summary>
    /// Prefers any selected empty placeholder, whatever its type. Otherwise it takes the first
    /// top-level empty placeholder of type "pic".
    /// </summary>
    private System.Xml.Linq.XElement? EmptyPicturePlaceholder(System.Xml.Linq.XElement root) =>
        _editor.Selection.FirstOrDefault(IsEmptyPlaceholder)
        ?? ShapeOps.Tree(root).Elements().FirstOrDefault(s => IsEmptyPlaceholder(s) && Placeholders.Type(Placeholders.Ph(s)) == "pic");

    private void InsertWordArt()
    {
        if (Doc is null || _editor.Slide is not { } slide) return;
        var size = Doc.SlideSize;
        // The box is 70% of the slide width, horizontally centred, 100 px tall, with its top at
        // 38% of the slide height.
        var box = ShapeOps.TextBox(Doc.SlideRoot(slide), new Rect(size.Width * 0.15, size.Height * 0.38, size.Width * 0.7, 100), "Metniniz buraya");
        // `wrap="none"` keeps the text on one line.
        box.Element(Ooxml.P + "txBody")!.Element(Ooxml.A + "bodyPr")!.SetAttributeValue("wrap", "none");
        var para = box.Element(Ooxml.P + "txBody")!.Element(Ooxml.A + "p")!;
        para.AddFirst(new System.Xml.Linq.XElement(Ooxml.A + "pPr", new System.Xml.Linq.XAttribute("algn", "ctr")));
        // Collects each child's `rPr` and also the `endParaRPr` element itself, so text typed at
        // the end of the paragraph takes the same style.
        var runProps = para.Elements()
            .Select(e => e.Element(Ooxml.A + "rPr") ?? (e.Name.LocalName == "endParaRPr" ? e : null))
            .OfType<System.Xml.Linq.XElement>();
        foreach (var rPr in runProps)
        {
            // `sz` is in hundredths of a point (6000 = 60 pt). The outline width 12700 EMU is 1
            // pt. The shadow uses blur and distance of 38100 EMU (3 pt), direction 2700000 (45°)
            // and 40% alpha.
            rPr.SetAttributeValue("sz", 6000);
            rPr.SetAttributeValue("b", 1);
            rPr.Add(
                new System.Xml.Linq.XElement(Ooxml.A + "ln", new System.Xml.Linq.XAttribute("w", 12700),
                    new System.Xml.Linq.XElement(Ooxml.A + "solidFill", ShapeOps.Scheme("accent1", 50000, null))),
                new System.Xml.Linq.XElement(Ooxml.A + "solidFill", ShapeOps.Scheme("accent1", null, null)),
                new System.Xml.Linq.XElement(Ooxml.A + "effectLst",
                    new System.Xml.Linq.XElement(Ooxml.A + "outerShdw",
                        new System.Xml.Linq.XAttribute("blurRad", 38100),
                        new System.Xml.Linq.XAttribute("dist", 38100),
                        new System.Xml.Linq.XAttribute("dir", 2700000),
                        new System.Xml.Linq.XAttribute("algn", "tl"),
                        new System.Xml.Linq.XElement(Ooxml.A + "srgbClr", new System.Xml.Linq.XAttribute("val", "000000"),
                            new System.Xml.Linq.XElement(Ooxml.A + "alpha", new System.Xml.Linq.XAttribute("val", 40000))))));
        }
        _editor.AddShape(box, "WordArt ekle");
    }

    private void InsertDate()
    {
        if (Doc is null || _editor.Slide is not { } slide) return;
        var size = Doc.SlideSize;
        // The date is formatted with the `Turkish` culture as day, full month name and year.
        _editor.AddShape(ShapeOps.TextBox(Doc.SlideRoot(slide), new Rect(size.Width * 0.35, size.Height * 0.45, 300, 40),
            DateTime.Today.ToString("d MMMM yyyy", Turkish)), "Tarih ekle");
    }

    private void InsertSlideNumber()
    {
        if (Doc is null || _editor.Slide is not { } slide) return;
        var size = Doc.SlideSize;
        // The box is 120×40, placed 160 px from the right edge and 60 px from the bottom.
        var box = ShapeOps.TextBox(Doc.SlideRoot(slide), new Rect(size.Width - 160, size.Height - 60, 120, 40), "");
        var para = box.Element(Ooxml.P + "txBody")!.Element(Ooxml.A + "p")!;
        para.AddFirst(new System.Xml.Linq.XElement(Ooxml.A + "pPr", new System.Xml.Linq.XAttribute("algn", "r")));
        // A `slidenum` field with a fresh braced, upper-case GUID id is inserted before
        // `endParaRPr`. `‹#›` is its cached text.
        para.Element(Ooxml.A + "endParaRPr")!.AddBeforeSelf(new System.Xml.Linq.XElement(Ooxml.A + "fld",
            new System.Xml.Linq.XAttribute("id", "{" + Guid.NewGuid().ToString().ToUpperInvariant() + "}"),
            new System.Xml.Linq.XAttribute("type", "slidenum"),
            new System.Xml.Linq.XElement(Ooxml.A + "rPr", new System.Xml.Linq.XAttribute("lang", "tr-TR")),
            new System.Xml.Linq.XElement(Ooxml.A + "t", "‹#›")));
        _editor.AddShape(box, "Slayt numarası ekle");
    }

    private void BackgroundColor(bool all)
    {
        PickColor(_ribbon, "Tasarımın arka planı", (element, _) =>
        {
            // A null colour from the picker resets the current slide's background instead of
            // setting one.
            if (element is null)
            {
                ResetBackground();
                return;
            }
            SetBackground(new System.Xml.Linq.XElement(Ooxml.A + "solidFill", element), all);
        });
    }

    private void SetBackground(System.Xml.Linq.XElement fill, bool all)
    {
        if (Doc is null || _editor.Slide is not { } slide) return;
        // With `all` set, every slide part is changed; otherwise only the current slide is.
        SlidePart[] slides = all ? Doc.Slides.Select(s => s.Part).ToArray() : [slide];
        Doc.Edit("Arka plan", () =>
        {
            foreach (var part in slides)
            {
                var cSld = Doc.SlideRoot(part).Element(Ooxml.P + "cSld")!;
                // Any existing `bg` is removed, and the new one is added as the first child of
                // `cSld`.
                cSld.Element(Ooxml.P + "bg")?.Remove();
                var copy = new System.Xml.Linq.XElement(fill);
                // For slides other than the current one, relationships referenced by the copy are
                // imported, so an `r:embed` in a picture fill resolves in the target part.
                if (part != slide) ShapeClipboard.ImportRelationships(copy, slide, part, Doc);
                cSld.AddFirst(new System.Xml.Linq.XElement(Ooxml.P + "bg",
                    new System.Xml.Linq.XElement(Ooxml.P + "bgPr", copy, new System.Xml.Linq.XElement(Ooxml.A + "effectLst"))));
            }
        }, slides);
    }

    private void BackgroundPicture()
    {
        if (Doc is null || _editor.Slide is not { } slide) return;
        var dialog = new OpenFileDialog
        {
            Title = "Arka plan resmi",
            Filter = "Resimler|*.png;*.jpg;*.jpeg;*.gif;*.bmp;*.tif;*.tiff"
        };
        if (dialog.ShowDialog(Window.GetWindow(this)) != true) return;
        Run(() =>
        {
            // The image is added to the current slide part, and its relationship id is used in a
            // stretched `blipFill` applied to that slide only.
            string relId = ShapeOps.AddImage(slide, dialog.FileName).Item2;
            SetBackground(new System.Xml.Linq.XElement(Ooxml.A + "blipFill",
                new System.Xml.Linq.XAttribute("dpi", 0),
                new System.Xml.Linq.XAttribute("rotWithShape", 1),
                new System.Xml.Linq.XElement(Ooxml.A + "blip", new System.Xml.Linq.XAttribute(Ooxml.R + "embed", relId)),
                new System.Xml.Linq.XElement(Ooxml.A + "srcRect"),
                new System.Xml.Linq.XElement(Ooxml.A + "stretch", new System.Xml.Linq.XElement(Ooxml.A + "fillRect"))), false);
        });
    }

    private void ApplyBackgroundToAll()
    {
        if (Doc is null || _editor.Slide is not { } slide) return;
        var bgPr = Doc.SlideRoot(slide).Element(Ooxml.P + "cSld")?.Element(Ooxml.P + "bg")?.Element(Ooxml.P + "bgPr");
        // Copies the current slide's explicit fill to every slide; if the slide has no usable
        // fill, backgrounds are cleared on all slides instead.
        if (bgPr is not null && SlideRenderer.FillElement(bgPr) is { } fill)
            SetBackground(fill, true);
        else
            ResetBackground(true);
    }

    private void ResetBackground() => ResetBackground(false);

    private void ResetBackground(bool all)
    {
        if (Doc is null || _editor.Slide is not { } slide) return;
        SlidePart[] slides = all ? Doc.Slides.Select(s => s.Part).ToArray() : [slide];
        Doc.Edit("Arka planı sıfırla", () =>
        {
            foreach (var part in slides)
                Doc.SlideRoot(part).Element(Ooxml.P + "cSld")?.Element(Ooxml.P + "bg")?.Remove();
        }, slides);
    }

    public void StartShow(bool fromCurrent, bool presenter = false)
    {
        var session = Active;
        if (session is null || session.Document.Slides.Count == 0) return;
        // Notes are saved and text editing is ended with `true` before the show starts.
        SaveNotes();
        _editor.EndTextEdit(true);
        // The show starts at the current slide's index only when `fromCurrent` is set and there is
        // a current slide; otherwise it starts at slide 0.
        int start = fromCurrent && session.Current is { } current ? session.Document.IndexOf(current) : 0;
        bool multipleScreens = System.Windows.Forms.Screen.AllScreens.Length > 1;
        // `&&` binds tighter than `||`, so presenter view is used when it is requested, or when
        // the setting is on and more than one screen is attached.
        SlideShow.Start(this, session, start, presenter || ShowSettings.UsePresenterView && multipleScreens);
    }
}
