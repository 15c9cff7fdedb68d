/*
 * Hosts the editor's side panes and its master-slide view. The design pane and the animation pane
 * share one bordered side pane and one grid column, so whichever is the border's child is the one
 * shown, and a column width of 0 hides both. Master view puts a master/layout list in place of the
 * slide list inside the same host border. It also inserts a toolbar row at the top of the work
 * grid and hides the notes row, and closing reverses each of these steps. Master, layout and theme
 * changes go through Doc.Edit with a label and the part being changed, and theme changes then
 * reload every view.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Xml.Linq;
using DocumentFormat.OpenXml.Packaging;
using Zenmetix.App.Modules.Presentation.Model;

namespace Zenmetix.App.Modules.Presentation.Editor;

/// <summary>The whole Presentation editor: ribbon sekmeleri + slayt paneli + kanvas + alt slaydın notu.</summary>
public sealed partial class PresentationView : DockPanel
{
    /// <summary>
    /// Created on the first toggle and reused after that; _designSlide records which slide the pane
    /// last loaded, so a refresh for the same slide can skip the reload.
    /// </summary>
    private DesignPane _designPane;
    private SlidePart _designSlide;

    private void ToggleDesignPane()
    {
        // Closes only when the design pane is both the side pane's child and visible; if the
        // animation pane holds the side pane, the toggle swaps the design pane in instead of
        // closing.
        if (_designPane != null && ReferenceEquals(_sidePane.Child, _designPane) && _paneColumn.Width.Value > 0)
        {
            _paneColumn.Width = new GridLength(0);
            return;
        }
        if (_designPane == null)
        {
            _designPane = new DesignPane();
            // Closing only collapses the column; the pane instance and its event handlers are kept
            // for the next toggle.
            _designPane.CloseRequested += () => _paneColumn.Width = new GridLength(0);
            _designPane.Picked += ApplyDesignIdea;
        }
        _sidePane.Child = _designPane;
        _paneColumn.Width = new GridLength(280);
        // Clearing the last-loaded slide makes the following non-forced refresh load the pane even
        // if the slide has not changed since it was last hidden.
        _designSlide = null;
        RefreshDesignPane(force: false);
    }

    private void RefreshDesignPane(bool force = false)
    {
        // Does nothing unless the design pane is showing and there is a document and a current
        // slide.
        if (_designPane == null || !ReferenceEquals(_sidePane.Child, _designPane) || _paneColumn.Width.Value == 0 ||
            Doc == null || _editor.Slide is not { } slide)
            return;
        // Unless forced, a refresh for the slide already loaded is skipped.
        if (!force && ReferenceEquals(_designSlide, slide)) return;
        _designSlide = slide;
        // The pane receives a one-based slide number: a slide at index 0 is shown as 1.
        _designPane.Load(Doc, Active.Images, slide, Doc.IndexOf(slide) + 1);
    }

    private void ApplyDesignIdea(DesignIdea idea)
    {
        if (Doc == null || _editor.Slide is not { } slide) return;
        // Any open text edit is ended before the slide XML is changed by the idea.
        _editor.EndTextEdit(true);
        // The idea runs as one named document edit on this slide's root; if Run reports failure,
        // the current selection is left as it is.
        if (!Run(() => Doc.Edit("Tasarım önerisi: " + idea.Name,
            () => idea.Apply(Doc.SlideRoot(slide)), slide)))
            return;
        _editor.ClearSelection();
    }

    // --- Asıl Slayt Görünümü -------------------------------------------------------

    private MasterList _masterList;
    private FrameworkElement _masterBar;

    /// <summary>
    /// True exactly while a master list instance exists, which is set on opening and cleared on
    /// closing.
    /// </summary>
    public bool InMasterView => _masterList != null;

    private void ToggleMasterView()
    {
        if (Active == null) return;
        if (_masterList != null) { CloseMasterView(); return; }
        // The sorter is closed and notes and text edits are finished before the slide list is
        // swapped out.
        if (_sorter) CloseSorter(null);
        SaveNotes();
        _editor.EndTextEdit();
        // The master list takes the slide list's place in the same host border, and
        // CloseMasterView puts _slides back there.
        var host = (Border)_slides.Parent;
        _masterList = new MasterList();
        host.Child = _masterList;
        _masterList.CurrentChanged += part => _editor.Show(Active.Document, Active.Images, part);
        // Preselects the layout of the current slide; Active.Current may be null, in which case
        // none is passed.
        _masterList.Load(Active.Document, Active.Images, Active.Current?.SlideLayoutPart);
        if (_masterList.Current is { } first)
            _editor.Show(Active.Document, Active.Images, first);

        _masterBar = MasterBar();
        var work = (Grid)_editor.Parent;
        // A row is inserted at the top and every existing child is moved one row down before the
        // bar is added, so the bar is not shifted; CloseMasterView removes the bar first, then the
        // row, then shifts the children back up.
        work.RowDefinitions.Insert(0, new RowDefinition { Height = GridLength.Auto });
        foreach (UIElement child in work.Children)
            Grid.SetRow(child, Grid.GetRow(child) + 1);
        work.Children.Add(_masterBar);
        Grid.SetRow(_masterBar, 0);
        // Notes are hidden in master view; closing restores 110, the row's initial height.
        _notesRow.Height = new GridLength(0);
        UpdateStatus();
    }

    private void CloseMasterView()
    {
        if (_masterList == null || Active == null) return;
        _editor.EndTextEdit();
        ((Border)_masterList.Parent).Child = _slides;
        _masterList = null;

        var work = (Grid)_editor.Parent;
        work.Children.Remove(_masterBar);
        work.RowDefinitions.RemoveAt(0);
        foreach (UIElement child in work.Children)
            Grid.SetRow(child, Grid.GetRow(child) - 1);
        _masterBar = null;
        _notesRow.Height = new GridLength(110);
        // The slide list is reloaded because master and layout edits can change how slides render.
        _slides.Load(Active.Document, Active.Images, Active.Current);
        ShowSlide(Active.Current);
    }

    private FrameworkElement MasterBar()
    {
        var row = new WrapPanel { Margin = new Thickness(8, 6, 8, 6) };
        row.Children.Add(new TextBlock
        {
            Text = "Asıl Slayt Görünümü", FontWeight = FontWeights.SemiBold, Foreground = Ribbon.Accent,
            VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(4, 0, 14, 0)
        });
        row.Children.Add(Ribbon.Small("\uE710", "Düzen ekle", "Asıl slayda yeni düzen ekle", MasterAddLayout));
        row.Children.Add(Ribbon.Small("\uE74D", "Düzeni sil", "Seçili düzeni sil (kullanan slayt yoksa)", MasterRemoveLayout));
        row.Children.Add(Ribbon.Small("\uE8AC", "Yeniden adlandır", "Seçili düzenin / asıl slaydın adı", MasterRename));
        // The button's own action is empty; its commands come from the menu built by
        // PlaceholderMenu.
        row.Children.Add(Ribbon.Menu(Ribbon.Small("\uE8A9", "Yer tutucu ekle", "Düzene içerik, metin, resim… yer tutucusu ekle", () => { }),
            PlaceholderMenu));
        row.Children.Add(Ribbon.Small("\uE8D2", "Başlık", "Düzende başlık var / yok", () => MasterToggle(title: true)));
        row.Children.Add(Ribbon.Small("\uE7C3", "Alt bilgiler", "Düzende tarih, alt bilgi ve slayt numarası var / yok",
            () => MasterToggle(title: false)));
        // Declared before assignment so the click lambda can pass the button itself to PickColor;
        // by click time the variable holds the button.
        System.Windows.Controls.Button colorButton = null;
        colorButton = Ribbon.Small("\uE790", "Arka plan", "Seçili asıl slaydın / düzenin arka plan rengi",
            () => PickColor(colorButton, "Arka plan yok (asıl slayttaki)", (accent, _) =>
                MasterEdit("Arka plan", part => MasterOps.SetBackground(Doc, part, accent))));
        row.Children.Add(colorButton);
        row.Children.Add(Ribbon.Menu(Ribbon.Small("\uE790", "Renkler", "Tema renkleri (bütün sunum)", () => { }), ThemeColorsMenu));
        row.Children.Add(Ribbon.Menu(Ribbon.Small("\uE8D2", "Yazı tipleri", "Tema yazı tipleri (bütün sunum)", () => { }), ThemeFontsMenu));
        var close = Ribbon.Small("\uE711", "Asıl görünümü kapat", "Normal görünüme dön", CloseMasterView);
        close.Foreground = Ribbon.Accent;
        row.Children.Add(close);
        return new Border
        {
            Background = Ribbon.Frozen(Color.FromRgb(253, 243, 239)),
            BorderBrush = Ribbon.Line, BorderThickness = new Thickness(0, 0, 0, 1), Child = row
        };
    }

    /// <summary>Apply <paramref name="action"/> to the selected master/layout and refresh the views.</summary>
    private void MasterEdit(string name, Action<OpenXmlPart> action)
    {
        // Acts on whatever master or layout the editor currently shows, and passes that part to
        // Doc.Edit as the edited part.
        if (Doc == null || _editor.Sheet is not { } sheet) return;
        Doc.Edit(name, () => action(sheet), sheet);
    }

    private void MasterAddLayout()
    {
        if (Doc == null || _masterList == null) return;
        // A new layout belongs to a master: the current master itself, or the parent master of the
        // current layout.
        var master = _masterList.Current switch
        {
            SlideMasterPart m => m,
            SlideLayoutPart l => l.SlideMasterPart,
            _ => null
        };
        if (master == null) return;
        // An empty or null answer from the prompt cancels.
        var name = Prompt("Düzen ekle", "Düzenin adı:", "Özel Düzen");
        if (string.IsNullOrEmpty(name)) return;
        SlideLayoutPart created = null;
        // The new layout is captured from inside the edit; the list and editor move to it only if
        // one was created.
        Doc.Edit("Düzen ekle", () => created = MasterOps.AddLayout(Doc, master, name), master);
        if (created != null)
        {
            _masterList.Load(Doc, Active.Images, created);
            _editor.Show(Doc, Active.Images, created);
        }
    }

    private void MasterRemoveLayout()
    {
        if (Doc == null || _masterList?.Current is not SlideLayoutPart layout ||
            layout.SlideMasterPart is not { } master) return;
        // Removal is refused while any slide uses the layout, with the count shown; after a
        // removal the parent master is selected.
        var uses = MasterOps.UsageCount(Doc, layout);
        if (uses > 0)
        {
            MessageBox.Show(Window.GetWindow(this), $"Bu düzeni {uses} slayt kullanıyor. Önce o slaytların düzenini değiştirin.",
                "Zenmetix", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        var removed = false;
        Doc.Edit("Düzeni sil", () => removed = MasterOps.RemoveLayout(Doc, layout), master);
        if (removed)
        {
            _masterList.Load(Doc, Active.Images, master);
            _editor.Show(Doc, Active.Images, master);
        }
    }

    private void MasterRename()
    {
        if (Doc == null || _editor.Sheet is not { } sheet) return;
        var name = Prompt("Yeniden adlandır", "Ad:", MasterOps.Name(Doc, sheet));
        if (string.IsNullOrEmpty(name)) return;
        MasterEdit("Yeniden adlandır", part => MasterOps.Rename(Doc, part, name));
    }

    private ContextMenu PlaceholderMenu()
    {
        var menu = new ContextMenu();
        for (var i = 0; i < MasterOps.PlaceholderKinds.Length; i++)
        {
            // Copies the loop variable, because a for loop shares one variable across iterations
            // and every lambda would otherwise see its final value.
            var kind = i;
            menu.Items.Add(Ribbon.Item(MasterOps.PlaceholderKinds[i].Item1, () =>
            {
                if (Doc == null || _editor.Sheet is not SlideLayoutPart layout)
                {
                    MessageBox.Show(Window.GetWindow(this), "Yer tutucu düzenlere eklenir: soldan bir düzen seçin.",
                        "Zenmetix", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }
                // The placeholder is centred at 40% of the slide size: a 1000 by 750 slide gives
                // the rect (300, 225, 400, 300).
                var size = Doc.SlideSize;
                XElement shape = null;
                Doc.Edit("Yer tutucu ekle", () => shape = MasterOps.AddPlaceholder(Doc, layout, kind,
                    new Rect(size.Width * 0.3, size.Height * 0.3, size.Width * 0.4, size.Height * 0.4)), layout);
                // Only a placeholder actually returned by the edit is selected.
                if (shape != null)
                    _editor.Select([shape]);
            }));
        }
        return menu;
    }

    private void MasterToggle(bool title)
    {
        if (Doc == null || _editor.Sheet is not SlideLayoutPart layout) return;
        // The new state is the inverse of the current one, computed before the edit; the lambda
        // ignores its part argument and uses the captured layout, which is the same sheet.
        var on = title ? !MasterOps.HasTitle(Doc, layout) : !MasterOps.HasFooters(Doc, layout);
        MasterEdit(title ? "Başlık" : "Alt bilgiler",
            _ => { if (title) MasterOps.SetTitle(Doc, layout, on); else MasterOps.SetFooters(Doc, layout, on); });
    }

    private ContextMenu ThemeColorsMenu()
    {
        var menu = new ContextMenu();
        // With no document or no theme, an empty menu is returned.
        if (Doc == null || MasterOps.ThemeOf(Doc) is not { } theme) return menu;
        // Item1 of the theme names is compared with each scheme name to tick the active color
        // scheme; the fonts menu uses Item2.
        var current = MasterOps.ThemeNames(Doc).Item1;
        foreach (var scheme in MasterOps.ColorSchemes)
        {
            var swatch = new StackPanel { Orientation = Orientation.Horizontal };
            foreach (var color in scheme.Colors.Skip(2).Take(8))
                swatch.Children.Add(new Border
                {
                    Width = 12, Height = 12, Margin = new Thickness(0, 0, 1, 0),
                    Background = Ribbon.Frozen((Color)ColorConverter.ConvertFromString("#" + color))
                });
            var item = new MenuItem
            {
                Header = new StackPanel { Orientation = Orientation.Horizontal, Children = { swatch, new TextBlock { Text = scheme.Name, Margin = new Thickness(8, 0, 0, 0) } } },
                IsCheckable = true, IsChecked = scheme.Name == current
            };
            // Each click applies the whole scheme to the theme part, and ApplyTheme then refreshes
            // the views.
            item.Click += (_, _) => ApplyTheme("Tema renkleri", () => MasterOps.ApplyColors(Doc, theme, scheme), theme);
            menu.Items.Add(item);
        }
        return menu;
    }

    private ContextMenu ThemeFontsMenu()
    {
        var menu = new ContextMenu();
        if (Doc == null || MasterOps.ThemeOf(Doc) is not { } theme) return menu;
        var current = MasterOps.ThemeNames(Doc).Item2;
        // Each entry previews its name and its major and minor fonts, each sample rendered in its
        // own font.
        foreach (var (name, major, minor) in MasterOps.FontSchemes)
        {
            var sample = new StackPanel();
            sample.Children.Add(new TextBlock { Text = name, FontWeight = FontWeights.SemiBold });
            sample.Children.Add(new TextBlock { Text = major, FontFamily = new FontFamily(major), FontSize = 15 });
            sample.Children.Add(new TextBlock { Text = minor, FontFamily = new FontFamily(minor), FontSize = 12, Foreground = Ribbon.Muted });
            var item = new MenuItem { Header = sample, IsCheckable = true, IsChecked = name == current };
            item.Click += (_, _) => ApplyTheme("Tema yazı tipleri", () => MasterOps.ApplyFonts(Doc, theme, name, major, minor), theme);
            menu.Items.Add(item);
        }
        return menu;
    }

    private void ApplyTheme(string name, Action action, DocumentFormat.OpenXml.Packaging.ThemePart theme)
    {
        if (Doc == null || Active == null) return;
        Doc.Edit(name, action, theme);
        // A theme change can affect every slide, so the slide list is reloaded, the master list is
        // rebuilt if open, and the editor redraws.
        _slides.Load(Active.Document, Active.Images, Active.Current);
        _masterList?.Rebuild();
        _editor.Refresh();
    }
    /// <summary>
    /// Shared by the design and animation panes: 0 hides the side pane and 280 shows it.
    /// </summary>
    private readonly ColumnDefinition _paneColumn = new() { Width = new GridLength(0) };
    /// <summary>
    /// Whichever pane is this border's child is the one displayed in the shared column.
    /// </summary>
    private readonly Border _sidePane = new() { BorderBrush = Ribbon.Line, BorderThickness = new Thickness(1, 0, 0, 0), Background = Brushes.White };
    private readonly PresentationModule _module;
    private readonly List<PresentationSession> _sessions = [];
    private readonly StackPanel _tabStrip = new() { Orientation = Orientation.Horizontal };
    private readonly SlideList _slides = new();
    private readonly SlideEditor _editor = new();
    private readonly TextBox _notes = new() { AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, BorderThickness = new Thickness(0), Padding = new Thickness(12, 6, 12, 6), VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
    private readonly RowDefinition _notesRow = new() { Height = new GridLength(110) };
    private readonly Grid _work = new();
    private readonly Grid _content = new();
    private readonly TextBlock _statusText = new() { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(10, 0, 0, 0), Foreground = Ribbon.Muted };
    private readonly TextBlock _zoomText = new() { Text = "%100", Width = 44, VerticalAlignment = VerticalAlignment.Center, TextAlignment = TextAlignment.Right };
    private readonly Slider _zoomSlider = new() { Minimum = 10, Maximum = 400, Value = 100, Width = 110, VerticalAlignment = VerticalAlignment.Center };
    private StartScreen _start;
    private TabControl _ribbon;
    private string _notesLoaded;
    private bool _sorter;
    private SlideSorter _sorterView;
    private ComboBox _fontBox, _sizeBox;
    private ToggleButton _bold, _italic, _underline, _strike;
    private readonly List<FrameworkElement> _needsSelection = [];
    private TextBox _w, _h, _x, _y;
    private bool _updatingRibbon;

    private void InitAnimationPane()
    {
        _animationPane = new AnimationPane();
        // The column is appended to _work and the side pane placed in column 3; this method also
        // subscribes to _ribbon, so _ribbon must already exist when it runs.
        _work.ColumnDefinitions.Add(_paneColumn);
        _sidePane.Child = _animationPane;
        Grid.SetColumn(_sidePane, 3);
        _work.Children.Add(_sidePane);
        _animationPane.CloseRequested += () => ToggleAnimationPane(false);
        _animationPane.PlayRequested += () => Preview(false);
        _animationPane.SelectionChangedByUser += () =>
        {
            if (Doc == null || _editor.Slide == null) return;
            // Maps the selected effects to shape ids, then selects the slide's drawables whose ids
            // match.
            var ids = SelectedEffects().Select(e => e.ShapeId).ToHashSet();
            var chosen = Ooxml.Drawables(ShapeOps.Tree(Doc.SlideRoot(_editor.Slide)))
                .Where(s => ids.Contains((uint)ShapeOps.Id(s))).ToList();
            // The flag is raised around the editor selection so that selection changes caused by
            // the pane can be told apart from the user's.
            _updatingPane = true;
            _editor.Select(chosen);
            _updatingPane = false;
            UpdateAnimationState();
        };
        _animationPane.MoveRequested += delta => MoveEffects(delta);
        _animationPane.RemoveRequested += () => RemoveAnimations();
        _animationPane.OptionsRequested += () => EffectOptionsDialog();
        _ribbon.SelectionChanged += (_, e) =>
        {
            // SelectionChanged also bubbles up from selectors nested inside the ribbon, so only
            // events raised by the tab control itself are handled.
            if (!ReferenceEquals(e.Source, _ribbon)) return;
            // Animation badges are drawn on the canvas only while the animations tab is selected.
            _editor.Badges = IsAnimationTab ? Badges : null;
            _editor.RedrawAdorners();
        };
    }

    /// <summary>
    /// Recognises the tab by its header text, so the header must stay exactly this string.
    /// </summary>
    private bool IsAnimationTab =>
        _ribbon.SelectedItem is TabItem { Header: TextBlock { Text: "Animasyonlar" } };

    private void ToggleAnimationPane(bool? show = null)
    {
        // With no argument, the pane opens if the column is hidden or another pane holds the side
        // pane, and closes otherwise; the animation pane becomes the child even when closing.
        var open = show ?? (_paneColumn.Width.Value == 0 || !ReferenceEquals(_sidePane.Child, _animationPane));
        _sidePane.Child = _animationPane;
        _paneColumn.Width = open ? new GridLength(280) : new GridLength(0);
        if (open) UpdateAnimationState();
    }

    /// <summary>
    /// Maps an effect class to its brush; any unknown class gets the muted brush.
    /// </summary>
    public static Brush ClassBrush(string cls) => cls switch
    {
        "entr" => EntranceBrush,
        "emph" => EmphasisBrush,
        "exit" => ExitBrush,
        "path" => PathBrush,
        _ => Ribbon.Muted
    };

    private AnimationPane _animationPane;
    private ComboBox _animStart;
    private TextBox _animDuration, _animDelay;
    private TextBox _transDuration, _transAfter;
    private CheckBox _transOnClick, _transAfterCheck;
    private TextBlock _transName;
    private readonly List<FrameworkElement> _needsAnimation = [];
    private bool _updatingPane;
    private readonly List<FrameworkElement> _needsChart = [];
}
