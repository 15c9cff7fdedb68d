using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using DocumentFormat.OpenXml.Packaging;
using Zenmetix.App.Modules.Presentation.Model;

namespace Zenmetix.App.Modules.Presentation.Editor;

public sealed partial class PresentationView : DockPanel
{
    /// <summary>
    /// The Geçişler tab — PowerPoint's slide transitions: the preview, the transition
    /// galleries with their effect options, and the timing.
    /// </summary>
    private System.Windows.UIElement TransitionsTab()
    {
        _transName = new TextBlock
        {
            Text = "Yok", FontSize = 12, Foreground = Ribbon.Muted,
            Margin = new Thickness(4, 2, 4, 2), MaxWidth = 150, TextTrimming = TextTrimming.CharacterEllipsis,
        };
        _transDuration = Field("Geçişin süresi (saniye)", ApplyTransitionTiming);
        _transAfter = Field("Bu kadar saniye sonra kendiliğinden ilerle", ApplyTransitionTiming);
        _transOnClick = new CheckBox { Content = "Fare tıklatıldığında", Margin = new Thickness(2, 3, 2, 3), IsChecked = true };
        _transOnClick.Click += (_, _) => ApplyTransitionTiming();
        _transAfterCheck = new CheckBox { Content = "Sonra:", Margin = new Thickness(2, 3, 2, 3), VerticalAlignment = VerticalAlignment.Center };
        _transAfterCheck.Click += (_, _) => ApplyTransitionTiming();

        return Ribbon.Strip(
            Ribbon.Group("Önizleme", Ribbon.Large("\uE768", "Önizleme", "Bu slaydın geçişini oynat", () => Preview(true))),
            // The transition library in PowerPoint's three galleries.
            Ribbon.Group("Bu slayda geçiş",
                Ribbon.Large("\uE711", "Yok", "Geçişi kaldır", () => ApplyTransition(TransitionCatalog.All[0], null)),
                Ribbon.Menu(Ribbon.Large("\uE706", "Hafif", "Hafif geçişler: soldurma, itme, silme…", () => { }), () => TransitionMenu("Hafif")),
                Ribbon.Menu(Ribbon.Large("\uE945", "Heyecan verici", "Heyecan verici geçişler: perde, kıvrılma, girdap…", () => { }), () => TransitionMenu("Heyecan verici")),
                Ribbon.Menu(Ribbon.Large("\uE7C2", "Dinamik içerik", "Dinamik içerik: kaydırma, dönme dolap, pencere…", () => { }), () => TransitionMenu("Dinamik içerik")),
                // The transition in effect, and the yön / türü choices of that kind.
                Ribbon.Column(_transName,
                    Ribbon.Menu(Ribbon.Small("\uE713", "Efekt seçenekleri", "Geçişin yönü / türü", () => { }), TransitionOptionsMenu))),
            // PowerPoint's Timing group: the duration, "Tümüne uygula" (the transition with
            // its timing onto every slide), and the advance on click and/or after a time.
            Ribbon.Group("Zamanlama",
                Ribbon.Column(
                    Ribbon.Row(new TextBlock { Text = "Süre:", Width = 40, VerticalAlignment = VerticalAlignment.Center, FontSize = 12 }, _transDuration, Unit("sn")),
                    Ribbon.Small("\uE8B3", "Tümüne uygula", "Bu slaydın geçişini ve zamanlamasını bütün slaytlara uygula", ApplyTransitionToAll)),
                Ribbon.Column(
                    new TextBlock { Text = "Slaydı ilerlet", FontSize = 11, Foreground = Ribbon.Muted, Margin = new Thickness(2, 0, 2, 0) },
                    _transOnClick,
                    Ribbon.Row(_transAfterCheck, _transAfter, Unit("sn")))));
    }

    private static TextBlock Unit(string text) =>
        new() { Text = text, Foreground = Ribbon.Muted, VerticalAlignment = VerticalAlignment.Center, FontSize = 11, Margin = new Thickness(2, 0, 4, 0) };

