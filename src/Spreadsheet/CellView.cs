/*
 * Keeps a DataGridCell's look in step with the CellModel attached to it through the Model attached
 * property. The first time Model is set on a cell, a private Hook is created and stored in a
 * second attached property; on each change it moves its PropertyChanged subscription from the old
 * model to the new one. ApplyCore then pushes every visual setting, or only the one named by the
 * change. Text settings go to a TextBlock inside the cell's OverflowPresenter, while the border,
 * tooltip, note marker, filter and drop-down buttons, data bar and picture are handled by Update
 * methods that add child elements to the template's "Pnl" grid only when first needed and
 * afterwards just refresh or hide them.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Zenmetix.App.Modules.Spreadsheet;

// dataset hucresine gorunum
internal static class CellView
{
    /// <summary>
    /// The change callback ignores any element that is not a DataGridCell.
    /// </summary>
    public static readonly DependencyProperty ModelProperty =
        DependencyProperty.RegisterAttached("Model", typeof(CellModel), typeof(CellView),
            new PropertyMetadata(null, OnModelChanged));

    public static void SetModel(DependencyObject element, CellModel? value) => element.SetValue(ModelProperty, value);
    public static CellModel? GetModel(DependencyObject element) => (CellModel?)element.GetValue(ModelProperty);

    // secili hucrenin cercevesi
    internal static Brush ActiveBorder { get; set; } = Brushes.Green;

    /// <summary>
    /// Per-cell state: the current model and adornments that stay null until first needed, so a
    /// reused cell keeps its adornments and only updates them.
    /// </summary>
    private sealed class Hook
    {
        public readonly DataGridCell Cell;
        public CellModel? Model;
        public DataBarElement? Bar;
        public Image? Picture;
        public NoteMarker? Note;
        public Button? Filter;
        public Button? DropDown;
        public Hook(DataGridCell cell) => Cell = cell;
        public void OnPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            // Only events from the hook's current model are applied.
            if (ReferenceEquals(sender, Model)) Apply(this, e.PropertyName);
        }
    }

    /// <summary>
    /// Holds the single Hook of each cell.
    /// </summary>
    private static readonly DependencyProperty HookProperty =
        DependencyProperty.RegisterAttached("Hook", typeof(Hook), typeof(CellView), new PropertyMetadata(null));

    static readonly FontFamily IconFont = new("Segoe Fluent Icons, Segoe MDL2 Assets");

    static void OnModelChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not DataGridCell cell) return;
        var hook = (Hook?)cell.GetValue(HookProperty);
        // On first use only, the hook is created and subscribes to focus changes, which re-check
        // the border and the drop-down button, since both depend on keyboard focus.
        if (hook is null)
        {
            hook = new Hook(cell);
            cell.SetValue(HookProperty, hook);
            cell.IsKeyboardFocusWithinChanged += (_, _) => { UpdateBorder(hook); UpdateDropDown(hook); };
        }
        // Detaching from the previous model before attaching to the new one stops a reused cell
        // from reacting to a model it no longer shows.
        if (hook.Model is not null) hook.Model.PropertyChanged -= hook.OnPropertyChanged;
        hook.Model = e.NewValue as CellModel;
        if (hook.Model is not null) hook.Model.PropertyChanged += hook.OnPropertyChanged;
        // A null property name asks for a full refresh.
        Apply(hook, null);
    }

    // filtre/dropdown dugmesi
    static Button NewIconButton(string name, int column, string tip) => new()
    {
        Name = name, Content = "\uE70D", FontFamily = IconFont, FontSize = 8,
        Width = 16, Padding = new Thickness(0), HorizontalAlignment = HorizontalAlignment.Right,
        Focusable = false, Cursor = Cursors.Hand, Tag = column, ToolTip = tip,
    };

    static void Apply(Hook hook, string? property)
    {
        try { ApplyCore(hook, property); }
        // hatali bicim gibi hucre bazli sorunlar gorunumu durdurmasin
        catch (Exception) { }
    }

    private static void ApplyCore(Hook hook, string? property)
    {
        var model = hook.Model;
        if (model is null) return;
        // An empty name or "Item[]", the name used for indexer changes, counts as a change to all
        // properties.
        var all = string.IsNullOrEmpty(property) || property == "Item[]";
        // Text properties go to the presenter first; the switch below handles the rest and ignores
        // names it doesn't list.
        if (hook.Cell.Content is OverflowPresenter presenter)
            ApplyText(model, presenter, all ? null : property);
        switch (all ? null : property)
        {
            case null:
                hook.Cell.Background = model.Background; UpdateBorder(hook);
                UpdateNote(hook); UpdateFilter(hook); UpdateDropDown(hook);
                UpdateBar(hook); UpdatePicture(hook);
                break;
            case nameof(CellModel.Background): hook.Cell.Background = model.Background; break;
            case nameof(CellModel.BorderBrush):
            case nameof(CellModel.BorderThickness): UpdateBorder(hook); break;
            case nameof(CellModel.NoteText):
            case nameof(CellModel.HasNote): UpdateNote(hook); break;
            case nameof(CellModel.IsFiltered):
            case nameof(CellModel.HasFilterButton): UpdateFilter(hook); break;
            case nameof(CellModel.HasDropDown): UpdateDropDown(hook); break;
            case nameof(CellModel.DataBar):
            case nameof(CellModel.DataBarBrush): UpdateBar(hook); break;
            case nameof(CellModel.Picture): UpdatePicture(hook); break;
        }
    }

    /// <summary>
    /// Full text refresh for a presenter outside a model change; does nothing without a model, and
    /// errors are swallowed as in Apply.
    /// </summary>
    public static void ApplyText(DataGridCell cell, OverflowPresenter presenter)
    {
        if (GetModel(cell) is { } model)
            try { ApplyText(model, presenter, null); } catch (Exception) { }
    }

    private static void ApplyText(CellModel model, OverflowPresenter presenter, string? property)
    {
        // Only a presenter whose child is a TextBlock is updated.
        if (presenter.Child is not TextBlock block) return;
        switch (property)
        {
            case null:
                block.Text = model.Text; block.TextAlignment = model.Alignment;
                block.FontWeight = model.FontWeight; block.FontStyle = model.FontStyle; block.TextDecorations = model.Underline;
                block.FontSize = model.FontSize; block.FontFamily = model.FontFamily; block.Foreground = model.Foreground;
                block.Background = model.SpanBackground; block.TextWrapping = model.Wrap; block.VerticalAlignment = model.VerticalAlignment;
                // The span width goes on the presenter, not on the text block.
                presenter.SpanWidth = model.SpanWidth;
                break;
            case nameof(CellModel.Text): block.Text = model.Text; break;
            case nameof(CellModel.Alignment): block.TextAlignment = model.Alignment; break;
            case nameof(CellModel.FontWeight): block.FontWeight = model.FontWeight; break;
            case nameof(CellModel.FontStyle): block.FontStyle = model.FontStyle; break;
            case nameof(CellModel.Underline): block.TextDecorations = model.Underline; break;
            case nameof(CellModel.FontSize): block.FontSize = model.FontSize; break;
            case nameof(CellModel.FontFamily): block.FontFamily = model.FontFamily; break;
            case nameof(CellModel.Foreground): block.Foreground = model.Foreground; break;
            case nameof(CellModel.SpanBackground): block.Background = model.SpanBackground; break;
            case nameof(CellModel.Wrap): block.TextWrapping = model.Wrap; break;
            case nameof(CellModel.VerticalAlignment): block.VerticalAlignment = model.VerticalAlignment; break;
            case nameof(CellModel.SpanWidth): presenter.SpanWidth = model.SpanWidth; break;
        }
    }

    // odakli hucre etkin cerceveyi, digerleri kendi cercevesini alir
    static void UpdateBorder(Hook hook)
    {
        var cell = hook.Cell;
        if (cell.IsKeyboardFocusWithin)
        {
            // Focus wins over the model's border with a 2-pixel ActiveBorder; with no focus and no
            // model the border is left as it is.
            cell.BorderBrush = ActiveBorder; cell.BorderThickness = new Thickness(2);
        }
        else if (hook.Model is { } model)
        {
            cell.BorderBrush = model.BorderBrush; cell.BorderThickness = model.BorderThickness;
        }
    }

    /// <summary>
    /// Looks up the "Pnl" grid in the cell's template and applies the template once if the grid
    /// isn't found yet; returns null if the template has none.
    /// </summary>
    static Grid? Panel(DataGridCell cell)
    {
        if (cell.Template?.FindName("Pnl", cell) is not Grid)
        {
            cell.ApplyTemplate();
        }
        return cell.Template?.FindName("Pnl", cell) as Grid;
    }

    static void UpdateNote(Hook hook)
    {
        var has = hook.Model?.HasNote == true;
        hook.Cell.ToolTip = has ? hook.Model!.NoteText : null;
        // The marker is created only when a note first appears, and later it is collapsed rather
        // than removed.
        if (has && hook.Note is null && Panel(hook.Cell) is { } panel)
            panel.Children.Add(hook.Note = new NoteMarker());
        if (hook.Note is { } note)
            note.Visibility = has ? Visibility.Visible : Visibility.Collapsed;
    }

    static void UpdateFilter(Hook hook)
    {
        var has = hook.Model?.HasFilterButton == true;
        if (has && hook.Filter is null && Panel(hook.Cell) is { } panel)
        {
            // Created once when first needed; each later call refreshes Tag with the column and
            // switches the glyph, size and colour by IsFiltered.
            hook.Filter = NewIconButton("Flt", hook.Model!.Column, "Süz ve sırala");
            hook.Filter.Height = 16; hook.Filter.VerticalAlignment = VerticalAlignment.Center;
            hook.Filter.Margin = new Thickness(0, 0, 1, 0);
            panel.Children.Add(hook.Filter);
        }
        if (hook.Filter is not { } button) return;
        button.Visibility = has ? Visibility.Visible : Visibility.Collapsed;
        if (!has) return;
        button.Tag = hook.Model!.Column;
        var on = hook.Model.IsFiltered;
        button.Content = on ? "\uE71C" : "\uE70D"; // suzulmus sutunda filtre simgesi
        button.FontSize = on ? 10 : 8;
        // ClearValue, rather than setting a brush, lets an unfiltered button go back to its styled
        // or inherited foreground.
        if (on) button.Foreground = ActiveBorder; else button.ClearValue(Control.ForegroundProperty);
    }

    static void UpdateDropDown(Hook hook)
    {
        // Shown only while the cell has keyboard focus and the model offers a list; the focus
        // handler from OnModelChanged calls this again on every focus change.
        var show = hook.Cell.IsKeyboardFocusWithin && hook.Model?.HasDropDown == true;
        if (show && hook.DropDown is null && Panel(hook.Cell) is { } panel)
        {
            hook.DropDown = NewIconButton("Dd", hook.Model!.Column, "Listeden seçin (Alt+↓)");
            hook.DropDown.VerticalAlignment = VerticalAlignment.Stretch;
            hook.DropDown.Margin = new Thickness(0, 1, 1, 1);
            panel.Children.Add(hook.DropDown);
        }
        if (hook.DropDown is { } dropDown)
            dropDown.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
    }

    static void UpdateBar(Hook hook)
    {
        var length = hook.Model?.DataBar ?? 0;
        if (length > 0 && hook.Bar is null && Panel(hook.Cell) is { } panel)
            panel.Children.Insert(0, hook.Bar = new DataBarElement());
        if (hook.Bar is null) return;
        hook.Bar.Length = length;
        hook.Bar.BarBrush = length > 0 ? hook.Model!.DataBarBrush : null;
    }

    static void UpdatePicture(Hook hook)
    {
        var picture = hook.Model?.Picture;
        if (picture is not null && hook.Picture is null && Panel(hook.Cell) is { } panel)
        {
            hook.Picture = new Image
            {
                Stretch = System.Windows.Media.Stretch.Uniform, Margin = new Thickness(2),
                IsHitTestVisible = false,
            };
            RenderOptions.SetBitmapScalingMode(hook.Picture, BitmapScalingMode.HighQuality);
            // Placed just above the bar when one exists, otherwise at the bottom, so the bar
            // always stays under the picture.
            panel.Children.Insert(hook.Bar is null ? 0 : 1, hook.Picture);
        }
        // The source follows the model, so a null picture clears the image but keeps the element.
        if (hook.Picture is not null) hook.Picture.Source = picture;
    }
}
