/*
 * Builds a Find/Replace dialog on top of a SpreadsheetView and hands every search, navigation and
 * replacement to that view. One body panel holds all the inputs, and ShowTab moves it into
 * whichever tab is active. Each button reads the current option controls into a fresh SearchQuery
 * through the Query property. The Find All results list drives selection in the view, and the
 * _selectingResult flag keeps selection changes made in code from echoing back to the view. The
 * tabs only get their content through ShowTab, which runs from Prepare or from a user tab switch.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Zenmetix.App.Modules.Spreadsheet;

/// <summary>Excel tarzı Bul/Değiştir penceresi: tümünü bul (listede tıklanınca hücreye gider), sonrakini bul, değiştir ve tümünü değiştir; Değiştir sekmesinde yalnızca formüllerde aranır.</summary>
public sealed class FindReplaceWindow : Window
{
    /// <summary>
    /// Every search, navigation and replacement goes through this view; the window holds no search
    /// state of its own.
    /// </summary>
    private readonly SpreadsheetView _view;
    private readonly TabControl _tabs;
    private readonly TabItem _findTab, _replaceTab;
    /// <summary>
    /// A single panel is shared by both tabs, so it must be taken out of one tab before it is put
    /// into the other.
    /// </summary>
    private readonly StackPanel _body;
    private readonly TextBox _find, _replace;
    private readonly TextBlock _replaceLabel;
    /// <summary>
    /// Query reads these by SelectedIndex: index 1 of _within means the workbook, index 1 of
    /// _searchBy means by columns, and the _lookIn index is cast directly to SearchLookIn.
    /// </summary>
    private readonly ComboBox _within, _searchBy, _lookIn;
    private readonly CheckBox _matchCase, _wholeCell;
    private readonly Grid _options;
    private readonly Button _optionsButton, _replaceAll, _replaceOne;
    private readonly ListView _results;
    private readonly TextBlock _status;

    public FindReplaceWindow(SpreadsheetView view)
    {
        _view = view;
        Title = "Bul ve değiştir"; Width = 520; SizeToContent = SizeToContent.Height; ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false; WindowStartupLocation = WindowStartupLocation.CenterOwner;

        _tabs = new TabControl { Padding = new Thickness(0), BorderThickness = new Thickness(0, 1, 0, 0) };
        _findTab = new TabItem { Header = "Bul", Padding = new Thickness(14, 3, 14, 3) };
        _replaceTab = new TabItem { Header = "Değiştir", Padding = new Thickness(14, 3, 14, 3) };
        _body = new StackPanel { Margin = new Thickness(0, 12, 0, 0) };

        _find = new TextBox { Padding = new Thickness(4, 3, 4, 3) };
        _replace = new TextBox { Padding = new Thickness(4, 3, 4, 3), Margin = new Thickness(0, 6, 0, 0) };
        _replaceLabel = new TextBlock { Text = "Yeni değer:", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 6, 10, 0) };
        _within = new ComboBox { Width = 130 };
        _searchBy = new ComboBox { Width = 130 };
        _lookIn = new ComboBox { Width = 130 };
        _matchCase = new CheckBox { Content = "Büyük/küçük harf eşleştir" };
        _wholeCell = new CheckBox { Content = "Hücre içeriğinin tamamını eşleştir", Margin = new Thickness(0, 6, 0, 0) };

        // The item order here must match the index mapping in Query; reordering the entries
        // changes what gets searched.
        _within.ItemsSource = new[] { "Sayfa", "Çalışma kitabı" };
        _within.SelectedIndex = 0;
        _searchBy.ItemsSource = new[] { "Satırlara göre", "Sütunlara göre" };
        _searchBy.SelectedIndex = 0;
        _lookIn.ItemsSource = new[] { "Formüller", "Değerler", "Notlar" };
        _lookIn.SelectedIndex = 0;
        // The wildcard syntax in this tooltip is not parsed here; the text is passed as is inside
        // the query.
        _find.ToolTip = "Joker karakterler: * herhangi bir metin, ? tek karakter. Gerçek * ya da ? için başına ~ yazın (~*).";

        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(80) });
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        var label = new TextBlock { Text = "Aranan:", VerticalAlignment = VerticalAlignment.Center };
        Place(grid, label, 0, 0); Place(grid, _find, 0, 1);
        Place(grid, _replaceLabel, 1, 0); Place(grid, _replace, 1, 1);

        // Starts collapsed, and the options button toggles it.
        _options = new Grid { Margin = new Thickness(0, 10, 0, 0), Visibility = Visibility.Collapsed };
        _options.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(80) });
        _options.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        _options.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(16) });
        _options.ColumnDefinitions.Add(new ColumnDefinition());
        for (int i = 0; i < 3; i++)
            _options.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        Place(_options, Label("İçinde:"), 0, 0); Place(_options, _within, 0, 1);
        Place(_options, Label("Ara:"), 1, 0); Place(_options, _searchBy, 1, 1);
        Place(_options, Label("Bakılacak yer:"), 2, 0); Place(_options, _lookIn, 2, 1);
        // The checkbox stack fills column 3 and spans the first two rows, next to the combo boxes.
        var checks = new StackPanel { Children = { _matchCase, _wholeCell } };
        Grid.SetRowSpan(checks, 2);
        Place(_options, checks, 0, 3);
        // This runs after all children have been placed, so it only gives the combo boxes bottom
        // spacing, not the labels or checks.
        foreach (FrameworkElement c in _options.Children)
            if (c is ComboBox) c.Margin = new Thickness(0, 0, 0, 6);

        _optionsButton = new Button { Content = "Seçenekler >>", Padding = new Thickness(10, 3, 10, 3), HorizontalAlignment = HorizontalAlignment.Right };
        _optionsButton.Click += (_, _) =>
        {
            // Treats anything other than Visible as closed, so the first click opens the panel.
            bool open = _options.Visibility != Visibility.Visible;
            _options.Visibility = open ? Visibility.Visible : Visibility.Collapsed;
            _optionsButton.Content = open ? "Seçenekler <<" : "Seçenekler >>";
        };

        // Stays hidden until FindAll returns at least one hit.
        _results = new ListView { Height = 170, Visibility = Visibility.Collapsed, Margin = new Thickness(0, 10, 0, 0) };
        var view1 = new GridView();
        view1.Columns.Add(new GridViewColumn { Header = "Sayfa", Width = 90, DisplayMemberBinding = new System.Windows.Data.Binding("SheetName") });
        view1.Columns.Add(new GridViewColumn { Header = "Hücre", Width = 60, DisplayMemberBinding = new System.Windows.Data.Binding("Address") });
        view1.Columns.Add(new GridViewColumn { Header = "Değer", Width = 170, DisplayMemberBinding = new System.Windows.Data.Binding("Value") });
        view1.Columns.Add(new GridViewColumn { Header = "Formül", Width = 150, DisplayMemberBinding = new System.Windows.Data.Binding("Formula") });
        _results.View = view1;
        _results.SelectionMode = SelectionMode.Extended; // sonuçlar arasında shift/ctrl seçimi
        // One selected row jumps to that cell, and several rows select all of them in the view.
        // The check is skipped while code is changing the selection.
        _results.SelectionChanged += (_, _) =>
        {
            if (_selectingResult)
                return;
            if (_results.SelectedItems.Count > 1)
                _view.SelectFound(_results.SelectedItems.Cast<FoundCell>().ToList());
            else if (_results.SelectedItem is FoundCell f)
                _view.GoToFound(f, false);
        };
        _results.PreviewKeyDown += (_, e) =>
        {
            // Only exactly Ctrl is accepted, so Ctrl+Shift+A falls through to the default
            // handling.
            if (e.Key == System.Windows.Input.Key.A && System.Windows.Input.Keyboard.Modifiers == ModifierKeys.Control)
            {
                // With the flag raised, SelectAll's SelectionChanged is ignored, and the view gets
                // a single SelectFound call with every item.
                _selectingResult = true;
                _results.SelectAll();
                _selectingResult = false;
                _view.SelectFound(_results.Items.Cast<FoundCell>().ToList());
                e.Handled = true;
            }
        };
        // The same green brush is used for success and not-found messages.
        _status = new TextBlock { MinHeight = 18, Margin = new Thickness(0, 8, 0, 0), TextWrapping = TextWrapping.Wrap,
            Foreground = new SolidColorBrush(Color.FromRgb(16, 124, 65)) };

        _replaceAll = MakeButton("Tümünü değiştir");
        _replaceOne = MakeButton("Değiştir");
        var findAll = MakeButton("Tümünü bul");
        findAll.Click += (_, _) => FindAll();
        var findNext = MakeButton("Sonrakini bul"); findNext.IsDefault = true;
        findNext.ToolTip = "Sonraki eşleşme (F3). Shift ile tıklayınca öncekine gider (Shift+F3).";
        // Shift is read at click time, so a Shift+click searches backwards.
        findNext.Click += (_, _) => FindNext((Keyboard.Modifiers & ModifierKeys.Shift) != 0);
        _replaceOne.Click += (_, _) =>
        {
            // Query is null when the find box is empty, and then nothing happens.
            var q = Query;
            if (q == null)
                return;
            // It replaces in the current cell first, then moves forward. "Not found" shows only
            // when nothing was replaced and no next match exists; for example replaced=true with
            // no next match still reports one replacement.
            bool replaced = view.ReplaceCurrent(q, _replace.Text);
            // Mevcut hücre artık eşleşmiyorsa sonrakine geç; eşleşmiyor demek hiç hücre kalmadı
            if (!view.FindNext(q, false) && !replaced)
                _status.Text = $"\"{q.Text}\" bulunamadı.";
            else
                _status.Text = replaced ? "1 değiştirme yapıldı." : "";
        };
        _replaceAll.Click += (_, _) =>
        {
            var q = Query;
            if (q == null)
                return;
            // After a bulk replace the results list may be stale, so it is hidden.
            int n = view.ReplaceAll(q, _replace.Text);
            _status.Text = n == 0 ? $"\"{q.Text}\" bulunamadı." : $"Tümü tamamlandı. {n} değiştirme yapıldı (Ctrl+Z ile geri alınabilir).";
            _results.Visibility = Visibility.Collapsed;
        };
        var closeButton = MakeButton("Kapat");
        closeButton.IsCancel = true;
        closeButton.Click += (_, _) => Close();

        // A WrapPanel lets the five buttons wrap onto a second line within the fixed 520 width.
        var buttonRow = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 10, 0, 0) };
        buttonRow.Children.Add(_replaceAll); buttonRow.Children.Add(_replaceOne);
        buttonRow.Children.Add(findAll); buttonRow.Children.Add(findNext); buttonRow.Children.Add(closeButton);

        _body.Children.Add(grid);
        _body.Children.Add(_options);
        _body.Children.Add(new DockPanel { Margin = new Thickness(0, 8, 0, 0), Children = { _optionsButton } });
        _body.Children.Add(buttonRow);
        _body.Children.Add(_status);
        _body.Children.Add(_results);
        _tabs.Items.Add(_findTab);
        _tabs.Items.Add(_replaceTab);
        // SelectionChanged bubbles up from the combo boxes and the results list inside the tab
        // content, so only events raised by the tab control itself switch tabs.
        _tabs.SelectionChanged += (_, e) =>
        {
            if (e.OriginalSource == _tabs)
                ShowTab(_tabs.SelectedItem == _replaceTab);
        };
        Content = new Border { Padding = new Thickness(12), Child = _tabs };

        // Editing the search text clears any old result message.
        _find.TextChanged += (_, _) => _status.Text = "";
        // PreviewKeyDown on the window catches F3 whichever control has focus, including the text
        // boxes.
        PreviewKeyDown += (_, e) =>
        {
            if (e.Key == System.Windows.Input.Key.F3)
            {
                FindNext((Keyboard.Modifiers & ModifierKeys.Shift) != 0);
                e.Handled = true;
            }
        };
    }

    /// <summary>Penceredeki seçeneklerden arama ölçütü; Aranan boşsa null.</summary>
    private SpreadsheetView.SearchQuery? Query => _find.Text.Length == 0
        ? null
        : new SpreadsheetView.SearchQuery(_find.Text, _matchCase.IsChecked == true, _wholeCell.IsChecked == true,
            (SearchLookIn)Math.Max(0, _lookIn.SelectedIndex),
            _within.SelectedIndex == 1, _searchBy.SelectedIndex == 1);

    /// <summary>
    /// The left margin spaces the buttons apart in the right-aligned row, and MinWidth keeps short
    /// labels the same size.
    /// </summary>
    private static Button MakeButton(string text) => new()
    {
        Content = text, Padding = new Thickness(10, 3, 10, 3), Margin = new Thickness(6, 0, 0, 4), MinWidth = 80
    };

    private static TextBlock Label(string text) => new()
    {
        Text = text, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 6)
    };

    /// <summary>
    /// Sets the grid cell before adding the element so it is placed right away.
    /// </summary>
    private static void Place(Grid grid, UIElement element, int row, int column)
    {
        Grid.SetRow(element, row);
        Grid.SetColumn(element, column);
        grid.Children.Add(element);
    }

    /// <summary>Ortak içeriği seçili sekmeye taşı; Değiştir alanlarını yalnızca Değiştir sekmesinde göster.</summary>
    private void ShowTab(bool replace)
    {
        // Both tabs are cleared before _body is assigned, because WPF does not let an element have
        // two parents at once.
        _findTab.Content = null;
        _replaceTab.Content = null;
        var target = replace ? _replaceTab : _findTab;
        target.Content = _body;
        // The replace fields are collapsed rather than removed, so the grid layout stays the same
        // in both tabs.
        _replaceLabel.Visibility = _replace.Visibility = replace ? Visibility.Visible : Visibility.Collapsed;
        _replaceOne.Visibility = _replaceAll.Visibility = replace ? Visibility.Visible : Visibility.Collapsed;

        // Değiştir sekmesinde yalnızca formüllerde aranır.
        _lookIn.ItemsSource = replace ? new[] { "Formüller" } : new[] { "Formüller", "Değerler", "Notlar" };
        // Swapping ItemsSource clears the selection, so index 0 (Formulas) is selected again;
        // Query's Math.Max also maps a missing selection of -1 to 0.
        _lookIn.SelectedIndex = 0;
        Title = replace ? "Bul ve değiştir" : "Bul";
    }

    /// <summary>Pencereyi istenen sekmeyle hazırla ve arama kutusuna odaklan.</summary>
    public void Prepare(bool replace)
    {
        // Selecting the tab may itself raise SelectionChanged and call ShowTab. The explicit call
        // still places the body when the tab was already selected and no event fires.
        _tabs.SelectedItem = replace ? _replaceTab : _findTab;
        ShowTab(replace);
        // Selecting the existing text lets new typing replace the previous search.
        _find.Focus();
        _find.SelectAll();
    }

    private void FindNext(bool backwards)
    {
        var query = Query;
        if (query == null)
            return;
        // An empty status means a match was found and the view has moved to it.
        _status.Text = _view.FindNext(query, backwards) ? "" : $"\"{query.Text}\" bulunamadı.";
    }

    /// <summary>
    /// Raised around selection changes made in code so the results list handler does not move the
    /// view.
    /// </summary>
    private bool _selectingResult; // SelectedItems ayarlanırken SelectionChanged tekrar tetiklenmesin

    /// <summary>Tümünü bul: sonuçlarla ilk hücreye git, listede tıklayarak hücreye/hepsini seçmeye.</summary>
    private void FindAll()
    {
        var query = Query;
        if (query == null)
            return;
        var results = _view.FindAll(query);
        // Replacing ItemsSource can clear the selection and raise SelectionChanged, so the flag
        // blocks navigation during the swap.
        _selectingResult = true;
        _results.ItemsSource = results;
        _selectingResult = false;
        // The list appears only when there are hits, which keeps the window short otherwise.
        _results.Visibility = results.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        _status.Text = results.Count == 0
            ? $"\"{query.Text}\" bulunamadı."
            : $"{results.Count} hücre bulundu. Tıklayınca hücreye gider; Ctrl+A hepsini seçer.";
        // Goes to the first hit without selecting its list row, so the list keeps no selection.
        if (results.Count > 0)
            _view.GoToFound(results[0], false);
    }
}
