/*
 * Hosts open workbooks as tabs in a spreadsheet control. Each WorkbookTab gets a container holding
 * a frozen top grid, a scrolling main grid and overlay layers, and is inserted just before the
 * plus tab. Selecting a tab refreshes the sheet strip, zoom, selection info and focus, then raises
 * ActiveTabChanged. Closing a tab detaches its grids and drops shared view state (_clip, _painter,
 * _lastCurrent) that still points at it. CreateGrid wires handlers shared by both grids of a tab
 * so that only the focused one keeps a selection; focus itself is always handed out later through
 * the dispatcher.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using ClosedXML.Excel;

namespace Zenmetix.App.Modules.Spreadsheet;

public partial class SpreadsheetView : UserControl
{
    public event EventHandler<WorkbookTab>? ActiveTabChanged;
    public event EventHandler<string>? FileDropped;
    public event EventHandler? NewRequested;
    public event EventHandler<WorkbookTab>? CloseRequested;

    public IReadOnlyList<WorkbookTab> OpenTabs => _tabs;

    /// <summary>
    /// When the selected item is not a workbook tab item, such as the plus tab, this falls back to
    /// the last open tab, and it is null only when no tabs are open.
    /// </summary>
    public WorkbookTab? ActiveTab => (Tabs.SelectedItem as TabItem)?.Tag as WorkbookTab ?? _tabs.LastOrDefault();

    public bool HasWorkbook
    {
        get => (bool)GetValue(HasWorkbookProperty);
        private set => SetValue(HasWorkbookProperty, value);
    }

    /// <summary>
    /// A frozen brush can no longer be changed, so one instance can be shared by styles and grids
    /// without change tracking.
    /// </summary>
    private static SolidColorBrush Frozen(Color color)
    {
        var brush = new SolidColorBrush(color);
        brush.Freeze();
        return brush;
    }

    private Window? Owner => Window.GetWindow(this);

    private ClosedXML.Excel.XLBorderStyleValues _borderLine = ClosedXML.Excel.XLBorderStyleValues.Thin;
    private string _borderColor = "#000000";
    private readonly List<WorkbookTab> _tabs = [];
    private readonly HashSet<SheetModel> _spanRefreshes = [];

    /// <summary>
    /// InitializeComponent must run first because every later step touches named elements such as
    /// FormulaBox.
    /// </summary>
    public SpreadsheetView()
    {
        InitializeComponent();
        InitializeFormatting();
        SetupConditionalMenu();
        SetupDataMenu();
        FormulaBox.TextChanged += (_, _) => ForgetPointIfTyped(FormulaBox);
        WatchEditor(FormulaBox);
        FormulaBox.PreviewKeyDown += (_, e) => EditorKeys(FormulaBox, e);
        FormulaAssist.Attach(FormulaBox, DefinedNameList);
    }

    // --- Sekme yönetimi ---

    public void OpenTab(WorkbookTab tab)
    {
        // PrepareTab has to come first because it creates tab.Item. Inserting at the plus tab's
        // index keeps the plus tab last. UpdateEmptyState makes Tabs visible before the new item
        // is selected.
        PrepareTab(tab);
        _tabs.Add(tab);
        Tabs.Items.Insert(Tabs.Items.IndexOf(PlusTab), tab.Item);
        UpdateEmptyState();
        Tabs.SelectedItem = tab.Item;
    }

    /// <summary>Sekme aynı konumda kalır; altındaki çalışma kitabı yenilenir.</summary>
    public void ReplaceTab(WorkbookTab old, WorkbookTab replacement)
    {
        // The position is read before the old item is removed, so the replacement lands in the
        // same slot. The tab count does not change, so UpdateEmptyState is not needed.
        var index = Tabs.Items.IndexOf(old.Item);
        _tabs[_tabs.IndexOf(old)] = replacement;
        Tabs.Items.Remove(old.Item);
        PrepareTab(replacement);
        Tabs.Items.Insert(index, replacement.Item);
        Tabs.SelectedItem = replacement.Item;
    }

    private void PrepareTab(WorkbookTab tab)
    {
        // ClosedXML worksheets are 1-based, so this builds grids for the first sheet, and the main
        // grid starts as the active one.
        var grids = GridsFor(tab, tab.Workbook.Worksheet(1));
        tab.TopGrid = grids.Top;
        tab.Grid = grids.Main;
        tab.ActiveGrid = tab.Grid;

        // Row 0 is auto-sized for the frozen top grid and row 1 takes the remaining space for the
        // main grid.
        var container = new Grid { Background = Brushes.White };
        container.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        container.RowDefinitions.Add(new RowDefinition());
        tab.Grid.SetValue(Grid.RowProperty, 1);
        container.Children.Add(tab.TopGrid);
        container.Children.Add(tab.Grid);
        // Çizimler hem donmuş üst satırın hem kaydırılan alanın üzerinde gözükür
        var pictures = new PictureLayer(this, tab);
        pictures.SetValue(Grid.RowSpanProperty, 2);
        container.Children.Add(pictures);
        var fill = CreateFillLayer(tab);
        fill.SetValue(Grid.RowSpanProperty, 2);
        container.Children.Add(fill);
        var overlay = CreatePointOverlay(tab);
        overlay.SetValue(Grid.RowSpanProperty, 2);
        container.Children.Add(overlay);
        // A LayoutTransform scales the whole container including layout, so scrollbars and
        // measurements follow the zoom.
        container.LayoutTransform = new ScaleTransform(tab.Zoom, tab.Zoom);
        container.PreviewMouseWheel += (_, e) =>
        {
            // Only plain Ctrl zooms; Ctrl+Shift or no modifier leaves the wheel to normal
            // scrolling. Each notch moves the zoom by 0.1, so 1.0 becomes 1.1 when scrolling up.
            if (Keyboard.Modifiers != ModifierKeys.Control) return;
            SetZoom(tab, tab.Zoom + (e.Delta > 0 ? 0.1 : -0.1));
            e.Handled = true;
        };

        tab.Item = new TabItem { Header = TabHeader(tab), Content = container, Tag = tab };
        // Cell edits are routed through AcceptEntry with this tab, passing false as its last
        // argument.
        tab.Validate = edit => AcceptEntry(tab, edit.Worksheet, edit.Row, edit.Column, edit.Before, edit.After, false);
        // Data changes refresh the selection statistics only while this tab is the active one.
        tab.Changed += (_, _) => { if (tab == ActiveTab) ScheduleSelectionInfo(); };
        tab.StructureChanged += (_, sheet) =>
        {
            // A structural change on the visible sheet rebuilds it at once. Other sheets that
            // already have cached grids are only marked stale, so they can be rebuilt later.
            if (sheet == tab.ActiveWorksheet) ShowSheet(tab, tab.ActiveSheetIndex, true, true);
            else if (tab.SheetGrids.TryGetValue(sheet, out var sheetGrids)) sheetGrids.Stale = true;
        };

        // Dosyada kayıtlı yakınlık (Excel zoom) varsa uygula
        var stored = tab.Workbook.Worksheet(1).SheetView.ZoomScale;
        // The zoom is read from the first sheet as a percentage. Only 10 to 400 is accepted, and
        // 100 is skipped as the default, so a stored 150 becomes SetZoom(tab, 1.5).
        if (stored is >= 10 and <= 400 && stored != 100) SetZoom(tab, stored / 100.0);

        ShowSheet(tab, 0, false, true);
    }

    public void CloseTab(WorkbookTab tab)
    {
        // The index is read before removal so a neighbour can be selected afterwards. With tabs A,
        // B, C, closing C (index 2) leaves two tabs and picks min(2, 1) = 1, which is B; closing B
        // instead picks index 1, which is now C.
        var index = _tabs.IndexOf(tab);
        _tabs.Remove(tab);
        Tabs.Items.Remove(tab.Item);
        foreach (var grids in tab.SheetGrids.Values)
        {
            // Clearing ItemsSource releases the grids' hold on the sheet row data before the tab
            // closes.
            grids.Top.ItemsSource = null;
            grids.Main.ItemsSource = null;
        }
        tab.SheetGrids.Clear();
        // The clipboard source, the format painter and the last current cell are shared across
        // tabs, so any of them tied to this tab is reset.
        if (_clip?.Tab == tab) _clip = null;
        if (_painter?.Tab == tab) StopPainter();
        if (_lastCurrent?.Item1 == tab) _lastCurrent = null;
        tab.Close();
        if (_tabs.Count > 0) Tabs.SelectedItem = _tabs[Math.Min(index, _tabs.Count - 1)].Item;
        UpdateEmptyState();
    }

    public void Activate(WorkbookTab tab) => Tabs.SelectedItem = tab.Item;

    public void CycleTab(int direction)
    {
        if (_tabs.Count < 2 || ActiveTab is not { } current) return;
        // Adding the count before the modulo keeps the result non-negative. With three tabs,
        // current index 0 and direction -1, (0 - 1 + 3) % 3 = 2 wraps to the last tab.
        var index = (_tabs.IndexOf(current) + direction + _tabs.Count) % _tabs.Count;
        Activate(_tabs[index]);
    }

    /// <summary>Dosya adı + kapat düğmesi; farenin sekme üzerindeyken orta tuşu da kapatır.</summary>
    private FrameworkElement TabHeader(WorkbookTab tab)
    {
        var title = new TextBlock { VerticalAlignment = VerticalAlignment.Center, MaxWidth = 220, TextTrimming = TextTrimming.CharacterEllipsis };
        // The binding resolves against the tab, which is set as the panel's DataContext below and
        // inherited by the TextBlock.
        title.SetBinding(TextBlock.TextProperty, "Title");

        // The button is not focusable, so clicking it does not take keyboard focus away from the
        // grid.
        var close = new Button
        {
            Content = "\uE711",
            FontFamily = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"),
            FontSize = 9,
            Width = 18,
            Height = 18,
            Margin = new Thickness(8, 0, 0, 0),
            Padding = new Thickness(0),
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Focusable = false,
            Cursor = Cursors.Hand,
            ToolTip = "Kapat (Ctrl+W)"
        };
        // Neither the button nor a middle click closes anything here; both only raise
        // CloseRequested, and closing is left to the subscriber.
        close.Click += (_, _) => CloseRequested?.Invoke(this, tab);

        var panel = new StackPanel { Orientation = Orientation.Horizontal, DataContext = tab };
        panel.Children.Add(title);
        panel.Children.Add(close);
        panel.SetBinding(ToolTipProperty, "ToolTip");
        panel.MouseUp += (_, e) =>
        {
            if (e.ChangedButton == MouseButton.Middle) CloseRequested?.Invoke(this, tab);
        };
        return panel;
    }

    private void UpdateEmptyState()
    {
        // HasWorkbook is a dependency property, so bindings on it follow the tab count.
        HasWorkbook = _tabs.Count > 0;
        Tabs.Visibility = HasWorkbook ? Visibility.Visible : Visibility.Collapsed;
        EmptyState.Visibility = HasWorkbook ? Visibility.Collapsed : Visibility.Visible;
        if (!HasWorkbook)
        {
            // With no tabs left, the sheet strip, address box, formula bar and statistics are
            // emptied so nothing from the closed workbook remains.
            SheetTabs.ItemsSource = null;
            AddressBox.Text = FormulaBox.Text = SelectionStats.Text = "";
        }
    }

    private void Tabs_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Seçim olaylarını kabarcıklandıran diğer denetimlerden gelenleri görmezden gel
        if (e.OriginalSource != Tabs) return;

        // Selecting the plus tab by any route bounces back to the last workbook tab. New workbooks
        // are requested only from the mouse-down handler.
        if (Tabs.SelectedItem == PlusTab)
        {
            if (_tabs.Count > 0) Tabs.SelectedItem = _tabs[^1].Item;
            return;
        }

        if (Tabs.SelectedItem is not TabItem { Tag: WorkbookTab tab }) return;

        // _updatingUi is set while the sheet strip is repointed, so handlers that check it can
        // tell this change was made by code.
        _updatingUi = true;
        SheetTabs.ItemsSource = tab.SheetNames;
        SheetTabs.SelectedIndex = tab.ActiveSheetIndex;
        _updatingUi = false;
        UpdateZoomUi(tab);
        UpdateSelectionInfo();
        FocusGrid();
        ActiveTabChanged?.Invoke(this, tab);
    }

    private void PlusTab_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Marking the press handled keeps the TabControl from selecting the plus tab at all.
        e.Handled = true;
        NewRequested?.Invoke(this, EventArgs.Empty);
    }

    // --- Odak ---

    /// <summary>Grid'leri yeniden kuran işlemler odağı alıp götürebildiği için odak gecikmeli verilir.</summary>
    public void FocusGrid()
    {
        // Posting at Input priority lets pending grid rebuilds finish before focus is set.
        Dispatcher.BeginInvoke(() =>
        {
            var tab = ActiveTab;
            if (tab == null) return;
            var grid = tab.ActiveGrid;
            // If the grid has no current cell yet, its first row and first column become current,
            // provided the grid has items and columns.
            if (grid.CurrentCell.Column == null && grid.Items.Count > 0 && grid.Columns.Count > 0)
                grid.CurrentCell = new DataGridCellInfo(grid.Items[0], grid.Columns[0]);

            // The cell element itself is preferred. If focus is already inside it, for example in
            // an open editor, it is left alone so editing is not interrupted; otherwise the grid
            // gets focus.
            if (CurrentCell is { } cell && CellElement(tab, cell.Row, cell.Column) is { } element)
            {
                if (!element.IsKeyboardFocusWithin) element.Focus();
                return;
            }
            grid.Focus();
        }, DispatcherPriority.Input);
    }

    // --- Izgara kurulumu ---

    private SheetGrid CreateGrid(WorkbookTab tab, bool top)
    {
        // Both grids of a tab are built here; the top flag only changes scrolling and the bottom
        // border. FontSize is Calibri 11 pt converted to pixels: 11 × 96 / 72 ≈ 14.67.
        var grid = new SheetGrid
        {
            AutoGenerateColumns = false,
            CanUserAddRows = false,
            CanUserDeleteRows = false,
            CanUserReorderColumns = false,
            CanUserSortColumns = false,
            CanUserResizeRows = false,
            SelectionUnit = DataGridSelectionUnit.CellOrRowHeader,
            SelectionMode = DataGridSelectionMode.Extended,
            HeadersVisibility = DataGridHeadersVisibility.All,
            GridLinesVisibility = DataGridGridLinesVisibility.All,
            HorizontalGridLinesBrush = GridLine,
            VerticalGridLinesBrush = GridLine,
            RowHeaderWidth = 48,
            MinRowHeight = 2,
            ColumnHeaderHeight = 22,
            EnableColumnVirtualization = true,
            EnableRowVirtualization = true,
            Background = Brushes.White,
            BorderThickness = new Thickness(0),
            // Excel'in varsayılan yazı tipi: Calibri 11 pt (1 pt = 96/72 px)
            FontFamily = new FontFamily("Calibri"),
            FontSize = 14.666666666666666,
            ClipboardCopyMode = DataGridClipboardCopyMode.None,
            IsSynchronizedWithCurrentItem = false
        };

        if (top)
        {
            // The frozen grid never scrolls vertically, and its horizontal scrollbar is hidden
            // rather than disabled. A 2 px gray bottom border marks where the frozen rows end.
            ScrollViewer.SetVerticalScrollBarVisibility(grid, ScrollBarVisibility.Disabled);
            ScrollViewer.SetHorizontalScrollBarVisibility(grid, ScrollBarVisibility.Hidden);
            // Donmuş satırları ayıran çizgi gri
            grid.BorderBrush = Frozen(Color.FromRgb(0x9A, 0x9A, 0x9A));
            grid.BorderThickness = new Thickness(0, 0, 0, 2);
        }

        // Recycling reuses row containers, so LoadingRow resets the header on every reuse; index 0
        // is shown as row 1.
        VirtualizingPanel.SetVirtualizationMode(grid, VirtualizationMode.Recycling);
        VirtualizingPanel.SetIsVirtualizing(grid, true);
        grid.RowHeaderStyle = RowHeaderStyle();
        grid.ColumnHeaderStyle = ColumnHeaderStyle();
        grid.RowStyle = RowStyle();
        SetupRowResize(tab, grid);
        grid.LoadingRow += (_, e) => e.Row.Header = e.Row.GetIndex() + 1;
        grid.PreparingCellForEdit += Grid_PreparingCellForEdit;
        grid.CurrentCellChanged += (_, _) =>
        {
            // _selectionVersion is bumped on each current-cell or selection change. _lastCurrent
            // stores the tab, sheet, row and column of the new current cell.
            _selectionVersion++;
            if (CellOf(grid.CurrentCell.Item, grid.CurrentCell.Column) is { } cell)
                _lastCurrent = (tab, tab.ActiveWorksheet, cell.Row, cell.Column);
            ScheduleSelectionInfo();
        };
        grid.SelectedCellsChanged += (_, _) =>
        {
            _selectionVersion++;
            // Clearing the other grid raises its own SelectedCellsChanged. The _clearingOther flag
            // stops that event from clearing this grid in turn, and the finally block resets the
            // flag even if clearing throws.
            if (!_selectingRange && !_clearingOther)
            {
                // Ayrı ızgaralar UI seçimini paylaşmaz; odak ızgarasının seçimi öncelikli
                // (aşağı kaydırılmış bir sayfada üstteki satırlar donmuş ızgaranın seçimiyle gri kalıyordu)
                var other = grid == tab.Grid ? tab.TopGrid : tab.Grid;
                if (other.SelectedCells.Count > 0)
                {
                    _clearingOther = true;
                    try { ClearCells(other); } finally { _clearingOther = false; }
                }
            }
            ScheduleSelectionInfo();
        };
        grid.PreviewKeyDown += Grid_PreviewKeyDown;
        grid.PreviewMouseLeftButtonUp += (_, _) =>
        {
            _headerDragFrom = null;
            // The format painter is applied after mouse-up and queued at Input priority, so the
            // grid has finished updating its selection first.
            if (_painter != null) Dispatcher.BeginInvoke(ApplyPainter, DispatcherPriority.Input);
        };
        // Seçili hücrenin çevresine ince bir şerit çiz
        CellView.ActiveBorder = ActiveBorder;
        // Filtre ve açılır liste düğmelerinin tıklamaları ızgarada yakalanır
        grid.AddHandler(ButtonBase.ClickEvent, new RoutedEventHandler((_, e) =>
        {
            if (e.OriginalSource is Button { Name: "Flt" } strip) FilterButton_Click(strip, e);
            if (e.OriginalSource is Button { Name: "Dd" } dd) DropDownButton_Click(dd, e);
        }));
        grid.ContextMenuOpening += Grid_ContextMenuOpening;
        // An empty menu is assigned so Grid_ContextMenuOpening has a menu to work with.
        grid.ContextMenu = new ContextMenu();
        // Klavye odağını alan ızgara etkin olur; öncekinin seçimi temizlenir
        grid.GotKeyboardFocus += (_, _) =>
        {
            // GotKeyboardFocus also fires when focus moves between cells of the same grid. The
            // early return keeps those moves from clearing anything; only a switch between grids
            // clears the previous grid's selection.
            if (tab.ActiveGrid == grid) return;
            var previous = tab.ActiveGrid;
            tab.ActiveGrid = grid;
            ClearCells(previous);
        };
        return grid;
    }

    private Style RowHeaderStyle()
    {
        // Row headers take part in selection through these event setters, and Header_Loaded thins
        // their resize grips.
        var style = new Style(typeof(DataGridRowHeader));
        style.Setters.Add(new Setter(Control.HorizontalContentAlignmentProperty, HorizontalAlignment.Center));
        style.Setters.Add(new Setter(Control.ForegroundProperty, Frozen(Color.FromRgb(0x55, 0x55, 0x55))));
        style.Setters.Add(new Setter(Control.FontSizeProperty, 12.0));
        style.Setters.Add(new Setter(Control.FontFamilyProperty, new FontFamily("Segoe UI")));
        style.Setters.Add(new EventSetter(PreviewMouseLeftButtonDownEvent, new MouseButtonEventHandler(RowHeader_MouseDown)));
        style.Setters.Add(new EventSetter(MouseEnterEvent, new System.Windows.Input.MouseEventHandler(RowHeader_MouseEnter)));
        style.Setters.Add(new EventSetter(PreviewMouseRightButtonDownEvent, new MouseButtonEventHandler(RowHeader_RightDown)));
        style.Setters.Add(new EventSetter(LoadedEvent, new RoutedEventHandler(Header_Loaded)));
        return style;
    }

    /// <summary>Yeniden boyut tutamaçlarını 3 piksele indirir.</summary>
    private static void Header_Loaded(object? sender, RoutedEventArgs e)
    {
        // ApplyTemplate ensures the template parts exist before lookup; names a header's template
        // lacks are skipped. Row headers get 3 px-high grips and column headers 3 px-wide grips.
        if (sender is not Control header) return;
        header.ApplyTemplate();
        foreach (var name in new[] { "PART_TopHeaderGripper", "PART_BottomHeaderGripper", "PART_LeftHeaderGripper", "PART_RightHeaderGripper" })
            if (header.Template?.FindName(name, header) is Thumb grip)
                if (header is DataGridRowHeader) grip.Height = 3;
                else grip.Width = 3;
    }

    private Style ColumnHeaderStyle()
    {
        var style = new Style(typeof(DataGridColumnHeader));
        style.Setters.Add(new Setter(Control.HorizontalContentAlignmentProperty, HorizontalAlignment.Center));
        style.Setters.Add(new Setter(Control.ForegroundProperty, Frozen(Color.FromRgb(0x55, 0x55, 0x55))));
        style.Setters.Add(new Setter(Control.FontSizeProperty, 12.0));
        style.Setters.Add(new Setter(Control.FontFamilyProperty, new FontFamily("Segoe UI")));
        style.Setters.Add(new EventSetter(PreviewMouseLeftButtonDownEvent, new MouseButtonEventHandler(ColumnHeader_MouseDown)));
        style.Setters.Add(new EventSetter(MouseEnterEvent, new System.Windows.Input.MouseEventHandler(ColumnHeader_MouseEnter)));
        style.Setters.Add(new EventSetter(PreviewMouseRightButtonDownEvent, new MouseButtonEventHandler(ColumnHeader_RightDown)));
        style.Setters.Add(new EventSetter(LoadedEvent, new RoutedEventHandler(Header_Loaded)));
        return style;
    }

    /// <summary>Satır yüksekliği ve en küçük yüksekliği satır modeline bağlanır.</summary>
    private static Style RowStyle()
    {
        // Row height comes one-way from each row item's Height and MinHeight; together with the
        // grid's MinRowHeight of 2 this allows very short rows.
        var style = new Style(typeof(DataGridRow));
        style.Setters.Add(new Setter(MinHeightProperty, new System.Windows.Data.Binding("MinHeight") { Mode = System.Windows.Data.BindingMode.OneWay }));
        style.Setters.Add(new Setter(HeightProperty, new System.Windows.Data.Binding("Height") { Mode = System.Windows.Data.BindingMode.OneWay }));
        return style;
    }
}
