using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Xml.Linq;
using DocumentFormat.OpenXml.Packaging;
using System.Windows.Threading;
using Microsoft.Win32;
using Zenmetix.App.Modules.Presentation.Model;

namespace Zenmetix.App.Modules.Presentation.Editor;

/// <summary>An open presentation (.pptx) document area: tabs for the open presentations, the ribbon, the slide
/// thumbnails, the slide editor with its speaker notes, and a status bar with the zoom controls.</summary>
public sealed partial class PresentationView : DockPanel
{
    /// <summary>The presentation shown in the editor; null when none is active.</summary>
    public PresentationSession Active { get; private set; }

    /// <summary>The open presentations.</summary>
    public IReadOnlyList<PresentationSession> Sessions => _sessions;

    public SlideEditor Editor => _editor;

    internal SlideList SlideListControl => _slides;

    // The display slideshows are projected onto: -1 for automatic (a second display, when there is one),
    // otherwise the 0-based index of the display; plus whether the presenter view is used.
    private ContextMenu ScreenMenu()
    {
        var menu = new ContextMenu();
        var screens = System.Windows.Forms.Screen.AllScreens;
        for (var i = 0; i < screens.Length; i++)
        {
            // Copied into its own variable so each click handler sets its own display.
            var index = i;
            var screen = screens[i];
            var item = new MenuItem
            {
                Header = $"Ekran {i + 1}{(screen.Primary ? " (ana ekran)" : "")} — {screen.Bounds.Width}×{screen.Bounds.Height}",
                IsCheckable = true,
                IsChecked = ShowSettings.Screen == index,
            };
            item.Click += (_, _) => ShowSettings.Screen = index;
            menu.Items.Add(item);
        }
        var auto = new MenuItem
        {
            Header = "Otomatik (birden çok ekran varsa ikinci ekran)",
            IsCheckable = true,
            IsChecked = ShowSettings.Screen < 0,
        };
        auto.Click += (_, _) => ShowSettings.Screen = -1;
        menu.Items.Insert(0, auto);
        menu.Items.Add(new Separator());
        var presenter = new MenuItem
        {
            Header = "Sunucu görünümünü kullan (ikinci ekran varken)",
            IsCheckable = true,
            IsChecked = ShowSettings.UsePresenterView,
        };
        // IsCheckable has already flipped IsChecked by the time Click fires, so the new state is
        // read from it.
        presenter.Click += (_, _) => ShowSettings.UsePresenterView = presenter.IsChecked;
        menu.Items.Add(presenter);
        return menu;
    }

    /// <summary>Opens Find (or Replace); any text edit in progress on the slide ends first.</summary>
    public void FindReplace(bool replace)
    {
        if (Active == null) return;
        // A text edit in progress is ended first so the search sees its text.
        _editor.EndTextEdit(true);
        FindDialog.Show(this, replace);
    }

    /// <summary>Navigates to a slide and optionally selects a shape on it.</summary>
    internal void GoTo(SlidePart slide, XElement shape = null)
    {
        ShowSlide(slide);
        if (shape != null)
            _editor.Select(new[] { shape });
    }

