/*
 * Adds, edits, reorders, regroups and removes the animation effects of the current slide, and
 * shows their click numbers as badges. Each change reads the slide's effect list with
 * Animations.Read, changes that list by position, and writes it back with Animations.Write inside
 * a named Doc.Edit step on that slide. SelectedEffectIndices decides which effects a command
 * touches: the rows picked in the animation pane when it is open, otherwise the effects owned by
 * the shapes selected on the canvas. After editing, adding or moving effects, the pane is set to
 * select the affected rows.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Xml.Linq;
using DocumentFormat.OpenXml.Packaging;
using Microsoft.Win32;
using Zenmetix.App.Modules.Presentation.Model;
using Zenmetix.App.Modules.Presentation.Render;
using P = DocumentFormat.OpenXml.Presentation;

namespace Zenmetix.App.Modules.Presentation.Editor;

/// <summary>The opened presentation: sidebar (Slides/Outline), editor canvas, and the Office-style ribbon.</summary>
public sealed partial class PresentationView : DockPanel
{
    // ─── animations ───────────────────────────────────────────
    private MenuItem EffectItem(AnimationPreset preset, bool add)
    {
        // Path effects get their own glyph; every class is tinted by ClassBrush.
        var item = new MenuItem
        {
            Header = preset.Name,
            Icon = new TextBlock { Text = preset.Class == "path" ? "\uE7AD" : "\uE735", FontFamily = Ribbon.Icons, FontSize = 14, Foreground = ClassBrush(preset.Class) },
        };
        item.Click += (_, _) =>
        {
            // The same preset serves the add menu and the change menu. Changing runs EditEffects
            // with a do-nothing edit step and swaps each selected effect for the preset through
            // the replace function, with Keep carrying over the old duration.
            if (add)
                AddAnimation(preset);
            else
                EditEffects("Efekti değiştir", _ => { }, e => Keep(Animations.Change(e, preset), e));
        };
        return item;
    }

    // Keep the length the user set; only the effect changes.
    private static AnimationEffect Keep(AnimationEffect changed, AnimationEffect old)
    {
        // Mutates and returns the new effect rather than copying it, so callers can use it
        // directly as a replacement.
        changed.Duration = old.Duration;
        return changed;
    }

    /// <summary>
    /// Reads the slide XML again on every call, so indices always refer to the current order of
    /// effects in the slide timing. With no document or slide, the list is empty.
    /// </summary>
    private List<AnimationEffect> CurrentEffects() =>
        Doc != null && _editor.Slide != null ? Animations.Read(Doc.SlideRoot(_editor.Slide)) : [];

    private List<AnimationEffect> SelectedEffects() =>
        SelectedEffectIndices().Select(i => CurrentEffects()[i]).ToList();

    private List<int> SelectedEffectIndices()
    {
        // Pane rows count only while the side column is open and hosts the animation pane. Rows
        // past the end of the effect list are dropped.
        var effects = CurrentEffects();
        var rows = _paneColumn.Width.Value > 0 && _sidePane.Child == _animationPane
            ? (_animationPane!.SelectedIndices.Where(i => i < effects.Count)).ToList() : [];
        if (rows.Count > 0)
            return rows;
        // Click a shape in the slide first: the pane shows the effects that shape owns.
        var ids = _editor.Selection.Select(s => (uint)ShapeOps.Id(s)).ToHashSet();
        // Fallback example: if shape 7 owns effects 0 and 2 and shape 9 owns effect 1, selecting
        // shape 7 yields [0, 2].
        return effects.Select((e, i) => (e, i)).Where(x => ids.Contains(x.e.ShapeId)).Select(x => x.i).ToList();
    }

    private void EditEffects(string name, Action<AnimationEffect> change, Func<AnimationEffect, AnimationEffect>? replace = null)
    {
        if (Doc == null || _editor.Slide is not { } slide)
            return;
        // Indices are taken before the edit and used inside it. Each one is checked again against
        // the fresh list, so a shorter list skips the missing rows.
        var indices = SelectedEffectIndices();
        if (indices.Count == 0)
            return;
        Doc.Edit(name, () =>
        {
            var root = Doc.SlideRoot(slide);
            var effects = Animations.Read(root);
            foreach (var i in indices.Where(i => i < effects.Count))
            {
                // Replace runs first, so the change step acts on the swapped-in effect and not on
                // the old one.
                if (replace != null)
                    effects[i] = replace(effects[i]);
                change(effects[i]);
            }
            Animations.Write(root, effects);
        }, slide);
        // Replacing an effect keeps its position, so the same rows stay selected.
        _animationPane!.Select(indices);
    }

    private void AddAnimation(AnimationPreset preset)
    {
        if (Doc == null || _editor.Slide is not { } slide || _editor.Selection.Count == 0)
            return;
        // Commits any open text edit first, so paragraph detection sees the final text.
        _editor.EndTextEdit(true);
        // Each shape inside a group is lifted to its outermost group. Distinct stops two shapes in
        // the same group from adding the same effect twice.
        var shapes = _editor.Selection.Select(TopLevel).Distinct().ToList();
        var firstNew = 0;
        Doc.Edit("Animasyon ekle", () =>
        {
            var root = Doc.SlideRoot(slide);
            var effects = Animations.Read(root);
            // Remembers where the new effects start, so they can be selected afterwards.
            firstNew = effects.Count;
            var first = true;
            foreach (var shape in shapes)
            {
                var shapeId = (uint)ShapeOps.Id(shape);
                // Path animations name an absolute shape start, so a fan of them would collapse to
                // one spot; they always play on the shape as a whole.
                var paragraphs = ByParagraph(shape) ? ParagraphIndices(shape) : [];
                if (paragraphs.Count > 1 && preset.Class != "path")
                    foreach (var p in paragraphs)
                    {
                        effects.Add(Animations.Create(preset, shapeId, p, first ? "click" : "click"));
                        first = false;
                    }
                else
                    effects.Add(Animations.Create(preset, shapeId, null, first ? "click" : "with"));
                // Only the first effect of the batch starts on a click. Later whole-shape effects
                // play with the previous one, so selecting two pictures gives one click that
                // animates both.
                first = false;
            }
            Animations.Write(root, effects);
        }, slide);
        // Example: with 3 existing effects and 2 added, rows 3 and 4 are selected.
        _animationPane!.Select(Enumerable.Range(firstNew, CurrentEffects().Count - firstNew).ToList());
        if (_paneColumn.Width.Value == 0 && CurrentEffects().Count > 0)
            UpdateAnimationState();
    }

    private XElement? TopLevel(XElement shape)
    {
        var tree = Doc == null || _editor.Slide == null ? null : ShapeOps.Tree(Doc.SlideRoot(_editor.Slide));
        var node = shape;
        // Climbs only through grpSp parents and stops at the slide's shape tree or any spTree, so
        // the result is the outermost group or the shape itself.
        while (node.Parent is { } parent && parent != tree && parent.Name.LocalName != "spTree")
        {
            if (parent.Name.LocalName == "grpSp")
                node = parent;
            else
                break;
        }
        return node;
    }

    private static bool ByParagraph(XElement shape) =>
        Placeholders.Ph(shape) is { } ph && Placeholders.Type(ph) is "body" or "obj" or "subTitle" && shape.Name.LocalName == "sp";

    private static List<int> ParagraphIndices(XElement shape)
    {
        var result = new List<int>();
        var index = 0;
        // The index counts every paragraph, but only paragraphs with visible text are listed. For
        // the paragraphs "A", "" and "B", the result is [0, 2], which matches their positions in
        // txBody.
        foreach (var p in shape.Element(Ooxml.P + "txBody")?.Elements(Ooxml.A + "p") ?? [])
        {
            if (p.Descendants(Ooxml.A + "t").Any(t => t.Value.Trim().Length > 0))
                result.Add(index);
            index++;
        }
        return result;
    }

    private void RemoveAnimations()
    {
        if (Doc == null || _editor.Slide is not { } slide)
            return;
        var indices = SelectedEffectIndices().ToHashSet();
        if (indices.Count == 0)
            return;
        Doc.Edit("Animasyonu kaldır", () =>
        {
            var root = Doc.SlideRoot(slide);
            // Filters by position against the freshly read list, so the effects kept stay in their
            // original order.
            var kept = Animations.Read(root).Where((_, i) => !indices.Contains(i)).ToList();
            Animations.Write(root, kept);
        }, slide);
    }

    /// <summary>Move the selected effects one step earlier (-1) or later (+1).</summary>
    private void MoveEffects(int delta)
    {
        if (Doc == null || _editor.Slide is not { } slide)
            return;
        var indices = SelectedEffectIndices().OrderBy(i => i).ToList();
        if (indices.Count == 0)
            return;
        var all = CurrentEffects();
        // A selection already at the top cannot move up, and one at the bottom cannot move down.
        // In those cases the method does nothing.
        if (delta < 0 && indices[0] == 0 || delta > 0 && indices[^1] >= all.Count - 1)
            return;
        var moved = new List<int>();
        Doc.Edit("Efekti taşı", () =>
        {
            var root = Doc.SlideRoot(slide);
            var effects = Animations.Read(root);
            var chosen = indices.Select(i => effects[i]).ToList();
            // The chosen effects go back in as one block, starting at the first selected index
            // plus delta. Clamping keeps the block inside the shortened list.
            var to = Math.Clamp(indices[0] + delta, 0, effects.Count - chosen.Count);
            // Removing in descending order keeps the lower indices valid. Example: 5 effects,
            // selection {1, 3} and delta +1 give to = 2. Removing 3 and then 1 leaves 3 effects,
            // and the block is inserted at rows 2 and 3. A scattered selection becomes contiguous.
            foreach (var i in indices.AsEnumerable().Reverse())
                effects.RemoveAt(i);
            effects.InsertRange(to, chosen);
            moved.AddRange(Enumerable.Range(to, chosen.Count));
            Animations.Write(root, effects);
        }, slide);
        _animationPane!.Select(moved);
    }

    /// <summary>Change how the selected effect(s) regroup: whole shape vs. paragraph by paragraph.</summary>
    private void Regroup(XElement shape, AnimationEffect sample, bool byParagraph)
    {
        // If the sample's class, preset and subtype match no known preset, nothing changes.
        if (Doc == null || _editor.Slide is not { } slide
            || AnimationPresets.Find(sample.Class, sample.PresetId, sample.Subtype) is not { } preset)
            return;
        Doc.Edit("Efekt seçenekleri", () =>
        {
            var root = Doc.SlideRoot(slide);
            var effects = Animations.Read(root);
            // An effect belongs to the group when it has the same shape, class and preset. The
            // earliest one supplies the position, start mode and duration for the rebuilt effects.
            var first = effects.FindIndex(e => e.ShapeId == sample.ShapeId && e.Class == sample.Class && e.PresetId == sample.PresetId);
            if (first < 0)
                return;
            var start = effects[first].Start;
            var duration = effects[first].Duration;
            effects.RemoveAll(e => e.ShapeId == sample.ShapeId && e.Class == sample.Class && e.PresetId == sample.PresetId);
            // When split by paragraph, the first paragraph keeps the original start and the rest
            // wait for clicks. Every rebuilt effect keeps the original duration.
            List<AnimationEffect> made = byParagraph
                ? [.. ParagraphIndices(shape).Select((p, i) => Animations.Create(preset, sample.ShapeId, p, i == 0 ? start : "click"))]
                : [Animations.Create(preset, sample.ShapeId, null, start)];
            foreach (var e in made)
                e.Duration = duration;
            effects.InsertRange(Math.Min(first, effects.Count), made);
            Animations.Write(root, effects);
        }, slide);
    }

    /// <summary>Start / delay / duration / direction for the selected effect(s) (PowerPoint's Efekt Seçenekleri).</summary>
    private void EffectOptionsDialog()
    {
        // The dialog is filled from the first selected effect, but the choices made are applied to
        // all selected effects.
        var effects = SelectedEffects();
        if (effects.Count == 0)
            return;
        var first = effects[0];

        var start = new ComboBox { Margin = new Thickness(0, 2, 0, 8) };
        foreach (var s in new[] { "Tıklatıldığında", "Öncekiyle", "Öncekinden sonra" })
            start.Items.Add(s);
        // Any start value other than "with" or "after" shows as on-click.
        start.SelectedIndex = first.Start switch { "with" => 1, "after" => 2, _ => 0 };

        var delay = new TextBox { Text = Seconds(first.Delay), Margin = new Thickness(0, 2, 0, 8) };
        var duration = new TextBox { Text = Seconds(first.Duration), Margin = new Thickness(0, 2, 0, 8) };

        var repeat = new ComboBox { Margin = new Thickness(0, 2, 0, 8) };
        (string Label, double Value)[] repeats =
            [("(yok)", 1), ("2", 2), ("3", 3), ("4", 4), ("5", 5), ("10", 10), ("Slaydın sonuna kadar", 0)];
        foreach (var (label, _) in repeats)
            repeat.Items.Add(label);
        // A repeat value not in the table falls back to "(yok)", whose value is 1. A value of 0
        // means "until the end of the slide".
        repeat.SelectedIndex = Math.Max(0, Array.FindIndex(repeats, r => r.Value == first.Repeat));

        var direction = new ComboBox { Margin = new Thickness(0, 2, 0, 8) };
        // Only variants that have a direction label are offered. If the current subtype has none,
        // the selection stays at -1 and no direction is applied.
        var options = AnimationPresets.Options(first.Class, first.PresetId).Where(o => o.Option != null).ToList();
        foreach (var o in options)
            direction.Items.Add(o.Option);
        direction.SelectedIndex = options.FindIndex(o => o.Subtype == first.Subtype);

        var panel = new StackPanel { Margin = new Thickness(16) };
        panel.Children.Add(new TextBlock { Text = $"{AnimationPresets.ClassName(first.Class)}: {first.Name}", FontWeight = FontWeights.SemiBold, FontSize = 14, Margin = new Thickness(0, 0, 0, 10) });
        if (options.Count > 0)
        {
            panel.Children.Add(new TextBlock { Text = "Yön" });
            panel.Children.Add(direction);
        }
        panel.Children.Add(new TextBlock { Text = "Başlat" });
        panel.Children.Add(start);
        panel.Children.Add(new TextBlock { Text = "Gecikme (saniye)" });
        panel.Children.Add(delay);
        panel.Children.Add(new TextBlock { Text = "Süre (saniye)" });
        panel.Children.Add(duration);
        panel.Children.Add(new TextBlock { Text = "Tekrarla" });
        panel.Children.Add(repeat);

        var ok = new Button { Content = "Tamam", IsDefault = true, Width = 86, Margin = new Thickness(0, 6, 8, 0) };
        var cancel = new Button { Content = "Vazgeç", IsCancel = true, Width = 86, Margin = new Thickness(0, 6, 0, 0) };
        panel.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Children = { ok, cancel } });
        // Owned by the host window and centred on it. Cancel closes the dialog through IsCancel,
        // and OK sets DialogResult to true.
        var dialog = new Window { Title = "Efekt seçenekleri", Width = 320, SizeToContent = SizeToContent.Height, ResizeMode = ResizeMode.NoResize, WindowStartupLocation = WindowStartupLocation.CenterOwner, Owner = Window.GetWindow(this), ShowInTaskbar = false, Content = panel };
        ok.Click += (_, _) => dialog.DialogResult = true;
        if (dialog.ShowDialog() != true)
            return;

        var subtype = direction.SelectedIndex >= 0 && direction.SelectedIndex < options.Count ? options[direction.SelectedIndex] : null;
        EditEffects("Efekt seçenekleri", e =>
        {
            e.Start = start.SelectedIndex switch { 1 => "with", 2 => "after", _ => "click" };
            // Times are typed in seconds and stored as milliseconds. A delay that does not parse
            // is left as it was. A duration must also be positive, so 0 keeps the old length.
            if (Seconds(delay.Text) is { } d)
                e.Delay = d * 1000;
            if (Seconds(duration.Text) is { } s && s > 0)
                e.Duration = s * 1000;
            e.Repeat = repeats[Math.Max(0, repeat.SelectedIndex)].Value;
        }, subtype == null ? null : e =>
            e.Class == subtype.Class && e.PresetId == subtype.Id && e.Subtype != subtype.Subtype ? Keep(Animations.Change(e, subtype), e) : e);
    }

    /// <summary>Badges for animated shapes: the number of the click each effect plays on.</summary>
    private IEnumerable<(int ShapeId, string Text, Brush Fill)> Badges()
    {
        var effects = CurrentEffects();
        var number = 0;
        for (var i = 0; i < effects.Count; i++)
        {
            // Each on-click effect raises the count. "with" and "after" effects show the number of
            // the most recent click. Example: click, with, click gives badges 1, 1, 2.
            if (effects[i].Start == "click" || i == 0)
                number += effects[i].Start == "click" ? 1 : 0;
            yield return ((int)effects[i].ShapeId, number.ToString(System.Globalization.CultureInfo.InvariantCulture), ClassBrush(effects[i].Class));
        }
    }
}