    private TextBox Field(string tip, Action apply)
    {
        var box = new TextBox { Width = 52, Margin = new Thickness(2), ToolTip = tip, VerticalContentAlignment = VerticalAlignment.Center };
        box.KeyDown += (_, e) => { if (e.Key == Key.Enter) apply(); };
        box.LostKeyboardFocus += (_, _) => apply();
        return box;
    }

    private static double? Seconds(string text) =>
        double.TryParse(text.Replace(',', '.').Trim(), System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out var s) && s >= 0 ? s : null;

    private static string Seconds(double ms) => (ms / 1000).ToString("0.##", System.Globalization.CultureInfo.CurrentCulture);

    /// <summary>Geçiş galerisi — one group of the transition library, as PowerPoint groups it.</summary>
    private ContextMenu TransitionMenu(string group)
    {
        var menu = new ContextMenu();
        foreach (var entry in TransitionCatalog.All.Where(t => t.Group == group))
            menu.Items.Add(Ribbon.Item(entry.Name, () => ApplyTransition(entry, null), entry.Glyph));
        return menu;
    }

    /// <summary>PowerPoint's Effect Options for the current transition: its directions and
    /// variants. Each choice is a check mark, like PowerPoint's.</summary>
    private ContextMenu TransitionOptionsMenu()
    {
        var menu = new ContextMenu();
        if (Doc == null || _editor.Slide == null) return menu;
        var current = SlideTransition.Read(Doc.SlideRoot(_editor.Slide));
        var entry = TransitionCatalog.Find(current);
        if (entry == null || entry.Choices.Count == 0)
        {
            menu.Items.Add(new MenuItem { Header = "(seçenek yok)", IsEnabled = false });
            return menu;
        }
        var active = TransitionCatalog.FindChoice(entry, current);
        foreach (var choice in entry.Choices)
        {
            var item = Ribbon.Item(choice.Name, () => ApplyTransition(entry, choice, true), null);
            item.IsCheckable = true;
            item.IsChecked = choice == active;
            menu.Items.Add(item);
        }
        return menu;
    }

    private void ApplyTransition(TransitionCatalog.Entry entry, TransitionCatalog.Choice? choice, bool keepDuration = false)
    {
        if (Doc == null || _editor.Slide == null) return;
        // A button with a group selected transitions every selected slide — PowerPoint's.
        var targets = SlidesForTransition();
        Doc.Edit("Geçiş", () =>
        {
            foreach (var part in targets)
            {
                var root = Doc.SlideRoot(part);
                var current = SlideTransition.Read(root);
                // An effect option keeps the slide's duration; the advance settings always stay.
                var duration = keepDuration && current.Duration > 0 ? current.Duration : (double?)null;
                SlideTransition.Write(root, entry.Create(choice, duration) with { OnClick = current.OnClick, After = current.After });
            }
        }, targets.ToArray());
        if (entry.Kind != "none") Preview(true, false);
    }

    /// <summary>The slides a slide transition applies to: the thumbnail-selected slides
    /// when the displayed one is among them, otherwise the displayed one alone.</summary>
    private List<SlidePart> SlidesForTransition()
    {
        var list = _slides.SelectedSlides.ToList();
        if (_editor.Slide != null && !list.Contains(_editor.Slide)) list = [_editor.Slide];
        return list;
    }

    /// <summary>The Zamanlama values, written on Enter or when a box loses focus; nothing
    /// is written while they match the slide's own.</summary>
    private void ApplyTransitionTiming()
    {
        if (_updatingRibbon || Doc == null || _editor.Slide == null) return;
        var t = SlideTransition.Read(Doc.SlideRoot(_editor.Slide));
        var duration = Seconds(_transDuration.Text) is { } s ? s * 1000 : t.Duration;
        var onClick = _transOnClick.IsChecked == true;
        var after = _transAfterCheck.IsChecked == true ? (Seconds(_transAfter.Text) ?? 0) * 1000 : (double?)null;
        if (System.Math.Abs(duration - t.Duration) < 1 && onClick == t.OnClick && after == t.After) return;
        // Every selected slide — PowerPoint's single timing box acts on the whole selection.
        var targets = SlidesForTransition();
        Doc.Edit("Geçiş zamanlaması", () =>
        {
            foreach (var part in targets)
            {
                var root = Doc.SlideRoot(part);
                var cur = SlideTransition.Read(root);
                SlideTransition.Write(root, cur with { Duration = cur.IsNone ? cur.Duration : duration, OnClick = onClick, After = after });
            }
        }, targets.ToArray());
    }

