/*
 * Builds one slide, layout or master as a tree of WPF elements: a fixed-size canvas with the
 * background brush, the inherited decoration shapes, and then each shape of the sheet's own shape
 * tree. Every shape element is dispatched by its XML name to a builder for shapes, pictures,
 * groups or graphic frames. Each builder reads its position through the placeholder inheritance
 * chain and resolves fills, lines, text and shadows against the theme held by the RenderContext.
 * Groups and diagrams call the same dispatcher again, each time with a new coordinate mapping or
 * owner part. Every built element carries a ShapeTag so callers can map it back to its XML element
 * and slide rectangle.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using DocumentFormat.OpenXml.Packaging;
using Zenmetix.App.Modules.Presentation.Model;

namespace Zenmetix.App.Modules.Presentation.Render;
// The slide canvas: the background, then the master's and the layout's decoration shapes,
// then every drawable shape of the sheet, on a canvas of the slide size. A chart the native
// chart engine cannot draw shows a light placeholder so the user knows it is there.
public static class SlideRenderer
{
    // Text layers carry this uid so the editor overlay can find and remove only them.
    public const string TextLayerUid = "metin";

    /// <summary>
    /// Entry point for a whole sheet. Paint order follows insertion order, so the master's
    /// decorations sit under the layout's, and both sit under the sheet's own shapes.
    /// </summary>
    public static Canvas Render(RenderContext ctx)
    {
        // The canvas is exactly the slide size and clips to it, so shapes that reach past the
        // slide edge are cut off, not drawn outside it.
        var size = ctx.Doc.SlideSize;
        var canvas = new Canvas
        {
            Width = size.Width,
            Height = size.Height,
            ClipToBounds = true,
            Background = Background(ctx) ?? Brushes.White,
        };
        // Set once on the root canvas, so text inside the slide uses ideal layout metrics instead
        // of pixel-snapped ones.
        TextOptions.SetTextFormattingMode(canvas, TextFormattingMode.Ideal);
        RenderOptions.SetBitmapScalingMode(canvas, BitmapScalingMode.HighQuality);

        // showMasterSp on the slide decides whether any inherited shapes appear, and the layout's
        // own flag then decides whether the master's appear. A missing attribute reads as null,
        // and null is not false, so a sheet without the flag shows them.
        var showLayout = Ooxml.AttrBool(ctx.SheetRoot, "showMasterSp") != false;
        var showMaster = Ooxml.AttrBool(ctx.LayoutRoot, "showMasterSp") != false;
        // Only slides and layouts get decorations; a master sheet draws only its own tree, since
        // it has nothing above it to inherit from.
        if (ctx.Sheet is SlidePart)
        {
            // Decorations are rendered with their own part as owner, so image and relationship ids
            // in them resolve against the master or layout part and not against the slide.
            if (showLayout && showMaster && ctx.Master != null)
                AddDecorations(canvas, ctx.WithOwner(ctx.Master), ctx.MasterRoot!);
            if (showLayout && ctx.Layout != null)
                AddDecorations(canvas, ctx.WithOwner(ctx.Layout), ctx.LayoutRoot!);
        }
        else if (ctx.Sheet is SlideLayoutPart && showMaster && ctx.Master != null)
            AddDecorations(canvas, ctx.WithOwner(ctx.Master), ctx.MasterRoot!);

        // The identity mapping applies because top-level shapes are positioned directly in slide
        // coordinates.
        foreach (var child in Ooxml.Drawables(Tree(ctx.SheetRoot)))
        {
            if (Hidden(child)) continue;
            // A shape that cannot be built, whether by an unknown element name, an empty transform
            // or a caught parse error, yields null and is left out without stopping the loop.
            var element = Shape(child, ctx, Identity);
            if (element != null) canvas.Children.Add(element);
        }
        return canvas;
    }

    // Layout/master decoration shapes: hidden ones honored, and placeholders skipped —
    // every slide has its own placeholders, so drawing the decoration's ones too
    // would paint the prompt text ("Click to add title") over the user's content.
    private static void AddDecorations(Canvas canvas, RenderContext ctx, XElement root)
    {
        // Decorations go into the same canvas as the slide shapes and before them, so they stay
        // underneath.
        foreach (var child in Ooxml.Drawables(Tree(root)))
        {
            if (Hidden(child) || Placeholders.Ph(child) != null) continue;
            var element = Shape(child, ctx, Identity);
            if (element != null)
            {
                // Decorations cannot be hit-tested, so clicks and selection fall through to the
                // slide's own shapes above them.
                element.IsHitTestVisible = false;
                canvas.Children.Add(element);
            }
        }
    }

    /// <summary>
    /// Returns null when either cSld or spTree is missing; the Drawables helper then receives null.
    /// </summary>
    public static XElement? Tree(XElement? root) =>
        root?.Element(Ooxml.P + "cSld")?.Element(Ooxml.P + "spTree");

    /// <summary>
    /// The non-visual block is found by its "nv" prefix (nvSpPr, nvPicPr, nvGrpSpPr and so on), so
    /// one check serves every shape kind. Its first child is taken as the properties element
    /// carrying the hidden flag; only an explicit true hides a shape.
    /// </summary>
    private static bool Hidden(XElement shape)
    {
        var nv = shape.Elements().FirstOrDefault(e => e.Name.LocalName.StartsWith("nv", StringComparison.Ordinal));
        var props = nv?.Elements().FirstOrDefault();
        return Ooxml.AttrBool(props, "hidden") == true;
    }

    /// <summary>
    /// Mapping used where shape coordinates already equal canvas coordinates.
    /// </summary>
    private static Rect Identity(Rect r) => r;

    // Slide background: p:bg on the slide, else the layout's, else the master's; each p:bg
    // either carries an explicit fill (bgPr) or references a theme background fill (bgRef).
    // The placeholder color of a bgRef is the ref's own color element.
    public static Brush? Background(RenderContext ctx) => Background(ctx, new Rect(ctx.Doc.SlideSize));

    /// <summary>
    /// The bounds set where the brush is laid out. Callers pass the slide rectangle, or a shifted
    /// one for useBgFill shapes, so gradients and images line up with the whole slide.
    /// </summary>
    public static Brush? Background(RenderContext ctx, Rect bounds)
    {
        // Sources are tried in order slide, layout, master, and the first one holding a p:bg wins
        // even when its fill turns out empty. For a layout sheet the sheet and layout entries can
        // be the same part.
        foreach (var (root, part) in new[] { (ctx.SheetRoot, (OpenXmlPart?)ctx.Sheet), (ctx.LayoutRoot, ctx.Layout), (ctx.MasterRoot, ctx.Master) })
        {
            var bg = root?.Element(Ooxml.P + "cSld")?.Element(Ooxml.P + "bg");
            if (bg == null || part == null) continue;
            // The owner switches to the part that holds the p:bg, so a picture background's
            // relationship id resolves there.
            var ctx2 = ctx.WithOwner(part);
            var bgPr = bg.Element(Ooxml.P + "bgPr");
            // An explicit fill that gives no brush, such as noFill, still ends the search with
            // white instead of falling through to the layout or master.
            if (bgPr != null) return Fill(FillElement(bgPr), ctx2, bounds) ?? Brushes.White;
            var bgRef = bg.Element(Ooxml.P + "bgRef");
            if (bgRef != null)
            {
                // idx 1001 and up indexes the theme's background fill list from zero, 1 to 1000
                // index the ordinary fill styles from one, and 0 means no theme fill. Example: idx
                // 1002 picks the second background fill, and idx 3 the third fill style.
                var idx = Ooxml.AttrInt(bgRef, "idx") ?? 0;
                var ph = ctx2.Color(bgRef);
                var styles = ctx.Theme;
                var style = idx >= 1001 ? styles.BackgroundFills.ElementAtOrDefault(idx - 1001)
                    : idx > 0 ? styles.FillStyles.ElementAtOrDefault(idx - 1) : null;
                // Theme fills are resolved with the theme as owner so their image references
                // resolve in the theme part; the ref's color replaces phClr. With no usable theme
                // entry, the ref's own color is painted as a solid brush, or white when it has
                // none.
                return Fill(style, ctx2.WithThemeOwner(), bounds, ph) ?? (ph != null ? TextRenderer.Frozen(ph.Value) : Brushes.White);
            }
        }
        // Null only when no level carries a p:bg; Render then uses white.
        return null;
    }

    /// <summary>
    /// Public entry for building a single shape outside a full slide render, always in unmapped
    /// slide coordinates.
    /// </summary>
    public static FrameworkElement? RenderShape(XElement shape, RenderContext ctx) => Shape(shape, ctx, Identity);

    /// <summary>
    /// map turns the shape's raw rectangle into the coordinates of the canvas it will be placed in:
    /// the identity for sheets and diagrams, the child-frame scaling inside groups. The switch
    /// covers sp, cxnSp, pic, grpSp and graphicFrame; any other element name yields null.
    /// </summary>
    private static FrameworkElement? Shape(XElement shape, RenderContext ctx, Func<Rect, Rect> map)
    {
        try
        {
            return shape.Name.LocalName switch
            {
                "sp" or "cxnSp" => ShapeElement(shape, ctx, map),
                "pic" => Picture(shape, ctx, map),
                "grpSp" => Group(shape, ctx, map),
                "graphicFrame" => Frame(shape, ctx, map),
                _ => null,
            };
        }
        // One malformed value in the file drops that shape, not the whole render.
        catch (Exception e) when (e is FormatException or ArgumentException or InvalidOperationException or OverflowException) { return null; }
    }

    /// <summary>
    /// The chain lists the shape first and then the placeholders it inherits from; the first entry
    /// with both off and ext supplies the whole transform, rotation and flips included, so a shape
    /// with its own xfrm overrides its layout placeholder completely. Graphic frames keep xfrm
    /// directly under the element, other shapes under spPr or grpSpPr.
    /// </summary>
    public static (Rect Rect, double Rotation, bool FlipH, bool FlipV) Transform(IEnumerable<XElement> chain)
    {
        foreach (var shape in chain)
        {
            var spPr = shape.Name.LocalName == "graphicFrame" ? Ooxml.Child(shape, "xfrm") :
                Ooxml.Child(Ooxml.Child(shape, "spPr") ?? Ooxml.Child(shape, "grpSpPr"), "xfrm");
            var off = spPr == null ? null : Ooxml.Child(spPr, "off");
            if (off == null) continue;
            var ext = Ooxml.Child(spPr, "ext");
            if (ext == null) continue;
            // Negative extents are clamped to zero; missing attributes count as zero.
            var rect = new Rect(Ooxml.Px(Ooxml.AttrLong(off, "x") ?? 0), Ooxml.Px(Ooxml.AttrLong(off, "y") ?? 0),
                Math.Max(0, Ooxml.Px(Ooxml.AttrLong(ext, "cx") ?? 0)), Math.Max(0, Ooxml.Px(Ooxml.AttrLong(ext, "cy") ?? 0)));
            // rot is in 60000ths of a degree: 5400000 gives 90 degrees, clockwise as in WPF's
            // RotateTransform.
            return (rect, (Ooxml.AttrDouble(spPr, "rot") ?? 0) / 60000.0,
                Ooxml.AttrBool(spPr, "flipH") == true, Ooxml.AttrBool(spPr, "flipV") == true);
        }
        // Rect.Empty signals no position anywhere in the chain, and every caller drops the shape
        // on it.
        return (Rect.Empty, 0, false, false);
    }

    private static FrameworkElement? ShapeElement(XElement shape, RenderContext ctx, Func<Rect, Rect> map)
    {
        // The same chain feeds the transform, fill, line, geometry, style and body properties
        // below, so each property comes from the nearest level that defines it.
        var chain = Placeholders.Chain(shape, ctx); // own xfrm/style, inheriting placeholders below
        var (rect, rotation, flipH, flipV) = Transform(chain);
        if (rect.IsEmpty) return null;
        var bounds = map(rect);

        var spPrs = chain.Select(s => Ooxml.Child(s, "spPr")).ToList();
        // Only the first style element found along the chain is used for fillRef, lnRef, effectRef
        // and fontRef.
        var style = chain.Select(s => Ooxml.Child(s, "style")).FirstOrDefault(s => s != null);
        // The first prstGeom or custGeom along the chain shapes every path; sizes are kept at
        // least 0.01 so geometry formulas never divide by zero for a flat line shape.
        var outline = ShapeGeometry.Build(spPrs.Select(p => p == null ? null : p.Elements().FirstOrDefault(e =>
            e.Name.LocalName is "prstGeom" or "custGeom")).FirstOrDefault(g => g != null),
            Math.Max(bounds.Width, 0.01), Math.Max(bounds.Height, 0.01));

        // The container holds the geometry layer, the text and the edit frame; its children use
        // shape-local coordinates starting at zero.
        var container = new Canvas { Width = bounds.Width, Height = bounds.Height };
        Canvas.SetLeft(container, bounds.X);
        Canvas.SetTop(container, bounds.Y);
        // useBgFill shapes paint the group/slide backdrop they sit over, translated so
        // the backdrop lands where the shape is: the background element is 0-based in
        // its own group, the shape's origin is bounds.X/Y there.
        Brush? fill;
        if (Ooxml.AttrBool(shape, "useBgFill") == true)
            fill = Background(ctx, new Rect(-bounds.X, -bounds.Y, ctx.Doc.SlideSize.Width, ctx.Doc.SlideSize.Height)) ?? Brushes.White;
        else
            fill = ShapeFill(spPrs, style, ctx, new Rect(0, 0, bounds.Width, bounds.Height), bounds.Location);
        // The line brush is laid out over the same local box as the fill.
        var (pen, lnElement) = ShapeLine(spPrs, style, ctx, new Rect(0, 0, bounds.Width, bounds.Height));

        var layer = new Canvas { Width = bounds.Width, Height = bounds.Height };
        // A geometry can yield several paths, each with its own fill mode and stroke flag, for
        // example the shaded faces of a 3D preset.
        foreach (var path in outline.Paths)
        {
            var geometry = new Path { Data = path.Geometry };
            // Fill modes darken and lighten only alter solid brushes: darken at 0.6 turns a red
            // channel of 200 into 120, lighten at 0.6 turns 100 into 162. Gradient and image
            // brushes pass through unchanged.
            if (path.Fill != "none" && fill != null)
                geometry.Fill = path.Fill switch
                {
                    "darken" => Shade(fill, 0.6),
                    "darkenLess" => Shade(fill, 0.8),
                    "lighten" => Tint(fill, 0.6),
                    "lightenLess" => Tint(fill, 0.8),
                    _ => fill,
                };
            // A Path element takes no Pen, so the pen's brush, width, dashes, caps and join are
            // copied one by one. Both ends use StartLineCap, which ShapeLine sets equal to
            // EndLineCap.
            if (path.Stroke && pen != null)
            {
                geometry.Stroke = pen.Brush;
                geometry.StrokeThickness = pen.Thickness;
                geometry.StrokeDashArray = pen.DashStyle?.Dashes;
                geometry.StrokeStartLineCap = geometry.StrokeEndLineCap = pen.StartLineCap;
                geometry.StrokeLineJoin = pen.LineJoin;
                geometry.StrokeDashCap = pen.DashCap;
            }
            layer.Children.Add(geometry);
        }
        // Connector arrowheads ([MS-PPTX] ST_LineEndType): headEnd sits at the first point
        // of the open path, tailEnd at the last, each oriented along its end segment.
        if (pen != null && lnElement != null)
            AddArrowHeads(layer, outline, lnElement, pen);

        // Flips are applied to the geometry layer only, not to the container, so the text added
        // later is never mirrored.
        if (flipH || flipV)
        {
            layer.RenderTransformOrigin = new Point(0.5, 0.5);
            layer.RenderTransform = new ScaleTransform(flipH ? -1 : 1, flipV ? -1 : 1);
        }
        container.Children.Add(layer);

        // Text body.
        var txBody = Ooxml.Child(shape, "txBody");
        // An edit prompt needs all three conditions: edit mode, a placeholder, and a slide sheet.
        // Layout and master placeholders never show one.
        var ph = Placeholders.Ph(shape);
        var editPrompt = ctx.EditMode && ph != null && ctx.Sheet is SlidePart
            ? Placeholders.Prompt(Placeholders.Type(ph)) : null;
        // Text is built when the shape has a body, or when it is an empty slide placeholder with a
        // prompt to show in edit mode.
        if (txBody != null || (editPrompt != null && editPrompt.Length > 0))
        {
            // Placeholder prompts ("Click to add title") are an editor affordance only:
            // placeholders show them on slides in edit mode, other shapes stay empty.
            var chain2 = TextChain(shape, chain, style, ctx);
            // One bodyPr per chain level, null where a level has none, so BodyProps.From can merge
            // them in inheritance order.
            var bodyPrs = chain.Select(s => Ooxml.Child(s, "txBody") is { } b ? Ooxml.Child(b, "bodyPr") : null).ToList();
            var bodyProps = BodyProps.From(bodyPrs);
            var textRect = outline.TextRect;
            // txXfrm overrides the body inset area: rotated labels (vert="vert270") live in a
            // tall narrow box turned 90 degrees; its off/ext are unrotated, so convert to
            // shape-local coordinates and let the shape container's own rotation apply.
            var txXfrm = Ooxml.Child(shape, "txXfrm");
            // Without txXfrm the text sits in the geometry's text rectangle, which the preset or
            // custom geometry defines.
            if (txXfrm != null)
            {
                var off = Ooxml.Child(txXfrm, "off");
                var ext = Ooxml.Child(txXfrm, "ext");
                if (off != null && ext != null)
                    textRect = new Rect(Ooxml.Px(Ooxml.AttrLong(off, "x") ?? 0) - rect.X, Ooxml.Px(Ooxml.AttrLong(off, "y") ?? 0) - rect.Y,
                        Ooxml.Px(Ooxml.AttrLong(ext, "cx") ?? 0), Ooxml.Px(Ooxml.AttrLong(ext, "cy") ?? 0));
            }
            var text = TextRenderer.Render(txBody, chain2, bodyProps, textRect.Size, ctx, editPrompt);
            // The overlay finds text layers by this uid when it replaces them with an editor.
            text.Uid = TextLayerUid;
            Canvas.SetLeft(text, textRect.X);
            Canvas.SetTop(text, textRect.Y);
            // A flipV shape turns its text back 180 degrees so it stays readable.
            if (flipV)
            {
                text.RenderTransformOrigin = new Point(0.5, 0.5);
                text.RenderTransform = new RotateTransform(180);
            }
            // Text is added after the geometry layer so it paints above the fill and outline.
            container.Children.Add(text);
        }
        // Editable but empty placeholder: a visible frame in edit mode, slide unchanged.
        if (editPrompt != null && editPrompt.Length > 0 && IsEmptyText(txBody))
        {
            container.Children.Add(new Rectangle
            {
                Width = bounds.Width, Height = bounds.Height,
                Stroke = Brushes.DarkGray, StrokeThickness = 1,
                StrokeDashArray = new DoubleCollection { 4, 3 }, IsHitTestVisible = false,
            });
        }

        // The shadow goes on the whole container, so text casts it along with the shape.
        ApplyEffects(container, spPrs, style, ctx, fill != null);
        // Rotation is applied last, around the container's center, turning geometry and text
        // together.
        return Wrap(container, shape, bounds, rotation, rect);
    }

    /// <summary>
    /// Whitespace-only runs count as text; only an absent body or empty a:t runs make the shape
    /// empty.
    /// </summary>
    private static bool IsEmptyText(XElement? txBody) => txBody == null ||
        !txBody.Descendants().Any(e => e.Name.LocalName == "t" && e.Value.Length > 0);

    /// <summary>
    /// raw is the unmapped slide rectangle and bounds the mapped one; they differ only inside
    /// groups.
    /// </summary>
    private static FrameworkElement Wrap(FrameworkElement element, XElement shape, Rect bounds, double rotation, Rect raw)
    {
        // Rotating about the center matches the OOXML rule that rot turns a shape around its own
        // middle.
        if (rotation != 0)
        {
            element.RenderTransformOrigin = new Point(0.5, 0.5);
            element.RenderTransform = new RotateTransform(rotation);
        }
        // The tag replaces any earlier Tag, so this is the single place where rendered elements
        // get their link back to the XML.
        element.Tag = new ShapeTag(shape, bounds, rotation, raw);
        return element;
    }

    // Source element, mapped bounds, rotation (deg) and raw slide rect of a rendered shape.
    public sealed record ShapeTag(XElement Element, Rect Bounds, double Rotation, Rect Raw);

    // Text-body metadata of a shape for click-to-edit: the text style chain, the body
    // properties and the text rect inside the shape.
    public sealed record TextLayoutInfo(TextStyleChain Chain, BodyProps Body, Rect TextRect);
    /// <summary>
    /// Repeats the text part of ShapeElement for a given size, so an editor positions its text the
    /// same way as the renderer. It leaves out the txXfrm override and always returns the
    /// geometry's text rectangle.
    /// </summary>
    public static TextLayoutInfo TextLayout(XElement shape, RenderContext ctx, Size size)
    {
        var chain = Placeholders.Chain(shape, ctx);
        var style = chain.Select(s => Ooxml.Child(s, "style")).FirstOrDefault(s => s != null);
        var spPrs = chain.Select(s => Ooxml.Child(s, "spPr")).ToList();
        var outline = ShapeGeometry.Build(spPrs.Select(p => p == null ? null : p.Elements().FirstOrDefault(e =>
            e.Name.LocalName is "prstGeom" or "custGeom")).FirstOrDefault(g => g != null),
            Math.Max(size.Width, 0.01), Math.Max(size.Height, 0.01));
        var bodyPrs = chain.Select(s => Ooxml.Child(s, "txBody") is { } b ? Ooxml.Child(b, "bodyPr") : null).ToList();
        return new TextLayoutInfo(TextChain(shape, chain, style, ctx), BodyProps.From(bodyPrs), outline.TextRect);
    }

    /// <summary>
    /// List order is the precedence order: the shape's own lstStyle first, then each inherited
    /// placeholder's lstStyle, then the master level. A placeholder takes the master txStyles entry
    /// for its type; any other shape falls back to the presentation's defaultTextStyle and then the
    /// master's otherStyle.
    /// </summary>
    private static TextStyleChain TextChain(XElement shape, List<XElement> chain, XElement? style, RenderContext ctx)
    {
        var lst = new List<XElement?>();
        foreach (var s in chain) lst.Add(Ooxml.Child(s, "txBody") is { } b ? Ooxml.Child(b, "lstStyle") : null);
        var txStyles = ctx.MasterRoot?.Element(Ooxml.P + "txStyles");
        var ph = Placeholders.Ph(shape);
        if (ph != null) lst.Add(txStyles?.Element(Ooxml.P + Placeholders.TextStyle(Placeholders.Type(ph))));
        else
        {
            lst.Add(ctx.Doc.Root.Element(Ooxml.P + "defaultTextStyle"));
            lst.Add(txStyles?.Element(Ooxml.P + "otherStyle"));
        }
        // A fontRef in the shape style supplies a default text color and a theme font token: major
        // maps to the heading font token and minor to the body font token, anything else to none.
        var fontRef = style != null ? Ooxml.Child(style, "fontRef") : null;
        Color? fontColor = fontRef != null ? ctx.Color(fontRef) : null;
        return new TextStyleChain(lst, 1, fontColor, fontRef != null ? Ooxml.Attr(fontRef, "idx") switch
        {
            "major" => "+mj-lt",
            "minor" => "+mn-lt",
            _ => null,
        } : null);
    }

    /// <summary>
    /// The picture's position follows the placeholder chain, but fill, line, geometry and effects
    /// come only from its own spPr and style.
    /// </summary>
    private static FrameworkElement? Picture(XElement pic, RenderContext ctx, Func<Rect, Rect> map)
    {
        var (rect, rotation, flipH, flipV) = Transform(Placeholders.Chain(pic, ctx));
        if (rect.IsEmpty) return null;
        var bounds = map(rect);
        var spPr = Ooxml.Child(pic, "spPr");
        var pStyle = Ooxml.Child(pic, "style");
        var spPrs = new List<XElement?> { spPr };
        var blip = Ooxml.Child(pic, "blipFill");
        // The image brush is laid out over the picture's local box, so srcRect and tile settings
        // apply relative to it; with no picture image it is null.
        Brush? fillBrush = BlipBrush(blip, ctx, new Rect(0, 0, bounds.Width, bounds.Height), null);
        // Picture geometry (rounded corners/ellipse mask) with the line frame and effects.
        var outline = ShapeGeometry.Build(spPr?.Elements().FirstOrDefault(e =>
            e.Name.LocalName is "prstGeom" or "custGeom"), Math.Max(bounds.Width, 0.01), Math.Max(bounds.Height, 0.01));
        var container = new Canvas { Width = bounds.Width, Height = bounds.Height };
        Canvas.SetLeft(container, bounds.X);
        Canvas.SetTop(container, bounds.Y);
        var layer = new Canvas { Width = bounds.Width, Height = bounds.Height };
        var (pen, _) = ShapeLine(spPrs, pStyle, ctx, new Rect(0, 0, bounds.Width, bounds.Height));
        foreach (var path in outline.Paths)
        {
            // Every path of the geometry is filled with the image, so a rounded-rectangle or
            // ellipse geometry clips the picture to that outline.
            var geometry = new Path { Data = path.Geometry, Fill = path.Fill == "none" ? null : fillBrush };
            // Pictures take only the pen's brush, width and dashes; caps, joins and arrowheads are
            // not used here.
            if (pen != null && path.Stroke) { geometry.Stroke = pen.Brush; geometry.StrokeThickness = pen.Thickness; geometry.StrokeDashArray = pen.DashStyle?.Dashes; }
            layer.Children.Add(geometry);
        }
        if (flipH || flipV)
        {
            layer.RenderTransformOrigin = new Point(0.5, 0.5);
            layer.RenderTransform = new ScaleTransform(flipH ? -1 : 1, flipV ? -1 : 1);
        }
        container.Children.Add(layer);
        // An empty picture placeholder in edit mode gets a dashed frame so its area stays visible
        // and clickable.
        if (fillBrush == null && ctx.EditMode && Placeholders.Ph(pic) != null)
            container.Children.Add(new Rectangle { Width = bounds.Width, Height = bounds.Height, Stroke = Brushes.DarkGray, StrokeDashArray = new DoubleCollection { 4, 3 } });
        // Pictures always count as filled for the shadow.
        ApplyEffects(container, new List<XElement?> { spPr }, pStyle, ctx, filled: true);
        return Wrap(container, pic, bounds, rotation, rect);
    }

    // blipFill -> ImageBrush honoring srcRect (uniform crop), tile, and image alpha.
    private static Brush? BlipBrush(XElement? blipFill, RenderContext ctx, Rect bounds, Color? placeholder)
    {
        // Without a:blip there is no image; a null blipFill also returns null.
        var blip = blipFill == null ? null : Ooxml.Child(blipFill, "blip");
        if (blip == null) return null;
        // The image is loaded through the owner part, so the relationship id resolves against the
        // slide, layout or master that holds the shape. The color map and the placeholder color
        // let the loader apply color effects.
        var source = ctx.Images.Load(ctx.Owner, blip, ctx.Colors, placeholder);
        if (source == null) return null;
        // Stretch.Fill maps the (cropped) image onto the full box, ignoring aspect ratio, as the
        // shape extent decides.
        var brush = new ImageBrush(source) { Stretch = Stretch.Fill };

        var srcRect = Ooxml.Child(blipFill!, "srcRect");
        if (srcRect != null)
        {
            // Crop edges are in 100000ths of the image size and turn into a relative viewbox.
            // Example: l 10000 and r 20000 keep the span from 0.1 to 0.8, a width of 0.7. Width
            // and height are kept above zero so over-cropping never yields an empty viewbox.
            var l = (Ooxml.AttrDouble(srcRect, "l") ?? 0) / 100000;
            var t = (Ooxml.AttrDouble(srcRect, "t") ?? 0) / 100000;
            var r = (Ooxml.AttrDouble(srcRect, "r") ?? 0) / 100000;
            var b = (Ooxml.AttrDouble(srcRect, "b") ?? 0) / 100000;
            brush.Viewbox = new Rect(l, t, Math.Max(0.0001, 1 - l - r), Math.Max(0.0001, 1 - t - b));
            brush.ViewboxUnits = BrushMappingMode.RelativeToBoundingBox;
        }
        var tile = Ooxml.Child(blipFill!, "tile");
        if (tile != null)
        {
            // Tile scale is in 100000ths and defaults to 100 percent. The tile size is the image's
            // natural size in device-independent units times the scale: a 300 pixel wide image at
            // 96 dpi with sx 50000 gives tiles 150 wide. A minimum of 1 keeps the viewport from
            // collapsing.
            var sx = (Ooxml.AttrDouble(tile, "sx") ?? 100000) / 100000;
            var sy = (Ooxml.AttrDouble(tile, "sy") ?? 100000) / 100000;
            brush.TileMode = TileMode.Tile;
            brush.Stretch = Stretch.None;
            brush.ViewportUnits = BrushMappingMode.Absolute;
            // tx and ty shift the tile grid from the box origin.
            brush.Viewport = new Rect(Ooxml.Px(Ooxml.AttrLong(tile, "tx") ?? 0), Ooxml.Px(Ooxml.AttrLong(tile, "ty") ?? 0),
                Math.Max(1, source.PixelWidth * 96.0 / source.DpiX * sx), Math.Max(1, source.PixelHeight * 96.0 / source.DpiY * sy));
        }
        var alpha = Ooxml.Child(blip, "alphaModFix");
        // amt is in 100000ths: 50000 gives opacity 0.5.
        if (alpha != null) brush.Opacity = (Ooxml.AttrDouble(alpha, "amt") ?? 100000) / 100000.0;
        brush.Freeze();
        return brush;
    }

    private static FrameworkElement? Group(XElement group, RenderContext ctx, Func<Rect, Rect> map)
    {
        // Only the group's own xfrm counts; groups are not resolved through placeholders.
        var (raw, rotation, flipH, flipV) = Transform(new[] { group });
        var xfrm = Ooxml.Child(Ooxml.Child(group, "grpSpPr"), "xfrm");
        // A group needs its xfrm for the child frame, so without one it is dropped along with
        // everything in it.
        if (raw.IsEmpty || xfrm == null) return null;
        var bounds = map(raw);
        var chOff = Ooxml.Child(xfrm, "chOff");
        var chExt = Ooxml.Child(xfrm, "chExt");
        var chX = Ooxml.Px(Ooxml.AttrLong(chOff, "x") ?? 0);
        var chY = Ooxml.Px(Ooxml.AttrLong(chOff, "y") ?? 0);
        var chW = Ooxml.Px(Ooxml.AttrLong(chExt, "cx") ?? 0);
        var chH = Ooxml.Px(Ooxml.AttrLong(chExt, "cy") ?? 0);
        // Scale from the child coordinate space to the group's size: a group 200 wide whose chExt
        // is 400 wide gives sx 0.5. A zero or missing child extent keeps scale 1 and avoids
        // dividing by zero.
        var sx = chW > 0 ? raw.Width / chW : 1;
        var sy = chH > 0 ? raw.Height / chH : 1;

        var container = new Canvas { Width = bounds.Width, Height = bounds.Height };
        Canvas.SetLeft(container, bounds.X);
        Canvas.SetTop(container, bounds.Y);
        // A group's own grpFill backs every frame of its children, in the shared group frame.
        var inner = ctx.WithGroupFill(Ooxml.Child(group, "grpSpPr")?.Elements().FirstOrDefault(e =>
            e.Name.LocalName is "solidFill" or "gradFill" or "blipFill" or "pattFill" or "noFill"), new Rect(0, 0, bounds.Width, bounds.Height));
        // Maps a child's raw rectangle into this container's local coordinates: subtract the child
        // offset, scale into the group's slide size, then scale again by how much this group's own
        // bounds were mapped by an outer group. Example: chOff 0, sx 0.5, no outer scaling, child
        // x 100 gives local x 50.
        Rect Child(Rect r) => new Rect((r.X - chX) * sx * (bounds.Width / Math.Max(raw.Width, 1e-4)),
                (r.Y - chY) * sy * (bounds.Height / Math.Max(raw.Height, 1e-4)),
                r.Width * sx * (bounds.Width / Math.Max(raw.Width, 1e-4)),
                r.Height * sy * (bounds.Height / Math.Max(raw.Height, 1e-4)));
        foreach (var child in Ooxml.Drawables(group))
        {
            if (Hidden(child)) continue;
            // Children go through the same dispatcher with the group mapping, so nested groups
            // compose their mappings level by level.
            var element = Shape(child, inner, Child);
            if (element != null) container.Children.Add(element);
        }
        if (flipH || flipV)
        {
            // A rotated+flipped group composes flip (about its own center) with rotation,
            // matching PowerPoint; a translate-only frame keeps the cheap wrapper.
            container.RenderTransformOrigin = new Point(0.5, 0.5);
            var group2 = new TransformGroup();
            group2.Children.Add(new ScaleTransform(flipH ? -1 : 1, flipV ? -1 : 1));
            if (rotation != 0) group2.Children.Add(new RotateTransform(rotation));
            container.RenderTransform = group2;
            // The tag is set here directly because Wrap would overwrite the composed
            // RenderTransform with a plain rotation.
            container.Tag = new ShapeTag(group, bounds, rotation, raw);
            return container;
        }
        return Wrap(container, group, bounds, rotation, raw);
    }

    private static FrameworkElement? Frame(XElement frame, RenderContext ctx, Func<Rect, Rect> map)
    {
        // Frames ignore flips; only position and rotation are read.
        var (raw, rotation, _, _) = Transform(Placeholders.Chain(frame, ctx));
        if (raw.IsEmpty) return null;
        var bounds = map(raw);
        var data = Ooxml.Path(frame, "graphic", "graphicData");
        // The graphicData uri selects the content kind; an unknown uri, or one whose content
        // cannot be built, leaves the frame out unless it is a chart.
        var uri = Ooxml.Attr(data, "uri") ?? "";

        FrameworkElement? content = null;
        // A table takes the frame's mapped size; its own layout code fills it.
        if (uri == "http://schemas.openxmlformats.org/drawingml/2006/table" && Ooxml.Child(data, "tbl") is { } table)
            content = TableRenderer.Render(table, ctx, bounds.Size);
        // Diagrams render natively; a frame holding a picture shows it; charts go to the
        // native chart engine with a placeholder as fallback.
        else if (uri == "http://schemas.openxmlformats.org/drawingml/2006/diagram")
            content = Diagram(data!, ctx, bounds);
        else
        {
            // Any graphicData holding a pic element anywhere below is drawn as that picture,
            // whatever its uri, before the chart case is checked.
            var pic = data?.Descendants().FirstOrDefault(e => e.Name.LocalName == "pic");
            if (pic != null)
            {
                // The inner picture is forced to fill the frame's box at zero origin, whatever its
                // own xfrm says.
                var inner = Picture(pic, ctx, _ => new Rect(0, 0, bounds.Width, bounds.Height));
                if (inner != null)
                {
                    Canvas.SetLeft(inner, 0);
                    Canvas.SetTop(inner, 0);
                    var frame2 = new Canvas { Width = bounds.Width, Height = bounds.Height };
                    frame2.Children.Add(inner);
                    content = frame2;
                }
            }
            else if (uri == "http://schemas.openxmlformats.org/drawingml/2006/chart")
            {
                // Native chart engine (ChartRenderer): c:chartSpace parts resolved from the
                // slide rel; a part it cannot draw falls through to the placeholder.
                var rid = Ooxml.Child(data, "chart")?.Attribute(Ooxml.R + "id")?.Value;
                // The chart relationship is looked up on the current owner part; the chart is
                // rendered with the chart part as owner so its own relationships resolve there.
                if (rid != null && ctx.Owner.TryGetPartById(rid, out var chartPart))
                {
                    var chartRoot = ctx.Doc.Xml(chartPart).Root;
                    if (chartRoot != null)
                        content = ChartRenderer.Render(chartRoot, ctx.WithOwner(chartPart), bounds.Size);
                }
            }
        }
        // Reached whenever a chart frame produced nothing: a missing relationship, an empty part,
        // or a null result from the chart engine.
        if (content == null && uri == "http://schemas.openxmlformats.org/drawingml/2006/chart")
            content = ChartPlaceholder(bounds.Size);
        if (content == null) return null;

        // Content is sized and placed here, not by the builders, so every content kind sits at the
        // frame's mapped bounds.
        content.Width = bounds.Width;
        content.Height = bounds.Height;
        Canvas.SetLeft(content, bounds.X);
        Canvas.SetTop(content, bounds.Y);
        return Wrap(content, frame, bounds, rotation, raw);
    }

    // Fallback for a chart the native engine cannot draw: a light panel with the chart
    // glyph so the slide communicates "a chart is here".
    private static FrameworkElement ChartPlaceholder(Size size)
    {
        // The panel background is black at low alpha, a faint grey over any slide background.
        var panel = new Grid
        {
            Width = size.Width, Height = size.Height,
            Background = TextRenderer.Frozen(Color.FromArgb(18, 0, 0, 0)),
        };
        panel.Children.Add(new TextBlock
        {
            Text = "\uE9D2  Grafik", FontFamily = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets, Segoe UI"), FontSize = 18,
            Foreground = Brushes.Gray,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        });
        return panel;
    }

    /// <summary>
    /// Diagrams need their data part, found through the r:dm relationship on the frame's owner;
    /// without it nothing is drawn.
    /// </summary>
    private static FrameworkElement? Diagram(XElement data, RenderContext ctx, Rect bounds)
    {
        var relIds = Ooxml.Child(data, "relIds");
        var dmRid = relIds?.Attribute(Ooxml.R + "dm")?.Value;
        if (dmRid == null || !ctx.Owner.TryGetPartById(dmRid, out var dataPart)) return null;
        var dataRoot = ctx.Doc.Xml(dataPart).Root;

        // Real diagram drawing first: the data model references a drawing part that carries
        // the laid-out dsp:spTree, rendered like any other shape tree.
        var drawRid = Ooxml.Attr(dataRoot?.Descendants().FirstOrDefault(e => e.Name.LocalName == "dataModelExt"), "relId");
        if (drawRid != null && ctx.Owner.TryGetPartById(drawRid, out var drawPart))
        {
            var spTree = ctx.Doc.Xml(drawPart).Root is { } drawing ? Ooxml.Child(drawing, "spTree") : null;
            // Shapes of the drawing part resolve images through that part, so it becomes the
            // owner.
            var inner = ctx.WithOwner(drawPart);
            var canvas = new Canvas { Width = bounds.Width, Height = bounds.Height };
            // Drawing shapes are rendered with the identity mapping, so their coordinates are
            // taken as local to the frame's canvas.
            foreach (var shape in spTree?.Elements() ?? [])
            {
                var element = Shape(shape, inner, Identity);
                if (element != null) canvas.Children.Add(element);
            }
            return canvas;
        }

        // No (readable) drawing part: lay the data model out ourselves, natively.
        var uid = relIds?.Attribute(Ooxml.R + "lo")?.Value is { } loRid && ctx.Owner.TryGetPartById(loRid, out var loPart)
            ? Ooxml.Attr(ctx.Doc.Xml(loPart).Root, "uniqueId") : null;
        if (dataRoot == null) return null;
        var (layout, extra) = SmartArt.FromDataModel(dataRoot, uid);
        var layoutCanvas = new Canvas { Width = bounds.Width, Height = bounds.Height };
        // The generated shape elements go through the normal dispatcher, with the frame's own
        // context and owner.
        foreach (var shape in SmartArt.Shapes(layout, extra, bounds.Size))
        {
            var element = Shape(shape, ctx, Identity);
            if (element != null) layoutCanvas.Children.Add(element);
        }
        return layoutCanvas;
    }

    // The fill child of a properties element (spPr, bgPr, a:ln or a theme fill entry).
    public static XElement? FillElement(XElement? container) =>
        container?.Elements().FirstOrDefault(e => e.Name.LocalName is "noFill" or "solidFill" or "gradFill"
            or "blipFill" or "pattFill" or "grpFill");

    // Shape fill: the first spPr in the inheritance chain that carries a fill wins (a grpFill
    // takes the enclosing group's fill over the group frame), else the style's fillRef
    // into the theme's fill styles.
    private static Brush? ShapeFill(List<XElement?> spPrs, XElement? style, RenderContext ctx, Rect bounds, Point shapeOrigin)
    {
        // Walks the chain from the shape outward; the first level with any fill element wins,
        // noFill included, which returns a null brush and leaves the shape unfilled.
        foreach (var sp in spPrs)
        {
            var fill = FillElement(sp);
            if (fill != null)
            {
                // A grpFill is drawn over the group's box expressed relative to this shape.
                // Example: a shape at local x 40 inside a group box starting at 0 lays the brush
                // out from x -40, so adjacent children show one continuous brush.
                if (fill.Name.LocalName == "grpFill" && ctx.GroupFill is { } gf)
                    return Fill(gf, ctx, new Rect(ctx.GroupBounds.X - shapeOrigin.X, ctx.GroupBounds.Y - shapeOrigin.Y,
                        ctx.GroupBounds.Width, ctx.GroupBounds.Height));
                return Fill(fill, ctx, bounds);
            }
        }
        var fillRef = style != null ? Ooxml.Child(style, "fillRef") : null;
        if (fillRef != null)
        {
            // Same index rule as backgrounds: 1001 and up selects a background fill, 1 to 1000 a
            // fill style, 0 nothing. The fillRef's own color replaces phClr in the theme entry.
            var idx = Ooxml.AttrInt(fillRef, "idx") ?? 0;
            var ph = ctx.Color(fillRef);
            var themeFill = idx >= 1001 ? ctx.Theme.BackgroundFills.ElementAtOrDefault(idx - 1001)
                : idx > 0 ? ctx.Theme.FillStyles.ElementAtOrDefault(idx - 1) : null;
            if (themeFill != null) return Fill(themeFill, ctx.WithThemeOwner(), bounds, ph);
        }
        return null;
    }

    // Fill element => brush; the placeholder color stands in for phClr inside theme fills.
    public static Brush? Fill(XElement? fill, RenderContext ctx, Rect bounds, Color? placeholder = null)
    {
        // The placeholder color is passed on to every kind so phClr inside theme fills resolves to
        // the referencing color.
        switch (fill?.Name.LocalName)
        {
            case "solidFill":
                return ctx.Colors.FromContainer(fill, placeholder) is { } sc ? TextRenderer.Frozen(sc) : null;
            case "gradFill":
                return Gradient(fill, ctx, bounds, placeholder);
            case "blipFill":
                return BlipBrush(fill, ctx, bounds, placeholder);
            case "pattFill":
                var fg = ctx.Colors.FromContainer(Ooxml.Child(fill, "fgClr"), placeholder) ?? Colors.Black;
                var bg = ctx.Colors.FromContainer(Ooxml.Child(fill, "bgClr"), placeholder) ?? Colors.White;
                // A pattern is drawn as one flat color: a quarter foreground and three quarters
                // background, with the alpha averaged. Black on white gives channels of 191.
                return TextRenderer.Frozen(Color.FromArgb((byte)((fg.A + bg.A) / 2), (byte)((fg.R + bg.R * 3) / 4), (byte)((fg.G + bg.G * 3) / 4), (byte)((fg.B + bg.B * 3) / 4)));
            // A grpFill with no enclosing group fill falls to the default and returns null.
            case "grpFill" when ctx.GroupFill is { } gf:
                return Fill(gf, ctx, bounds, placeholder);
            default:
                return null;
        }
    }

    // gradFill: <a:lin ang> runs the gradient line through the center of the shape's own
    // bounds, long enough to span them; <a:path> fills around <a:fillToRect>.
    private static Brush? Gradient(XElement fill, RenderContext ctx, Rect bounds, Color? placeholder)
    {
        // Stop positions are in 100000ths, so pos 50000 becomes offset 0.5; stops whose color
        // cannot be read are skipped, and with none left no brush is made.
        var stops = new GradientStopCollection();
        foreach (var gs in Ooxml.Children(Ooxml.Child(fill, "gsLst"), "gs"))
            if (ctx.Colors.FromContainer(gs, placeholder) is { } gc)
                stops.Add(new GradientStop(gc, (Ooxml.AttrDouble(gs, "pos") ?? 0) / 100000.0));
        if (stops.Count == 0) return null;
        var path = Ooxml.Child(fill, "path");
        if (path != null)
        {
            var fr = Ooxml.Child(path, "fillToRect");
            // fillToRect insets are in 100000ths from each edge and default to 50000, which puts
            // the focus at the center. Example: l 0, r 100000 moves the center to x 0, and the
            // radius becomes the full width so the gradient still reaches the far edge.
            var fl = (Ooxml.AttrDouble(fr, "l") ?? 50000) / 100000.0;
            var ft = (Ooxml.AttrDouble(fr, "t") ?? 50000) / 100000.0;
            var fri = (Ooxml.AttrDouble(fr, "r") ?? 50000) / 100000.0;
            var fb = (Ooxml.AttrDouble(fr, "b") ?? 50000) / 100000.0;
            var center = new Point((fl + 1 - fri) / 2.0, (ft + 1 - fb) / 2.0);
            var rx = Math.Max(center.X, 1 - center.X);
            var ry = Math.Max(center.Y, 1 - center.Y);
            // The brush uses absolute coordinates inside the given bounds, so a bounds rectangle
            // shifted for group or background fills moves the gradient with it.
            var c = new Point(bounds.X + center.X * bounds.Width, bounds.Y + center.Y * bounds.Height);
            var brush = new RadialGradientBrush(stops)
            {
                Center = c, GradientOrigin = c, RadiusX = rx * bounds.Width, RadiusY = ry * bounds.Height,
                MappingMode = BrushMappingMode.Absolute,
            };
            if (Ooxml.Attr(path, "path") == "circle")
            {
                // A circle path uses half the diagonal as both radii so the outer stop reaches the
                // corners: a 200 by 100 box gives about 111.8.
                var rr = Math.Sqrt(Math.Pow(rx * bounds.Width, 2) + Math.Pow(ry * bounds.Height, 2));
                brush.RadiusX = brush.RadiusY = rr;
            }
            brush.Freeze();
            return brush;
        }
        // The angle is clockwise in screen axes, like WPF's. Empty shapes keep a tiny finite
        // size so no NaN/infinity reaches StartPoint/EndPoint.
        var degrees = (Ooxml.AttrDouble(Ooxml.Child(fill, "lin"), "ang") ?? 0) / 60000.0;
        var radians = degrees * Math.PI / 180.0;
        var w = Math.Max(bounds.Width, 0.01);
        var h = Math.Max(bounds.Height, 0.01);
        var dx = Math.Cos(radians);
        var dy = Math.Sin(radians);
        // Half the projection of the box onto the gradient direction, so start and end touch the
        // box's outermost corners along that line.
        var length = (Math.Abs(w * dx) + Math.Abs(h * dy)) / 2.0;
        var middle = new Point(bounds.X + w / 2.0, bounds.Y + h / 2.0);
        var lin = new LinearGradientBrush(stops)
        {
            MappingMode = BrushMappingMode.Absolute,
            StartPoint = new Point(middle.X - dx * length, middle.Y - dy * length),
            EndPoint = new Point(middle.X + dx * length, middle.Y + dy * length),
        };
        lin.Freeze();
        return lin;
    }

    // Line => (pen, effective a:ln element): each line property comes from the shape's own
    // a:ln first, then from the theme line style its lnRef points at.
    private static (Pen? Pen, XElement? Line) ShapeLine(List<XElement?> spPrs, XElement? style, RenderContext ctx, Rect bounds)
    {
        // The first a:ln along the chain is the shape's own line; the theme line style is the
        // fallback for every property it leaves out.
        var own = spPrs.Select(p => p == null ? null : Ooxml.Child(p, "ln")).FirstOrDefault(l => l != null);
        XElement? theme = null;
        Color? placeholder = null;
        var lnRef = style != null ? Ooxml.Child(style, "lnRef") : null;
        // lnRef idx counts theme line styles from one; 0 means no theme line.
        if (lnRef != null && (Ooxml.AttrInt(lnRef, "idx") ?? 0) > 0)
        {
            theme = ctx.Theme.LineStyles.ElementAtOrDefault((Ooxml.AttrInt(lnRef, "idx") ?? 1) - 1);
            placeholder = ctx.Color(lnRef);
        }
        if (own == null && theme == null) return (null, null);
        XElement? Pick(Func<XElement, XElement?> select) =>
            (own != null ? select(own) : null) ?? (theme != null ? select(theme) : null);
        var effective = Pick(FillElement);
        // No pen when neither source gives a fill, or the fill is noFill; the line element is
        // still returned, but AddArrowHeads needs a pen, so such lines get no arrowheads either.
        if (effective == null || effective.Name.LocalName == "noFill") return (null, own ?? theme);
        var fill = Fill(effective, ctx, bounds, placeholder);
        if (fill == null) return (null, own ?? theme);
        var ownW = Ooxml.AttrLong(own, "w");
        // Width falls back from the own line to the theme line to a default, and the pen is never
        // thinner than half a unit, so hairlines stay visible.
        var widthEmu = ownW ?? Ooxml.AttrLong(theme, "w") ?? 9525;
        var pen = new Pen(fill, Math.Max(0.5, Ooxml.Px(widthEmu)));
        var cap = Ooxml.Attr(own, "cap") ?? Ooxml.Attr(theme, "cap") ?? "flat";
        // One cap value sets both ends and the dash ends.
        pen.EndLineCap = pen.StartLineCap = pen.DashCap = cap switch
        {
            "rnd" => PenLineCap.Round,
            "sq" => PenLineCap.Square,
            _ => PenLineCap.Flat,
        };
        pen.LineJoin = Pick(l => Ooxml.Child(l, "round")) != null ? PenLineJoin.Round :
            Pick(l => Ooxml.Child(l, "bevel")) != null ? PenLineJoin.Bevel : PenLineJoin.Miter;
        // Dash values in WPF are multiples of the pen thickness, so "dash" on a 2 unit pen draws 8
        // on and 6 off; solid and unknown values keep a continuous line.
        var dash = Ooxml.Attr(Pick(l => Ooxml.Child(l, "prstDash")), "val") ?? "solid";
        double[]? dashes = dash switch
        {
            "dot" or "sysDot" => [1, 1],
            "dash" => [4, 3],
            "sysDash" => [3, 1],
            "lgDash" => [8, 3],
            "dashDot" => [4, 3, 1, 3],
            "sysDashDot" => [3, 1, 1, 1],
            "lgDashDot" => [8, 3, 1, 3],
            "lgDashDotDot" => [8, 3, 1, 3, 1, 3],
            "sysDashDotDot" => [3, 1, 1, 1, 1, 1],
            _ => null,
        };
        if (dashes != null) pen.DashStyle = new DashStyle(dashes, 0);
        pen.Freeze();
        return (pen, own ?? theme);
    }

    // Connector arrowheads per [MS-PPTX] ST_LineEndType: headEnd/tailEnd on a:ln; the
    // arrow sits at the first/last point of the open path, oriented along the line, sized as
    // len x w times the stroke width (sm/med/lg = 2/3/5).
    private static void AddArrowHeads(Canvas layer, ShapeOutline outline, XElement line, Pen pen)
    {
        // Arrowheads attach to the first open path only; closed geometries have no ends.
        var path = outline.Paths.FirstOrDefault(p => p.IsOpen)?.Geometry as PathGeometry;
        var figure = path?.Figures.FirstOrDefault();
        if (figure == null || figure.Segments.Count == 0) return;
        var points = new List<Point> { figure.StartPoint };
        // Each segment contributes its end point, so curves are oriented by their end points
        // rather than their tangents; an unknown segment repeats the previous point.
        foreach (PathSegment seg in figure.Segments)
            points.Add(seg switch
            {
                LineSegment l => l.Point,
                BezierSegment b => b.Point3,
                QuadraticBezierSegment q => q.Point2,
                ArcSegment a => a.Point,
                _ => points[points.Count - 1],
            });
        if (points.Count < 2) return;
        void Arrow(XElement? end, Point tip, Point from)
        {
            var type = Ooxml.Attr(end, "type") ?? "none";
            if (type == "none") return;
            // Head size scales with the pen, at least 1 unit. Example: a 2 unit pen with w "lg"
            // and len "sm" gives a head 10 wide and 4 long.
            var size = Math.Max(pen.Thickness, 1);
            var wLen = size * SizeFactor(Ooxml.Attr(end, "w"));
            var lLen = size * SizeFactor(Ooxml.Attr(end, "len"));
            var dir = tip - from;
            // Two coinciding points give no direction, so no head is drawn at that end.
            if (dir.Length < 0.001) return;
            dir.Normalize();
            var normal = new Vector(-dir.Y, dir.X);
            // back is the point on the line one head length behind the tip; normal is
            // perpendicular to the line, so the wing points sit half a head width to either side.
            var back = tip - dir * lLen;
            Geometry geometry = type switch
            {
                "oval" => new EllipseGeometry(tip - dir * lLen / 2, lLen / 2, wLen / 2),
                "diamond" => Polygon(tip, back + normal * wLen / 2 + dir * lLen / 2, back, back - normal * wLen / 2 + dir * lLen / 2),
                "stealth" => Polygon(tip, back + normal * wLen / 2, back + dir * lLen * 0.35, back - normal * wLen / 2),
                "arrow" => Polyline(back + normal * wLen / 2, tip, back - normal * wLen / 2),
                _ => Polygon(tip, back + normal * wLen / 2, back - normal * wLen / 2), // triangle
            };
            var head = new System.Windows.Shapes.Path { Data = geometry, Stroke = pen.Brush, StrokeThickness = pen.Thickness, StrokeLineJoin = PenLineJoin.Round };
            // An open arrow head only strokes its two wings; every other type fills the head.
            if (type != "arrow") head.Fill = pen.Brush;
            layer.Children.Add(head);
        }
        // The head end points back toward the second point, and the tail end toward the
        // second-to-last, so both heads point outward.
        Arrow(Ooxml.Child(line, "headEnd"), points[0], points[1]);
        Arrow(Ooxml.Child(line, "tailEnd"), points[points.Count - 1], points[points.Count - 2]);
    }
    /// <summary>
    /// Absent or unrecognized sizes count as medium.
    /// </summary>
    internal static double SizeFactor(string? v) => v switch { "sm" => 2, "lg" => 5, _ => 3 };
    /// <summary>
    /// Closed and filled; callers pass the tip first and the remaining corners in order.
    /// </summary>
    private static Geometry Polygon(params Point[] points)
    {
        var figure = new PathFigure { StartPoint = points[0], IsClosed = true, IsFilled = true };
        foreach (var p in points.Skip(1)) figure.Segments.Add(new LineSegment(p, true));
        return new PathGeometry([figure]);
    }
    /// <summary>
    /// Open and unfilled, so only the stroke is drawn.
    /// </summary>
    private static Geometry Polyline(params Point[] points)
    {
        var figure = new PathFigure { StartPoint = points[0], IsClosed = false, IsFilled = false };
        foreach (var p in points.Skip(1)) figure.Segments.Add(new LineSegment(p, true));
        return new PathGeometry([figure]);
    }

    // effectLst outer shadow (dist/dir/blurRad and its color), explicit or through the
    // theme effectRef index, approximated as a DropShadowEffect.
    private static void ApplyEffects(FrameworkElement element, List<XElement?> spPrs, XElement? style, RenderContext ctx, bool filled)
    {
        // The first effectLst along the chain wins.
        var effLst = spPrs.Select(p => p == null ? null : Ooxml.Child(p, "effectLst")).FirstOrDefault(e => e != null);
        // The theme effect style is consulted only when no level has an effectLst or effectDag, so
        // an explicit empty effect list turns the theme shadow off.
        if (effLst == null && spPrs.All(p => p == null || Ooxml.Child(p, "effectDag") == null))
        {
            var effStyle = style != null ? Ooxml.Child(style, "effectRef") : null;
            if (effStyle != null && (Ooxml.AttrInt(effStyle, "idx") ?? 0) > 0)
                effLst = Ooxml.Child(ctx.Theme.EffectStyles.ElementAtOrDefault((Ooxml.AttrInt(effStyle, "idx") ?? 1) - 1), "effectLst");
        }
        // Only the outer shadow is drawn; other effects in the list have no effect here.
        var shadow = effLst != null ? Ooxml.Child(effLst, "outerShdw") : null;
        if (shadow == null) return;
        var effectRef = style != null ? Ooxml.Child(style, "effectRef") : null;
        // The effectRef color stands in for phClr in the shadow's color; without a usable color
        // the shadow is black at alpha 100.
        var color = ctx.Colors.FromContainer(shadow, effectRef != null ? ctx.Color(effectRef) : null)
            ?? Color.FromArgb(100, 0, 0, 0);
        var dist = Ooxml.Px(Ooxml.AttrLong(shadow, "dist") ?? 0);
        var dir = (Ooxml.AttrDouble(shadow, "dir") ?? 0) / 60000.0;
        // WPF takes the shadow's alpha as Opacity, so the color is passed fully opaque and its
        // alpha moves into Opacity.
        element.Effect = new System.Windows.Media.Effects.DropShadowEffect
        {
            Color = Color.FromRgb(color.R, color.G, color.B),
            Opacity = color.A / 255.0,
            BlurRadius = Ooxml.Px(Ooxml.AttrLong(shadow, "blurRad") ?? 0),
            ShadowDepth = dist,
            Direction = 360 - dir,
            RenderingBias = System.Windows.Media.Effects.RenderingBias.Performance,
        };
    }

    /// <summary>
    /// Multiplies each color channel by the factor and keeps alpha; non-solid brushes are returned
    /// unchanged.
    /// </summary>
    private static Brush Shade(Brush brush, double factor)
    {
        if (brush is not SolidColorBrush sc) return brush;
        return TextRenderer.Frozen(Color.FromArgb(sc.Color.A, (byte)(sc.Color.R * factor), (byte)(sc.Color.G * factor), (byte)(sc.Color.B * factor)));
    }
    /// <summary>
    /// Moves each channel toward 255 by keeping only the given share of its distance from white;
    /// alpha is kept.
    /// </summary>
    private static Brush Tint(Brush brush, double factor)
    {
        if (brush is not SolidColorBrush sc) return brush;
        return TextRenderer.Frozen(Color.FromArgb(sc.Color.A,
            (byte)(255 - (255 - sc.Color.R) * factor), (byte)(255 - (255 - sc.Color.G) * factor), (byte)(255 - (255 - sc.Color.B) * factor)));
    }
}
