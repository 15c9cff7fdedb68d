/*
 * Handles the spreadsheet toolbar: merging and unmerging, font size and name, number formats and
 * decimal stepping, a border menu, font and fill colours, and syncing toggle states from the
 * current cell's style. It also runs a formula point mode, where arrow keys or clicks write cell
 * references into a formula editor. Most formatting goes through Format or FormatRange. Merging
 * goes through tab.Change with change, undo and redo delegates. UpdateFormatButtons sets
 * _updatingUi while it writes control states, so the selection handlers return early. Point mode
 * shares _point, _arrowPoint and _insertingReference across SetReference, PointWithArrow,
 * CanInsertReference and ForgetPointIfTyped.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using ClosedXML.Excel;

namespace Zenmetix.App.Modules.Spreadsheet;

public partial class SpreadsheetView : UserControl
{
    #region Toolbarda birleştir / hizala / sayı biçimi

    /// <summary>
    /// Acts as a toggle. If the current cell lies in a merged area, that area is unmerged.
    /// Otherwise a selection of more than one cell is merged. A single-cell selection outside any
    /// merge changes nothing, but the buttons are still refreshed.
    /// </summary>
    private void Merge_Click(object sender, RoutedEventArgs e)
    {
        // Nothing happens unless there is an active tab, a current cell and a selection box.
        if (ActiveTab is not { } tab || CurrentCell is not { } current || SelectionBox() is not { } selection) return;
        var ws = tab.ActiveWorksheet;
        // The merge covering the current cell takes precedence over the selection, so clicking
        // inside a merged block unmerges the whole block even when the selection differs.
        var covering = tab.ActiveSheet.MergeAt(current.Row, current.Column);
        if (covering is not null)
        {
            // The range object is taken once for the change itself. Undo and redo rebuild their
            // ranges from the stored address instead.
            var merged = ws.Range(covering);
            var address = covering;
            tab.Change(ws,
                address.FirstAddress.RowNumber, address.FirstAddress.ColumnNumber,
                address.LastAddress.RowNumber, address.LastAddress.ColumnNumber,
                change: () => merged.Unmerge(),
                undo: () => ws.Range(address).Merge(),
                redo: () => ws.Range(address).Unmerge());
        }
        else if (selection.Top != selection.Bottom || selection.Left != selection.Right)
        {
            // The same range object serves both the content check below and the change delegate.
            var range = ws.Range(selection.Top, selection.Left, selection.Bottom, selection.Right);
            // The user is asked to confirm only when a cell other than the top-left one has content.
            // Otherwise nothing is lost and the merge goes ahead.
            if (range.Cells().Skip(1).Any(c => !c.IsEmpty()) &&
                MessageBox.Show(Owner,
                    "Birleştirince yalnızca sol üst hücredeki değer kalır, diğerleri silinir. Devam edilsin mi?",
                    "Zenmetix", MessageBoxButton.OKCancel, MessageBoxImage.Warning) != MessageBoxResult.OK)
            {
                // Re-syncs the toggle buttons with the cells, which stay unmerged after
                // cancelling.
                UpdateFormatButtons();
                return;
            }
            // The change clears the contents of every cell but the first, merges the range, then
            // centres it horizontally. Undo and redo only unmerge or merge again by coordinates.
            tab.Change(ws,
                selection.Top, selection.Left, selection.Bottom, selection.Right,
                change: () =>
                {
                    foreach (var cell in range.Cells().Skip(1)) cell.Clear(XLClearOptions.Contents);
                    range.Merge();
                    range.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
                },
                undo: () => ws.Range(selection.Top, selection.Left, selection.Bottom, selection.Right).Unmerge(),
                redo: () => ws.Range(selection.Top, selection.Left, selection.Bottom, selection.Right).Merge());
        }
        // Runs on both paths, so the merge toggle matches the state after unmerging or merging.
        UpdateFormatButtons();
    }

    /// <summary>
    /// Ignored while UpdateFormatButtons is writing the box, so a programmatic refresh does not
    /// restyle the cells.
    /// </summary>
    private void SizeBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_updatingUi || SizeBox.SelectedItem is not string s) return;
        ApplyFontSize(s);
    }

    /// <summary>
    /// Enter applies the typed size and returns focus to the grid. Marking the event handled stops
    /// Enter from travelling further.
    /// </summary>
    private void SizeBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        ApplyFontSize(SizeBox.Text);
        FocusGrid();
        e.Handled = true;
    }

    /// <summary>
    /// Dots are turned into commas before parsing with the Turkish format provider, so a dot is
    /// read the same way as a comma. Only sizes from 1 to 409 inclusive are applied. Text that
    /// fails to parse, or a value such as 0,5 or 500, is dropped silently.
    /// </summary>
    private void ApplyFontSize(string text)
    {
        if (double.TryParse(text.Replace('.', ','), NumberStyles.Float, Turkish, out var size) &&
            size >= 1 && size <= 409)
        {
            Format(s => s.Font.FontSize = size);
        }
    }

    private void FontBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Selections made while the UI is being refreshed are not applied.
        if (_updatingUi) return;
        if (FontBox.SelectedItem is string name)
        {
            Format(s => s.Font.FontName = name);
            FocusGrid();
        }
    }

    /// <summary>
    /// The typed name is trimmed. A blank name leaves Enter unhandled and changes nothing.
    /// </summary>
    private void FontBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        var name = FontBox.Text.Trim();
        if (name.Length > 0)
        {
            Format(s => s.Font.FontName = name);
            FocusGrid();
            e.Handled = true;
        }
    }

    /// <summary>
    /// The "?" entry asks for a custom code, prefilled with the current one. Cancelling, or
    /// entering only spaces, restores the box through UpdateFormatButtons without changing the
    /// cells.
    /// </summary>
    private void NumberFormatBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_updatingUi || NumberFormatBox.SelectedIndex < 0) return;
        var format = NumberFormats[NumberFormatBox.SelectedIndex].Format;
        if (format == "?")
        {
            var dialog = new TextInputDialog("Özel sayı biçimi",
                "Excel biçim kodu (ör. #,##0.00 \"kg\"  ·  0.000  ·  dd.MM.yyyy dddd):",
                CurrentStyle?.NumberFormat.Format ?? "");
            dialog.Owner = Owner;
            if (dialog.ShowDialog() != true || dialog.Value.Trim().Length == 0)
            {
                UpdateFormatButtons();
                return;
            }
            format = dialog.Value.Trim();
        }
        SetNumberFormat(format);
        FocusGrid();
    }

    /// <summary>
    /// A null format resets the built-in number format id to 0, the general format. Any other
    /// string is set as the format code.
    /// </summary>
    private void SetNumberFormat(string? format) => Format(s =>
    {
        if (format is null) s.NumberFormat.NumberFormatId = 0;
        else s.NumberFormat.Format = format;
    });

    /// <summary>Hücre Biçimlendir iletişim kutusunu açar.</summary>
    private void CellFormat_Click(object sender, RoutedEventArgs e) => ShowCellFormat();

    /// <summary>
    /// The dialog is built on the current cell. On OK its Code goes to SetNumberFormat, so a null
    /// Code resets to general. Focus returns to the grid whether or not OK was pressed.
    /// </summary>
    private void ShowCellFormat()
    {
        if (ActiveTab is not { } tab || CurrentCell is not { } current) return;
        var dialog = new CellFormatDialog(tab.ActiveWorksheet.Cell(current.Row, current.Column)) { Owner = Owner };
        if (dialog.ShowDialog() == true) SetNumberFormat(dialog.Code);
        FocusGrid();
    }

    private void Percent_Click(object sender, RoutedEventArgs e) => SetNumberFormat("0%");

    private void Thousands_Click(object sender, RoutedEventArgs e) => SetNumberFormat("#,##0.00");

    private void IncreaseDecimals_Click(object sender, RoutedEventArgs e) => ChangeDecimals(+1);

    private void DecreaseDecimals_Click(object sender, RoutedEventArgs e) => ChangeDecimals(-1);

    /// <summary>
    /// With no format or "General", the decimal count comes from the shown value. For example,
    /// 3.14159 prints as "3.14159", which has 5 decimals, so +1 gives "0.000000". A non-number
    /// counts as 0 decimals, so +1 gives "0.0" and -1 gives "0". The count is capped at 10 and
    /// never drops below 0.
    /// </summary>
    private void ChangeDecimals(int delta)
    {
        if (CurrentStyle is not { } style) return;
        var current = style.NumberFormat.Format ?? "";
        if (string.IsNullOrEmpty(current) || current == "General")
        {
            // Excel: genel biçimde ondalık yerleri görünen basamaklardan türetilir.
            var value = SafeCell.Value(ActiveTab!.ActiveWorksheet.Cell(CurrentCell!.Row, CurrentCell.Column));
            var shown = value.IsNumber
                ? Math.Min(10, Math.Max(0, (value.GetNumber().ToString("0.##########", System.Globalization.CultureInfo.InvariantCulture)
                    .Split('.').ElementAtOrDefault(1) ?? "").Length))
                : 0;
            var decimals = Math.Max(0, shown + delta);
            SetNumberFormat(decimals == 0 ? "0" : "0." + new string('0', decimals));
            return;
        }
        // Otherwise each placeholder group has its decimal zeros adjusted. "#,##0.00" with -1
        // becomes "#,##0.0". "0.0" with -1 drops the point and gives "0". "0%" with +1 gives
        // "0.0%".
        var updated = DecimalGroups().Replace(current, match =>
        {
            var pattern = match.Groups[1].Value;
            var decimals = match.Groups[3].Value.Length + delta;
            return decimals > 0 ? pattern + "." + new string('0', decimals) : pattern;
        });
        // This runs only when no group matched and the step is upward. It turns the first suitable
        // 0 into "0.0". If the code has no such 0, it stays as it was.
        if (updated == current && delta > 0)
            updated = IntegerZero().Replace(current, "0.0", 1);  // tam sayıya ondalık ekle
        SetNumberFormat(updated);
    }

    /// <summary>
    /// Group 1 is the integer part, "0" or "#,##0". Group 3 is the run of zeros after a point. The
    /// lookahead keeps a match from ending inside a longer run of 0 or # placeholders.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex(@"((?:#,##)?0)(\.(0+))?(?![0#])")]
    private static partial System.Text.RegularExpressions.Regex DecimalGroups();

    /// <summary>
    /// Matches a 0 that is not followed by another 0, a point or #, so it is the last integer digit
    /// and has no decimals yet.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex(@"0(?![0.#])")]
    private static partial System.Text.RegularExpressions.Regex IntegerZero();

    #endregion

    #region Kenarlık menüsü / seçimi / renk

    /// <summary>
    /// Parses the _borderColor string with WPF's ColorConverter and passes only R, G and B to
    /// XLColor, so alpha is dropped.
    /// </summary>
    private XLColor BorderColor
    {
        get
        {
            var color = (Color)System.Windows.Media.ColorConverter.ConvertFromString(_borderColor)!;
            return XLColor.FromArgb(color.R, color.G, color.B);
        }
    }

    /// <summary>
    /// Builds the menu fresh each time. The colour and line style are read once here, so every
    /// apply delegate uses the values chosen when the menu was opened. Each item keeps in its Tag
    /// the action to run on a range.
    /// </summary>
    private List<object> BorderMenuItems()
    {
        var color = BorderColor;
        var line = _borderLine;
        var items = new List<object>();

        // Each icon is a 14×14 border holding a thin square outline, with the glyph drawn on top.
        MenuItem Menu(string header, Action<IXLRange> apply, string icon) => new()
        {
            Header = header,
            Icon = new Border
            {
                Width = 14, Height = 14, Margin = new Thickness(8, 0, 4, 0), VerticalAlignment = VerticalAlignment.Top,
                Background = new DrawingBrush(new GeometryDrawing(null,
                        new System.Windows.Media.Pen(System.Windows.Media.Brushes.Black, 1.0),
                        new RectangleGeometry(new Rect(2, 2, 10, 10))))
                { Stretch = Stretch.Uniform },
                Child = new TextBlock { Text = icon, FontSize = 11, TextAlignment = TextAlignment.Center }
            },
            Tag = apply
        };

        // Çizgi stili — Excel Kenarlıklar menüsündeki seçimler.
        var lineItem = new MenuItem { Header = "Çizgi stili" };
        // Choosing a style stores it and calls SetupBorderMenu, which replaces the context menu.
        // The next opening then shows the new check mark and uses the new style.
        foreach (var (label, style) in BorderLines)
        {
            var item = new MenuItem { Header = label, IsCheckable = true, IsChecked = style == line };
            item.Click += (_, _) => { _borderLine = style; SetupBorderMenu(); };
            lineItem.Items.Add(item);
        }
        var colorItem = new MenuItem { Header = "Çizgi rengi" };
        // Labels come from comparing the exact hex string, and any value not listed falls to the
        // last label. The check mark also needs an exact, case-sensitive match with _borderColor.
        foreach (var hex in new[] { "#000000", "#7F7F7F", "#C00000", "#0070C0", "#00B050", "#FFC000", "#7030A0" })
        {
            var item = new MenuItem
            {
                Header = hex == "#000000" ? "Siyah" : hex == "#7F7F7F" ? "Gri" : hex == "#C00000" ? "Kırmızı" :
                         hex == "#0070C0" ? "Mavi" : hex == "#00B050" ? "Yeşil" :
                         hex == "#FFC000" ? "Turuncu" : "Mor",
                IsCheckable = true, IsChecked = hex == _borderColor,
                Icon = new Border
                {
                    Width = 14, Height = 14,
                    Background = (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString(hex)!,
                    BorderBrush = System.Windows.Media.Brushes.Gray, BorderThickness = new Thickness(1)
                }
            };
            item.Click += (_, _) => { _borderColor = hex; SetupBorderMenu(); };
            colorItem.Items.Add(item);
        }

        items.Add(Menu("Tüm kenarlıklar", r => r.Style.Border.SetAllKeep(color, line), "▦"));
        items.Add(Menu("Dış kenarlıklar", r => r.Style.Border.SetOutsideKeep(color, line), "□"));
        // The thick outside item, and the double and thick bottom items further down, fix their
        // own line style and ignore the chosen one. They still use the chosen colour.
        items.Add(Menu("Kalın dış kenarlık", r => r.Style.Border.SetOutsideKeep(color, XLBorderStyleValues.Thick), "■"));
        items.Add(Menu("İç kenarlıklar", r => r.Style.Border.SetInsideKeep(color, line), "┼"));
        items.Add(new Separator());
        items.Add(Menu("Üst kenarlık", r => r.Style.Border.SetTopBorderKeep(color, line), "▔"));
        items.Add(Menu("Alt kenarlık", r => r.Style.Border.SetBottomBorderKeep(color, line), "▁"));
        items.Add(Menu("Sol kenarlık", r => r.Style.Border.SetLeftBorderKeep(color, line), "▏"));
        items.Add(Menu("Sağ kenarlık", r => r.Style.Border.SetRightBorderKeep(color, line), "▕"));
        items.Add(Menu("Çift alt kenarlık (toplam satırı)", r => r.Style.Border.SetBottomBorderKeep(color, XLBorderStyleValues.Double), "═"));
        items.Add(Menu("Kalın alt kenarlık", r => r.Style.Border.SetBottomBorderKeep(color, XLBorderStyleValues.Thick), "▂"));
        items.Add(new Separator());
        items.Add(lineItem);
        items.Add(colorItem);
        items.Add(new Separator());
        // Clears both the outer and inner borders of the range, whatever colour and style were
        // chosen.
        items.Add(Menu("Kenarlık yok", r =>
        {
            r.Style.Border.OutsideBorder = XLBorderStyleValues.None;
            r.Style.Border.InsideBorder = XLBorderStyleValues.None;
        }, "⬚"));

        return items;
    }

    private void SetupBorderMenu()
    {
        // Menü her açılışta güncel çizgi stili ve rengiyle yeniden doldurulur.
        var menu = new ContextMenu();
        menu.Opened += (_, _) =>
        {
            // The items are cleared first so repeated openings do not stack copies. They are
            // rebuilt with the colour and style current at opening.
            menu.Items.Clear();
            foreach (var item in BorderMenuItems()) menu.Items.Add(item);
        };
        menu.Items.Add(new MenuItem()); // placeholder — Opened hemen sonra doldurur
        BordersButton.ContextMenu = menu;
    }

    /// <summary>
    /// Unlike the other buttons, this one works on the range through FormatRange and removes every
    /// kind of formatting.
    /// </summary>
    private void ClearFormat_Click(object sender, RoutedEventArgs e) =>
        FormatRange(r => r.Clear(XLClearOptions.AllFormats));

    private void FontColor_Click(object sender, RoutedEventArgs e) => OpenColorPopup((UIElement)sender, false);

    private void FillColor_Click(object sender, RoutedEventArgs e) => OpenColorPopup((UIElement)sender, true);

    private void OpenColorPopup(UIElement target, bool fill)
    {
        // The shared popup serves both colours. ColorSwatch_Click and NoColor_Click read
        // _pickingFill to decide which one to set.
        _pickingFill = fill;
        ColorPopupTitle.Text = fill ? "Dolgu rengi" : "Yazı rengi";
        NoColorButton.Content = fill ? "Dolgu yok" : "Otomatik (siyah)";
        ColorPopup.PlacementTarget = target;
        ColorPopup.IsOpen = true;
    }

    private void ColorSwatch_Click(object sender, RoutedEventArgs e)
    {
        // Each swatch's DataContext is a colour string. The toolbar bar gets the full WPF colour,
        // while the cells get only R, G and B.
        var color = (Color)System.Windows.Media.ColorConverter.ConvertFromString((string)((FrameworkElement)sender).DataContext)!;
        var xl = XLColor.FromArgb(color.R, color.G, color.B);
        ColorPopup.IsOpen = false;
        if (_pickingFill)
        {
            FillColorBar.Fill = new SolidColorBrush(color);
            Format(s => s.Fill.BackgroundColor = xl);
        }
        else
        {
            FontColorBar.Fill = new SolidColorBrush(color);
            Format(s => s.Font.FontColor = xl);
        }
        FocusGrid();
    }

    private void NoColor_Click(object sender, RoutedEventArgs e)
    {
        ColorPopup.IsOpen = false;
        // "None" removes the fill pattern. For font colour, the "automatic" choice sets an
        // explicit black.
        if (_pickingFill) Format(s => s.Fill.PatternType = XLFillPatternValues.None);
        else Format(s => s.Font.FontColor = XLColor.Black);
        FocusGrid();
    }

    private void UpdateFormatButtons()
    {
        // Without a style, tab and cell, the controls keep their previous state. _updatingUi is
        // raised only for the writes below.
        if (CurrentStyle is not { } style || ActiveTab is not { } tab || CurrentCell is not { } cell) return;
        _updatingUi = true;
        BoldButton.IsChecked = style.Font.Bold;
        ItalicButton.IsChecked = style.Font.Italic;
        UnderlineButton.IsChecked = style.Font.Underline != XLFontUnderlineValues.None;
        AlignLeftButton.IsChecked = style.Alignment.Horizontal == XLAlignmentHorizontalValues.Left;
        AlignCenterButton.IsChecked = style.Alignment.Horizontal is XLAlignmentHorizontalValues.Center or XLAlignmentHorizontalValues.CenterContinuous;
        AlignRightButton.IsChecked = style.Alignment.Horizontal == XLAlignmentHorizontalValues.Right;
        WrapButton.IsChecked = style.Alignment.WrapText;
        MergeButton.IsChecked = tab.ActiveSheet.MergeAt(cell.Row, cell.Column) is not null;
        // The size and font boxes are not overwritten while they have keyboard focus, so text
        // being typed survives a refresh.
        if (!SizeBox.IsKeyboardFocusWithin) SizeBox.Text = style.Font.FontSize.ToString(Turkish);
        if (!FontBox.IsKeyboardFocusWithin) FontBox.Text = style.Font.FontName;
        // An id of 0 with an empty code is shown as "", which matches an entry whose Format is
        // null. A code with no matching entry leaves the box blank (-1).
        var format = style.NumberFormat.NumberFormatId == 0 && string.IsNullOrEmpty(style.NumberFormat.Format)
            ? "" : style.NumberFormat.Format;
        var index = Array.FindIndex(NumberFormats, f => (f.Format ?? "") == format);
        NumberFormatBox.SelectedIndex = index >= 0 ? index : -1;
        FilterButton.IsChecked = tab.ActiveWorksheet.AutoFilter.IsEnabled;
        _updatingUi = false;
    }

    #endregion

    #region Formül çubuğunda hücreye bakarak seçim

    /// <summary>Odak formül çubuğunda veya satır-üstü editördeyse o editör, değilse null.</summary>
    private TextBox? FormulaEditor(WorkbookTab tab)
    {
        // Only a focused TextBox whose text starts with '=' counts. It must also be FormulaBox or
        // sit inside the tab's Grid or TopGrid.
        if (Keyboard.FocusedElement is not TextBox box || !box.Text.StartsWith('=')) return null;
        if (box != FormulaBox && !IsInside(box, tab.Grid) && !IsInside(box, tab.TopGrid)) return null;
        return box;
    }

    /// <summary>Ok tuşu/tıklama referans yapıştırmalı mı — yapıştırılmış aralığın çıktıysa yeni bir başlangıç olmalı.</summary>
    private bool CanInsertReference(TextBox box)
    {
        // Returns true when the caret sits right after the last inserted reference, so that
        // reference can be replaced. It also returns true when the nearest non-space character
        // before the caret is in the separator list. For example, "=SUM(" or "=A1+ " qualify, but
        // "=A1" with the caret at the end does not.
        var caret = box.SelectionStart;
        if (_point is { } point && point.Box == box && caret == point.Start + point.Length) return true;
        var before = caret - 1;
        while (before >= 0 && box.Text[before] == ' ') before--;
        return before >= 0 && "=(;,+-*/^&<>:".Contains(box.Text[before]);
    }

    /// <summary>Düzenlemesini elle sürdürenin artık referans noktası yoktur.</summary>
    private void ForgetPointIfTyped(TextBox box)
    {
        // _insertingReference is true only while SetReference writes the text, so that write does
        // not clear the point.
        if (!_insertingReference && _point?.Box == box) _point = null;
        UpdatePointMode();
    }

    /// <summary>Bir düzenleme alanının nokta modunu izle: yazı düzenleniyorsa Excel seçim kutularını ve mavi hatları gizler.</summary>
    private void WatchEditor(TextBox box)
    {
        box.SelectionChanged += (_, _) => UpdatePointMode();
        box.GotKeyboardFocus += (_, _) => { UpdatePointMode(); InvalidateOverlays(); };
        // The recheck is queued on the dispatcher so it runs after the focus change has finished.
        box.LostKeyboardFocus += (_, _) => Dispatcher.BeginInvoke(() => { UpdatePointMode(); InvalidateOverlays(); });
        box.TextChanged += (_, _) => InvalidateOverlays();
    }

    /// <summary>Excel'in referans seçim modu: geçerli konumda ok/tıklama hücre ekler, yazı düzenlenirken seçim kutuları gizlenir.</summary>
    private void UpdatePointMode()
    {
        // Each tab's overlay is the first PointOverlay child of the Grid in its item. It is shown
        // only on the active tab when a reference can be inserted. An overlay being dragged keeps
        // its current visibility.
        foreach (var tab in _tabs)
        {
            var picking = tab == ActiveTab && FormulaEditor(tab) is { } box && CanInsertReference(box);
            if (tab.Item?.Content is Grid shell &&
                shell.Children.OfType<PointOverlay>().FirstOrDefault() is { IsDragging: false } overlay)
                overlay.Visibility = picking ? Visibility.Visible : Visibility.Collapsed;
        }
    }

    /// <summary>Bir hücreye referans yaz: ilk referansta düzenlemenin kaldığı yere, sonraki tıklama/ok tuşunda yerindekini değiştir — Excel'in yaz-tıkla modu.</summary>
    private void PointAt(WorkbookTab tab, int anchorRow, int anchorColumn, int row, int column)
    {
        // A focused formula editor gets the reference. Otherwise a remembered point is written to
        // even without focus, and SetReference then gives that box focus again.
        if (FormulaEditor(tab) is { } box) { SetReference(box, anchorRow, anchorColumn, row, column); return; }
        if (_point is { } point) SetReference(point.Box, anchorRow, anchorColumn, row, column);
    }

    /// <summary>Formül kutusunda imlecin yerine referansı yazar; az önce eklenen referansın ucundaysa onu değiştirir.</summary>
    private void SetReference(TextBox box, int r1, int c1, int r2, int c2)
    {
        // The corners are normalised, so dragging up or left gives the same text as dragging down
        // or right. A single cell produces no colon and no second part.
        var top = Math.Min(r1, r2); var bottom = Math.Max(r1, r2);
        var left = Math.Min(c1, c2); var right = Math.Max(c1, c2);
        var reference = SheetModel.ColumnLetter(left) + top
            + (top == bottom && left == right ? "" : ":" + SheetModel.ColumnLetter(right) + bottom);
        int start, length;
        // If the caret is at the end of the last inserted reference, that reference is replaced.
        // Otherwise the current selection is replaced, or the reference is inserted at the caret
        // when nothing is selected.
        if (_point is { } point && point.Box == box && box.SelectionStart == point.Start + point.Length)
        { start = point.Start; length = point.Length; }
        else { start = box.SelectionStart; length = box.SelectionLength; }
        _insertingReference = true;
        try
        {
            box.Text = box.Text.Remove(start, length).Insert(start, reference);
            box.SelectionStart = start + reference.Length;
            box.SelectionLength = 0;
        }
        finally { _insertingReference = false; }
        // The point keeps r1 and c1, the anchor corner, rather than the normalised top-left.
        _point = new PointState(box, start, reference.Length, r1, c1);
        box.Focus();
    }

    /// <summary>Ok / Shift+Ok formül çubuğunda hücre referansı ekler (Excel nokta modu).</summary>
    /// <param name="extend">Shift ile: zaten eklenmiş olan referansın hareketli ucunu uzatır/büzer.</param>
    private bool PointWithArrow(TextBox box, Key key, bool extend)
    {
        // Returns false without inserting anything in these boxes, or when no reference can be
        // inserted. True means the key was used.
        if (box == FormulaBox || box == _editModeBox) return false;
        if (ActiveTab is not { } tab || FormulaEditor(tab) != box || !CanInsertReference(box)) return false;
        if (CurrentCell is not { } cell) return false;
        // Any key other than Up, Down or Left moves one column right.
        var (dr, dc) = key switch
        {
            Key.Up => (-1, 0),
            Key.Down => (1, 0),
            Key.Left => (0, -1),
            _ => (0, 1)
        };
        int arow, acol, row, column;
        // Okla eklenen referansın ucundaysa oradan devam et, değilse geçerli hücreden başla.
        var continuing = _arrowPoint is { } p && p.Item1 == box && _point is { } point && point.Box == box &&
            box.SelectionStart == point.Start + point.Length;
        if (continuing)
        { arow = _arrowPoint!.Value.Item2; acol = _arrowPoint.Value.Item3; row = _arrowPoint.Value.Item4; column = _arrowPoint.Value.Item5; }
        else { row = cell.Row; column = cell.Column; acol = cell.Column; arow = cell.Row; }
        // Clamped to the sheet bounds, so Up on row 1 stays on row 1.
        row = Math.Clamp(row + dr, 1, XLHelper.MaxRowNumber);
        column = Math.Clamp(column + dc, 1, XLHelper.MaxColumnNumber);
        // Without Shift, or on a fresh start, the anchor follows the moved cell and gives a
        // single-cell reference. With Shift while continuing, the anchor stays put. For example,
        // Shift+Down twice from an anchor at row 2 covers rows 2 to 4.
        if (!extend || !continuing)
        { acol = column; arow = row; } // yeni başlangıç: çapa = ok
        SetReference(box, arow, acol, row, column);
        // Stores the box, the anchor row and column, then the moving row and column, which the
        // next arrow press reads when continuing.
        _arrowPoint = (box, arow, acol, row, column);
        return true;
    }
    #endregion
}