    /// <summary>PowerPoint's "Apply To All": the current slide's transition (with its
    /// timing) onto every slide.</summary>
    private void ApplyTransitionToAll()
    {
        if (Doc == null || _editor.Slide == null) return;
        var source = SlideTransition.Read(Doc.SlideRoot(_editor.Slide));
        var parts = Doc.Slides.Select(s => s.Part).ToArray<OpenXmlPart>();
        Doc.Edit("Geçişi tümüne uygula", () =>
        {
            foreach (var s in Doc.Slides) SlideTransition.Write(Doc.SlideRoot(s.Part), source);
        }, parts);
    }

    /// <summary>Plays the current slide's transition and/or animations on the editing canvas.</summary>
    private void Preview(bool transition, bool animations = true)
    {
        if (Active is not { } session || _editor.Slide is not { } part) return;
        _editor.EndTextEdit(commit: true);
        // Transition and animations are PowerPoint's separate previews: a transition plays
        // without firing the entrance animations, an animation group without re-running
        // the entrance transition.
        AnimationPreview.Play(_editor, session, part, transition, animations);
    }

    /// <summary>The Animations tab — PowerPoint's: the preview, the four effect galleries
    /// with the effect options, the animation pane, changing and removing effects, and the
    /// start, duration, delay and order of the selected effects.</summary>
    private UIElement AnimationsTab()
    {
        _animStart = new ComboBox { Width = 150, Margin = new Thickness(2), ToolTip = "Efekt ne zaman başlasın" };
        foreach (var label in new[] { "Tıklatıldığında", "Öncekiyle", "Öncekinden sonra" }) _animStart.Items.Add(label);
        _animStart.SelectionChanged += (_, _) =>
        {
            if (!_updatingRibbon && _animStart.SelectedIndex >= 0)
                EditEffects("Başlangıç", e => e.Start = _animStart.SelectedIndex switch { 1 => "with", 2 => "after", _ => "click" });
        };
        _animDuration = Field("Efektin süresi (saniye)", () =>
        {
            if (Seconds(_animDuration.Text) is { } s && s > 0)
                EditEffects("Süre", e => { if (System.Math.Abs(e.Duration - s * 1000) > 1) e.Duration = s * 1000; });
        });
        _animDelay = Field("Başlamadan önce bekleme (saniye)", () =>
        {
            if (Seconds(_animDelay.Text) is { } s)
                EditEffects("Gecikme", e => { if (System.Math.Abs(e.Delay - s * 1000) > 1) e.Delay = s * 1000; });
        });

        Button Gallery(string cls, string glyph, string name, string tip)
        {
            var button = Ribbon.Menu(Ribbon.Large(Star(cls, glyph), name, tip, () => { }), () => EffectMenu(cls, true));
            _needsSelection.Add(button);
            return button;
        }
        _needsAnimation.AddRange([_animStart, _animDuration, _animDelay]);
        // The yön / sıra kebab — PowerPoint's Effect Options for the selected effect.
        var optionsKebab = Ribbon.Menu(Ribbon.Large("\uE713", "Efekt seçenekleri", "Efektin yönü ve sırası (paragraf paragraf)", () => { }), EffectOptionsMenu);
        _needsAnimation.Add(optionsKebab);

        return Ribbon.Strip(
            Ribbon.Group("Önizleme", Ribbon.Large("\uE768", "Önizleme", "Bu slaydın animasyonlarını oynat", () => Preview(false))),
            // Yalnız animasyon — geçiş Geçişler sekmesinde ayrı. Dört galeri PowerPoint'inki;
            // her biri tek tıkla kendi menüsünü açar.
            Ribbon.Group("Animasyon ekle",
                Gallery("entr", "\uE735", "Giriş", "Seçili şekle giriş efekti ekle"),
                Gallery("emph", "\uE735", "Vurgu", "Seçili şekle vurgu efekti ekle"),
                Gallery("exit", "\uE735", "Çıkış", "Seçili şekle çıkış efekti ekle"),
                Gallery("path", "\uE7AD", "Hareket yolu", "Seçili şekle hareket yolu ekle"),
                optionsKebab),
            // PowerPoint's "Gelişmiş Animasyon": the pane, the per-effect type picker, and
            // Animasyonu kaldır (the evolved, per-effect "Animasyonu Temizle").
            Ribbon.Group("Gelişmiş animasyon",
                Ribbon.Large("\uE8A1", "Animasyon bölmesi", "Slayttaki bütün efektlerin listesi: sırala, değiştir, kaldır", () => ToggleAnimationPane()),
                Ribbon.Column(Ribbon.Menu(Ribbon.Small("\uE8AB", "Efekti değiştir", "Seçili efektin türünü değiştir", () => { }), () => EffectMenu(null, false)),
                    Ribbon.Small("\uE74D", "Animasyonu kaldır", "Seçili efektleri (ya da seçili şekillerin bütün efektlerini) kaldır", RemoveAnimations))),
            // PowerPoint's Timing group: start / duration / delay, and Move Earlier /
            // Move Later.
            Ribbon.Group("Zamanlama",
                Ribbon.Column(LabeledField("", _animStart, null), LabeledField("Süre:", _animDuration, "sn"), LabeledField("Gecikme:", _animDelay, "sn")),
                Ribbon.Column(
                    Ribbon.Small("\uE70E", "Önce taşı", "Efekti sırada bir öne al", () => MoveEffects(-1)),
                    Ribbon.Small("\uE70D", "Sonra taşı", "Efekti sırada bir sonraya al", () => MoveEffects(1))))
        );
    }