    public PresentationView(PresentationModule module)
    {
        _module = module;
        Background = Ribbon.Back;
        LastChildFill = true;
        Focusable = false;

        var tabBar = new Border { Background = Ribbon.Frozen(Color.FromRgb(236, 238, 242)), Child = _tabStrip, Padding = new Thickness(6, 4, 6, 0) };
        DockPanel.SetDock(tabBar, Dock.Top);
        Children.Add(tabBar);
        _ribbon = BuildRibbon();
        DockPanel.SetDock(_ribbon, Dock.Top);
        Children.Add(_ribbon);
        var statusBar = new DockPanel { Height = 28, Background = Ribbon.Back };
        var rightGroup = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) };
        rightGroup.Children.Add(Ribbon.Small("\uE8A1", "Notlar", "Konuşmacı notlarını göster / gizle", ToggleNotes));
        rightGroup.Children.Add(Ribbon.Small("\uE71F", null, "Uzaklaştır", () => _editor.SetZoom(_editor.Zoom / 1.15)));
        rightGroup.Children.Add(_zoomSlider);
        rightGroup.Children.Add(Ribbon.Small("\uE710", null, "Yakınlaştır", () => _editor.SetZoom(_editor.Zoom * 1.15)));
        rightGroup.Children.Add(_zoomText);
        rightGroup.Children.Add(Ribbon.Small("\uE9A6", null, "Slaydı pencereye sığdır", _editor.FitZoom));
        DockPanel.SetDock(rightGroup, Dock.Right);
        statusBar.Children.Add(rightGroup);
        statusBar.Children.Add(_statusText);
        var statusBorder = new Border { BorderBrush = Ribbon.Line, BorderThickness = new Thickness(0, 1, 0, 0), Child = statusBar };
        DockPanel.SetDock(statusBorder, Dock.Bottom);
        Children.Add(statusBorder);
        // Only a change the user makes on the slider (drag or keyboard) sets the zoom; without
        // this check, the slider update made by ZoomChanged below would call SetZoom again and
        // feed back.
        _zoomSlider.ValueChanged += (_, e) => { if (_zoomSlider.IsMouseCaptureWithin || _zoomSlider.IsKeyboardFocusWithin) _editor.SetZoom(e.NewValue / 100.0); };
        _editor.ZoomChanged += (_, _) =>
        {
            _zoomText.Text = $"%{Math.Round(_editor.Zoom * 100)}";
            // While the user drags the slider it is left alone, so the thumb does not jump under
            // the mouse; the text label still follows every change.
            if (!_zoomSlider.IsMouseCaptureWithin) _zoomSlider.Value = _editor.Zoom * 100;
        };

        _work.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        _work.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        _work.ColumnDefinitions.Add(new ColumnDefinition());
        _work.Children.Add(new Border { BorderBrush = Ribbon.Line, BorderThickness = new Thickness(0, 0, 1, 0), Child = _slides });
        // Resizes the thumbnail column against the editor column on either side of it.
        var splitter = new GridSplitter { Width = 4, Background = Brushes.Transparent, HorizontalAlignment = HorizontalAlignment.Stretch, ResizeBehavior = GridResizeBehavior.PreviousAndNext };
        Grid.SetColumn(splitter, 1);
        _work.Children.Add(splitter);
        // The editor, with the speaker notes below it behind a draggable splitter.
        var centerHost = new Grid();
        centerHost.RowDefinitions.Add(new RowDefinition());
        centerHost.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        centerHost.RowDefinitions.Add(_notesRow);
        centerHost.Children.Add(_editor);
        var notesSplitter = new GridSplitter { Height = 5, HorizontalAlignment = HorizontalAlignment.Stretch, Background = Ribbon.Line, ResizeBehavior = GridResizeBehavior.PreviousAndNext };
        Grid.SetRow(notesSplitter, 1);
        centerHost.Children.Add(notesSplitter);
        var notesPane = new Grid();
        notesPane.Children.Add(_notes);
        var notesHint = new TextBlock { Text = "Konuşmacı notlarını eklemek için tıklayın", Foreground = Ribbon.Muted, Margin = new Thickness(15, 8, 0, 0), IsHitTestVisible = false };
        notesPane.Children.Add(notesHint);
        // The hint shows only over empty notes; it takes no hits, so clicks reach the text box
        // beneath.
        _notes.TextChanged += (_, _) => notesHint.Visibility = _notes.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        Grid.SetRow(notesPane, 2);
        centerHost.Children.Add(notesPane);
        Grid.SetColumn(centerHost, 2);
        _work.Children.Add(centerHost);
        InitAnimationPane();
        _content.Children.Add(_work);
        Children.Add(_content);

        _slides.CurrentChanged += ShowSlide;
        _slides.Command += OnSlideCommand;
        _slides.MoveRequested += (moving, index) =>
        {
            var session = Active;
            if (session == null) return;
            session.Document.MoveSlides(moving, index);
        };
        _editor.SelectionChanged += (_, _) => { UpdateRibbonState(); };
        _editor.TextSessionChanged += (_, _) => UpdateRibbonState();
        _editor.TableRequested += (_, t) => EditTable(t);
        _editor.ChartRequested += (_, f) => EditChartData(f);
        _editor.SmartArtRequested += (_, g) => EditSmartArt(g);
        // Notes are saved when the notes box loses keyboard focus, as well as on every slide or
        // presentation switch.
        _notes.LostKeyboardFocus += (_, _) => SaveNotes();
        IsVisibleChanged += (_, _) => UpdateStatus();

        ShowStart();
    }

    /// <summary>Registers a newly opened presentation and makes it the active one.</summary>
    public void Open(PresentationSession session)
    {
        _sessions.Add(session);
        // The handler keeps a reference to this session, so it can tell whether the changed
        // document is the one on screen.
        session.Document.Changed += (_, part) =>
        {
            // A background presentation only drops its cached thumbnails; the active one refreshes its views.
            if (!ReferenceEquals(session, Active)) { _slides.Invalidate(session.Document, part); return; }
            _slides.Invalidate(part);
            _sorterView?.Invalidate(part);
            _masterList?.Invalidate(part);
        };
        session.Document.Edited += (_, _) => OnEdited(session);
        Activate(session);
    }

    /// <summary>Makes a presentation the active one, shown in the editor and the slide list.</summary>
    public void Activate(PresentationSession session)
    {
        // Design view is closed, pending notes saved and text editing ended while Active still
        // points to the old presentation, so these changes land in the document they belong to.
        if (_masterList != null) CloseMasterView();
        SaveNotes();
        _editor.EndTextEdit(true);
        Active = session;
        HideStart();
        // Load may not keep session.Current (for example when it is null or gone), so the slide
        // the list actually chose is written back before it is shown.
        _slides.Load(session.Document, session.Images, session.Current);
        session.Current = _slides.Current;
        ShowSlide(session.Current);
        _editor.FitZoom();
        SelectHomeTab();
        RebuildTabs();
        UpdateStatus();
    }

    /// <summary>Closes a presentation (its cached thumbnails are released); the next one takes over, or the
    /// start screen appears.</summary>
    public void Remove(PresentationSession session)
    {
        // The index is taken before removal so the tab at the same position, or the last one when
        // the closed tab was last, becomes active; e.g. closing index 2 of 3 leaves 2 tabs and
        // activates index 1.
        var index = _sessions.IndexOf(session);
        _sessions.Remove(session);
        if (ReferenceEquals(Active, session))
        {
            // Cleared before Activate so its SaveNotes and EndTextEdit do not write into the
            // presentation being closed.
            Active = null;
            _editor.Clear();
            _slides.Clear();
            if (_sessions.Count > 0) Activate(_sessions[Math.Min(index, _sessions.Count - 1)]);
            else ShowStart();
        }
        RebuildTabs();
        // Cached thumbnails and clipboard entries for the document are dropped before it is
        // disposed, since they refer to it.
        _slides.Forget(session.Document);
        ShapeClipboard.Forget(session.Document);
        session.Images.Clear();
        session.Document.Dispose();
    }

    /// <summary>The document changed: rebuild whatever part of the UI depends on it.</summary>
    private void OnEdited(PresentationSession session)
    {
        // A background presentation only needs its tab redrawn, for example to show a changed
        // title.
        if (!ReferenceEquals(session, Active)) { RebuildTabs(); return; }
        if (_masterList != null)
        {
            if (_editor.Sheet is { } layout)
            {
                // Editing a master or layout in design view: refresh its thumbnails and redraw it in the editor.
                _masterList.Rebuild();
                // Layouts and masters are drawn with the fixed number 1 rather than a slide
                // position.
                _editor.Show(session.Document, session.Images, layout, 1);
                RebuildTabs();
                UpdateRibbonState();
                return;
            }
        }
        var current = session.Current;
        // The session's current slide is kept only if it still exists in the document after the
        // edit (a deleted slide has index -1); otherwise null is passed to Update.
        _slides.Update(current is not null && session.Document.IndexOf(current) >= 0 ? current : null);
        // Re-shows fully when the list moved to a different slide, the editor is empty, or the
        // edited slide was removed; otherwise the same slide is redrawn in place and its notes
        // reloaded.
        if (!ReferenceEquals(_slides.Current, _editor.Slide) || _editor.Slide == null || session.Document.IndexOf(_editor.Slide) < 0)
            ShowSlide(_slides.Current);
        else
        {
            _editor.Show(session.Document, session.Images, _editor.Slide, session.Document.IndexOf(_editor.Slide) + 1);
            LoadNotes();
        }
        _sorterView?.Rebuild();
        RebuildTabs();
        UpdateStatus();
        UpdateRibbonState();
    }

    private void ShowSlide(SlidePart slide)
    {
        // The selected thumbnail is the session's current slide; so a switch restores where this presentation was.
        var session = Active;
        if (session == null) return;
        // Notes of the slide being left are saved before Current moves to the new one, since
        // SaveNotes writes to Active.Current.
        SaveNotes();
        // A preview still playing belongs to the slide being left.
        AnimationPreview.StopAll();
        session.Current = slide;
        if (slide == null)
        {
            _editor.Clear();
            _notes.Text = "";
            UpdateStatus();
            return;
        }
        // The list is told about the new slide only when it differs, so a change that came from
        // the list is not sent back to it.
        if (!ReferenceEquals(_slides.Current, slide)) _slides.SetCurrent(slide, false);
        _editor.Show(session.Document, session.Images, slide, session.Document.IndexOf(slide) + 1);
        LoadNotes();
        UpdateStatus();
        UpdateRibbonState();
    }

    private void LoadNotes()
    {
        var slide = Active?.Current;
        if (slide == null) return;
        _notesLoaded = Active.Document.NotesText(slide);
        // Assigned only on a difference so the caret and undo state are kept when the text is the
        // same.
        if (_notes.Text != _notesLoaded) _notes.Text = _notesLoaded;
    }

    /// <summary>Commits the notes box and the open text edit into the document, before a save, an
    /// export or a close question (the ribbon's buttons and Ctrl+S leave keyboard focus where it is).</summary>
    internal void CommitPendingEdits()
    {
        SaveNotes();
        _editor.EndTextEdit(true);
    }

    private void SaveNotes()
    {
        var slide = Active?.Current;
        // Writes only when the text differs from what was last loaded or saved, and only if the
        // slide is still in the document, so switching slides never writes notes for a deleted
        // slide.
        if (slide == null || _notes.Text == _notesLoaded || Active.Document.IndexOf(slide) < 0) return;
        // Recorded before SetNotesText, so the Edited event it may raise finds the notes already
        // current and does not save them a second time.
        _notesLoaded = _notes.Text;
        Active.Document.SetNotesText(slide, _notes.Text, true);
    }

    /// <summary>
    /// Hides the notes pane by setting its row height to 0, or shows it again at 110 pixels.
    /// </summary>
    private void ToggleNotes() => _notesRow.Height = _notesRow.Height.Value > 0 ? new GridLength(0) : new GridLength(110);

    /// <summary>The open presentations as tabs: the active one is an outlined box joined to the ribbon.</summary>
    private void RebuildTabs()
    {
        _tabStrip.Children.Clear();
        foreach (var session in _sessions)
        {
            var active = ReferenceEquals(session, Active);
            var label = new TextBlock { Text = session.Title, VerticalAlignment = VerticalAlignment.Center, MaxWidth = 260, TextTrimming = TextTrimming.CharacterEllipsis };
            var close = new Button { Content = "\uE711", FontFamily = Ribbon.Icons, FontSize = 9, Background = Brushes.Transparent, BorderThickness = new Thickness(0), Padding = new Thickness(4), Margin = new Thickness(6, 0, 0, 0), Focusable = false, Cursor = Cursors.Hand, ToolTip = "Kapat (Ctrl+W)" };
            close.Click += (_, _) => _module.Close(session);
            var content = new StackPanel { Orientation = Orientation.Horizontal };
            content.Children.Add(new TextBlock { Text = "\uE8A5", FontFamily = Ribbon.Icons, FontSize = 13, Foreground = Ribbon.Accent, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0) });
            content.Children.Add(label);
            content.Children.Add(close);
            var box = new Border { Child = content, Padding = new Thickness(10, 4, 6, 5), Margin = new Thickness(0, 0, 2, 0), Background = active ? Ribbon.Back : Brushes.Transparent, BorderBrush = Ribbon.Line, BorderThickness = active ? new Thickness(1, 1, 1, 0) : new Thickness(0), CornerRadius = new CornerRadius(4, 4, 0, 0), Cursor = Cursors.Hand, ToolTip = session.Path ?? session.Name };
            box.MouseLeftButtonUp += (_, _) => Activate(session);
            _tabStrip.Children.Add(box);
        }
        var anonymous = new Button { Content = "\uE710", FontFamily = Ribbon.Icons, FontSize = 12, Background = Brushes.Transparent, BorderThickness = new Thickness(0), Padding = new Thickness(8, 4, 8, 4), Focusable = false, Cursor = Cursors.Hand, ToolTip = "Yeni sunum (Ctrl+N)" };
        anonymous.Click += (_, _) => ShowStart();
        _tabStrip.Children.Add(anonymous);
    }

    public void UpdateStatus()
    {
        var session = Active;
        if (session?.Current is not { } slide)
        {
            _statusText.Text = "";
            // With no slide shown, the host status line prompts for a template while the start
            // screen exists and otherwise shows a plain label.
            if (IsVisible) _module.Host.SetStatus(_start != null ? "Yeni sunum: bir şablon seçin ya da bir sunum açın" : "Sunum");
            return;
        }
        var number = session.Document.IndexOf(slide) + 1;
        var count = session.Document.Slides.Count;
        // number - 1 is the slide's 0-based position, so its Id is compared with each section's
        // slide ids; the first section holding it is shown.
        var section = session.Document.Sections.FirstOrDefault(s => s.SlideIds.Contains(session.Document.Slides[number - 1].Id));
        _statusText.Text = $"Slayt {number} / {count}" + (section == null ? "" : "   ·   " + section.Name) + (session.Document.IsHidden(slide) ? "   ·   gizli slayt" : "");
        if (IsVisible) _module.Host.SetStatus(session.Title);
    }

    /// <summary>Shows the start screen over the work area; the ribbon stays disabled until a presentation is
    /// opened or a new one is started.</summary>
    public void ShowStart()
    {
        SaveNotes();
        _editor.EndTextEdit(true);
        _start ??= new StartScreen(this);
        _start.Refresh();
        // The start screen is created once and reused; it is added only if it is not already in
        // the panel.
        if (!_content.Children.Contains(_start)) _content.Children.Add(_start);
        _work.Visibility = Visibility.Collapsed;
        // The ribbon stays disabled while the start screen is up, since its commands need a
        // presentation.
        _ribbon.IsEnabled = false;
        UpdateStatus();
    }

    private void HideStart()
    {
        if (_start != null) _content.Children.Remove(_start);
        _work.Visibility = Visibility.Visible;
        _ribbon.IsEnabled = true;
    }

    /// <summary>Leaves the start screen for the active presentation, when there is one.</summary>
    internal void CancelStart()
    {
        // Without an active presentation the start screen stays, since there is nothing to go back
        // to.
        if (Active != null) HideStart();
    }

    /// <summary>The presentation module this view belongs to.</summary>
    internal PresentationModule Module => _module;

    // -- slide sorter --------------------------------------------------------

    /// <summary>Shows or hides the slide-sorter view, which covers the editor and the slide list.</summary>
    private void ToggleSorter()
    {
        if (Active == null) return;
        // The sorter is created anew each time it opens, so it always shows the current slides.
        _sorter = !_sorter;
        if (_sorter)
        {
            _sorterView = new SlideSorter(this);
            _content.Children.Add(_sorterView);
            _work.Visibility = Visibility.Collapsed;
        }
        else
            CloseSorter();
    }

    /// <summary>Leaves the sorter, optionally opening a slide.</summary>
    public void CloseSorter(SlidePart open = null)
    {
        // Can be called when the sorter is already closed; every step is safe to repeat.
        _sorter = false;
        if (_sorterView != null) _content.Children.Remove(_sorterView);
        _sorterView = null;
        _work.Visibility = Visibility.Visible;
        if (open != null) ShowSlide(open);
    }
}
