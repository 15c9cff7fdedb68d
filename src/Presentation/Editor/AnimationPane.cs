/*
 * Shows one slide's animation effects as a multi-select list and reports the user's actions to a
 * host through events. The constructor builds a header, a toolbar, an empty-state message and the
 * list, and wires buttons and list input to those events. Load rebuilds every row from an effect
 * list and restores a selection, and Select only changes which rows are selected. Both set the
 * _loading flag, so selection changes made by code are not reported as user changes. Each row
 * keeps its effect's index in Tag, and SelectedIndices reads it back.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using M = Zenmetix.App.Modules.Presentation.Model;

namespace Zenmetix.App.Modules.Presentation.Editor;

/// <summary>PowerPoint "Animasyon" bölmesi — slaytın animasyon listesi, çok seçim, taşı/oynat/kaldır.</summary>
internal sealed class AnimationPane : DockPanel
{
    /// <summary>
    /// The pane changes no effect data itself: toolbar buttons, Delete and double-click only raise
    /// these events.
    /// </summary>
    public event Action? CloseRequested;
    public event Action? PlayRequested;
    public event Action? SelectionChangedByUser;
    /// <summary>
    /// The "Önce taşı" button sends -1 and the "Sonra taşı" button sends +1.
    /// </summary>
    public event Action<int>? MoveRequested;   // -1 / +1
    public event Action? RemoveRequested;
    public event Action? OptionsRequested;

    readonly ListBox _list;
    /// <summary>
    /// Set while Load or Select changes the list, so the SelectionChanged handler does not raise
    /// SelectionChangedByUser for changes made by code.
    /// </summary>
    bool _loading;
    readonly TextBlock _empty;
    public AnimationPane()
    {
        Background = Brushes.White;
        var head = new DockPanel { Margin = new Thickness(10, 8, 6, 6) };
        var close = Ribbon.Small("\uE711", null, "Bölmeyi kapat", () => CloseRequested?.Invoke());
        DockPanel.SetDock(close, Dock.Right);
        head.Children.Add(close);
        head.Children.Add(new TextBlock { Text = "Animasyon bölmesi", FontSize = 14, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center });
        DockPanel.SetDock(head, Dock.Top);
        Children.Add(head);
        var tools = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(8, 0, 8, 6) };
        tools.Children.Add(Ribbon.Small("\uE768", "Tümünü oynat", "Slaydın animasyonlarını oynat", () => PlayRequested?.Invoke()));
        tools.Children.Add(Ribbon.Small("\uE70E", null, "Önce taşı", () => MoveRequested?.Invoke(-1)));
        tools.Children.Add(Ribbon.Small("\uE70D", null, "Sonra taşı", () => MoveRequested?.Invoke(1)));
        tools.Children.Add(Ribbon.Small("\uE713", null, "Efekt seçenekleri", () => OptionsRequested?.Invoke()));
        tools.Children.Add(Ribbon.Small("\uE74D", null, "Kaldır", () => RemoveRequested?.Invoke()));
        DockPanel.SetDock(tools, Dock.Top);
        Children.Add(tools);
        _empty = new TextBlock
        {
            Text = "Bu slaytta animasyon yok. Bir şekil seçip Animasyonlar sekmesinden efekt ekleyin.",
            TextWrapping = TextWrapping.Wrap,
            Foreground = Ribbon.Muted,
            Margin = new Thickness(12),
            Visibility = Visibility.Collapsed,
        };
        DockPanel.SetDock(_empty, Dock.Top);
        Children.Add(_empty);
        // Extended mode allows Ctrl/Shift multi-selection. The list is the last child added to the
        // DockPanel, so it fills the space left under the header, toolbar and message.
        _list = new ListBox { BorderThickness = new Thickness(0), SelectionMode = SelectionMode.Extended, Background = Brushes.White };
        Children.Add(_list);
        _list.SelectionChanged += (_, _) => { if (!_loading) SelectionChangedByUser?.Invoke(); };
        // Only raised when a row is selected, so double-clicking empty list space does nothing.
        _list.MouseDoubleClick += (_, _) => { if (_list.SelectedItem != null) OptionsRequested?.Invoke(); };
        // Marking the key handled stops the ListBox from processing Delete any further.
        _list.KeyDown += (_, e) => { if (e.Key == Key.Delete) { RemoveRequested?.Invoke(); e.Handled = true; } };
    }

    /// <summary>Seçili animasyon indisleri (dizi sırasıyla).</summary>
    public IReadOnlyList<int> SelectedIndices =>
        _list.SelectedItems.Cast<ListBoxItem>().Select(i => (int)i.Tag!).OrderBy(i => i).ToList();

    /// <summary>
    /// Clears and rebuilds every row, then selects the rows whose index appears in select. Indices
    /// outside the effect range match no row and are ignored.
    /// </summary>
    public void Load(IReadOnlyList<M.AnimationEffect> effects, Func<uint, string> shapeName, IReadOnlyList<int> select)
    {
        _loading = true;
        try
        {
            _list.Items.Clear();
            // Click number shown in the first column. Only effects that start on "click" increase
            // it. For starts click, with, click, after, the column reads 1, blank, 2, blank. A
            // first effect that does not start on click shows 0.
            int n = 0;
            for (int i = 0; i < effects.Count; i++)
            {
                var e = effects[i];
                if (e.Start == "click") n++;
                var row = new DockPanel { Margin = new Thickness(2, 1, 2, 1) };
                var num = new TextBlock { Text = e.Start == "click" || i == 0 ? n.ToString(System.Globalization.CultureInfo.InvariantCulture) : "", Width = 20, Foreground = Ribbon.Muted, VerticalAlignment = VerticalAlignment.Center };
                // Only "after" and "with" get their own icon and tooltip. Any other Start value,
                // "click" included, falls to the default arm.
                var kind = new TextBlock
                {
                    Text = e.Start switch { "after" => "\uE916", "with" => "\uE973", "onClick" or _ => "\uE962" },
                    FontFamily = Ribbon.Icons, FontSize = 12, Width = 18, Foreground = Ribbon.Muted,
                    VerticalAlignment = VerticalAlignment.Center,
                    ToolTip = e.Start switch { "after" => "Öncekinden sonra", "with" => "Öncekiyle", "onClick" or _ => "Tıklatıldığında" },
                };
                var cls = new TextBlock
                {
                    Text = e.Class == "path" ? "\uE7AD" : "\uE735", FontFamily = Ribbon.Icons, FontSize = 13,
                    Foreground = PresentationView.ClassBrush(e.Class), Width = 20, VerticalAlignment = VerticalAlignment.Center,
                };
                // Paragraph is stored zero-based and shown one-based, so Paragraph 0 appears as
                // "(paragraf 1)".
                var text = new TextBlock
                {
                    TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center,
                    Inlines =
                    {
                        new Run(shapeName(e.ShapeId) + (e.Paragraph is { } p ? $" (paragraf {p + 1})" : "")),
                        new Run("  " + e.Name) { Foreground = Ribbon.Muted, FontSize = 11 },
                    },
                };
                // The three fixed-width columns dock left in this order. The text block is added
                // last so it fills the remaining width, which lets its ellipsis trimming work.
                foreach (var child in new UIElement[] { num, kind, cls })
                {
                    DockPanel.SetDock(child, Dock.Left);
                    row.Children.Add(child);
                }
                row.Children.Add(text);
                // Tag keeps the effect's position in the list given to Load. Its tooltip divides
                // the millisecond values by 1000, so Duration 1500 shows "1.5 sn". The delay part
                // is added only when Delay is above 0.
                var item = new ListBoxItem
                {
                    Content = row, Tag = i,
                    ToolTip = $"{M.AnimationPresets.ClassName(e.Class)}: {e.Name} · {e.Duration / 1000.0:0.##} sn" + (e.Delay > 0 ? $" · {e.Delay / 1000.0:0.##} sn gecikme" : ""),
                };
                _list.Items.Add(item);
                if (select.Contains(i))
                    item.IsSelected = true;
            }
            // The hint is shown only when there are no effects. The list itself stays in place but
            // is then empty.
            _empty.Visibility = effects.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        }
        finally { _loading = false; }
    }

    /// <summary>
    /// Every row is set to selected or unselected, so rows missing from indices lose any selection
    /// they had.
    /// </summary>
    public void Select(IReadOnlyList<int> indices)
    {
        _loading = true;
        try
        {
            foreach (ListBoxItem item in _list.Items)
                item.IsSelected = indices.Contains((int)item.Tag!);
        }
        finally { _loading = false; }
    }
}