    private static UIElement Star(string cls, string glyph) =>
        new TextBlock { Text = glyph, FontFamily = Ribbon.Icons, FontSize = 24, Foreground = ClassBrush(cls), HorizontalAlignment = HorizontalAlignment.Center };

    /// <summary>
    /// PowerPoint's Animate gallery, grouped by class with its animation names. With
    /// <paramref name="add"/> it adds the chosen effect; otherwise it changes the
    /// selected effect's type.
    /// </summary>
    private ContextMenu EffectMenu(string? cls, bool add)
    {
        var menu = new ContextMenu();
        foreach (var group in new[] { "entr", "emph", "exit", "path" }.Where(g => cls == null || g == cls))
        {
            if (cls == null) menu.Items.Add(new MenuItem { Header = AnimationPresets.ClassName(group), IsEnabled = false, FontWeight = FontWeights.SemiBold });
            foreach (var (pg, p) in AnimationPresets.Gallery.Where(r => r.cls == group))
            {
                var preset = AnimationPresets.Find(pg, p);
                if (preset != null) menu.Items.Add(EffectItem(preset, add));
            }
            // Every animation of the class that the effect library has, one per preset,
            // sorted by name in a submenu.
            var rest = new MenuItem { Header = "Diğer " + AnimationPresets.ClassName(group).ToLower(Turkish) + " efektleri" };
            foreach (var preset in AnimationPresets.All.Where(p => p.Class == group)
                .GroupBy(p => p.Id).Select(g => g.First()).OrderBy(p => p.Name, StringComparer.Create(Turkish, true)))
                rest.Items.Add(EffectItem(preset, add));
            menu.Items.Add(rest);
            if (cls == null) menu.Items.Add(new Separator());
        }
        return menu;
    }
}
