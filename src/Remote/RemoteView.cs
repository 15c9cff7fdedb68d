/*
 * Builds a WPF control that lists saved remote connections in a grouped, sorted, searchable left
 * column and opens each one as a tab on the right. The constructor flag picks one of two modes: a
 * desktop mode showing every non-file-transfer entry, and a file mode showing FTP, FTPS, SFTP and
 * SSH entries, which it opens as file-transfer sessions. A list gesture goes to Connect, which
 * either sends multi-monitor RDP to the Windows client, reselects an already open tab, or asks for
 * a password; CreateTab then builds the tab and Start creates the session object and connects it
 * once layout has run. Every change to the connection collection is followed by Save, which
 * persists the collection and refreshes the filtered view. A single field records the in-app
 * full-screen session and is shared by the toggle button, F11, disconnect and close paths.
 */
using System.IO;
using System.Collections.ObjectModel;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using Zenmetix.App.Modules.Remote.Files;

namespace Zenmetix.App.Modules.Remote;

/// <summary>Uzak Bağlantı modülü — sol kolonda kayıtlı bağlantı listesi, sağ tarafta aktif bağlantı sekmeleri.</summary>
public sealed class RemoteView : UserControl
{
    /// <summary>
    /// Static brushes are frozen so that one instance can be shared by every element and every
    /// RemoteView without change tracking.
    /// </summary>
    private static readonly Brush Muted = Frozen(Color.FromRgb(0x66, 0x66, 0x66));
    private static readonly Brush Accent = Frozen(Color.FromRgb(0x00, 0x67, 0xC0));
    /// <summary>
    /// Taken from RemoteStore.Shared rather than created here, and Save writes this same collection
    /// back.
    /// </summary>
    private readonly ObservableCollection<RemoteConnection> _connections;
    /// <summary>
    /// The list binds to this view rather than to the collection, so grouping, sorting and the mode
    /// and search filter apply without copying items.
    /// </summary>
    private readonly ListCollectionView _view;
    private readonly ListBox _list;
    private readonly TextBox _search;
    private readonly TabControl _tabs;
    private readonly StackPanel _empty;
    /// <summary>
    /// One entry per open tab, in opening order; a connection can appear twice, once as a desktop
    /// or terminal tab and once as a file tab.
    /// </summary>
    private readonly List<OpenSession> _sessions = [];
    /// <summary>
    /// Kept so full screen can shrink the list column to width 0 and ExitFullScreen can restore the
    /// 270 set below.
    /// </summary>
    private readonly ColumnDefinition _leftColumn;
    private readonly bool _files;
    /// <summary>
    /// Session shown full screen inside this control, or null; RDP full screen is left to the RDP
    /// control and never sets this field.
    /// </summary>
    private OpenSession? _fullScreen;

    /// <summary>
    /// Builds the whole layout in code: the left column (add button, search box, connection list)
    /// and the right area, where an empty-state panel and the tab control share one grid cell.
    /// </summary>
    public RemoteView(bool files = false)
    {
        _files = files;
        _connections = RemoteStore.Shared;
        _view = new ListCollectionView(_connections);
        // Grouping by GroupName, with a sort on GroupName before DisplayName, keeps each group
        // together under one header with its entries in alphabetical order.
        _view.GroupDescriptions.Add(new PropertyGroupDescription(nameof(RemoteConnection.GroupName)));
        _view.SortDescriptions.Add(new System.ComponentModel.SortDescription(nameof(RemoteConnection.GroupName), System.ComponentModel.ListSortDirection.Ascending));
        _view.SortDescriptions.Add(new System.ComponentModel.SortDescription(nameof(RemoteConnection.DisplayName), System.ComponentModel.ListSortDirection.Ascending));
        _view.Filter = Matches;

        _list = new ListBox { BorderThickness = new Thickness(0), Background = Brushes.Transparent, HorizontalContentAlignment = HorizontalAlignment.Stretch };
        // A ListCollectionView does not re-filter or re-sort when item properties change, so the
        // view is re-evaluated each time the control is shown again.
        IsVisibleChanged += (_, _) => { if (IsVisible) _view.Refresh(); };
        _list.ItemsSource = _view;
        // Parsed from XAML at runtime; it binds KindColor, KindText, DisplayName and Detail on
        // each RemoteConnection.
        _list.ItemTemplate = (DataTemplate)System.Windows.Markup.XamlReader.Parse(
            """
            <DataTemplate xmlns="http://schemas.microsoft.com/winfx/2006/xaml/presentation">
              <DockPanel Margin="2,4">
                <Border DockPanel.Dock="Left" Width="34" Height="20" CornerRadius="3" Margin="0,0,8,0" VerticalAlignment="Center" Background="{Binding KindColor}">
                  <TextBlock Text="{Binding KindText}" Foreground="White" FontSize="10" FontWeight="SemiBold" HorizontalAlignment="Center" VerticalAlignment="Center" />
                </Border>
                <StackPanel>
                  <TextBlock Text="{Binding DisplayName}" FontWeight="SemiBold" TextTrimming="CharacterEllipsis" />
                  <TextBlock Text="{Binding Detail}" Foreground="#777" FontSize="11" TextTrimming="CharacterEllipsis" />
                </StackPanel>
              </DockPanel>
            </DataTemplate>
            """);
        // Name here is the group value produced by the GroupName grouping, so each header shows
        // the group text.
        _list.GroupStyle.Add(new GroupStyle
        {
            HeaderTemplate = (DataTemplate)System.Windows.Markup.XamlReader.Parse(
                """
                <DataTemplate xmlns="http://schemas.microsoft.com/winfx/2006/xaml/presentation">
                  <TextBlock Text="{Binding Name}" FontSize="11" FontWeight="SemiBold" Foreground="#666" Margin="4,10,0,2" />
                </DataTemplate>
                """),
        });
        _list.MouseDoubleClick += (_, e) =>
        {
            // ContainerFromElement walks up from the clicked element to its ListBoxItem, so a
            // double-click on empty space or the scrollbar finds no container and connects
            // nothing.
            if (ItemsControl.ContainerFromElement(_list, e.OriginalSource as DependencyObject) is ListBoxItem { DataContext: RemoteConnection c })
                Connect(c);
        };
        _list.KeyDown += (_, e) =>
        {
            // Shortcuts act only on the selected entry and match the gesture texts shown in the
            // context menu.
            if (_list.SelectedItem is not RemoteConnection c) return;
            if (e.Key == Key.Enter) Connect(c);
            else if (e.Key == Key.Delete) Delete(c);
            else if (e.Key == Key.F2) Edit(c);
        };
        // An empty menu is attached only so that ContextMenuOpening fires; its items are rebuilt
        // for the current selection every time it opens.
        _list.ContextMenu = new ContextMenu();
        _list.ContextMenuOpening += (_, e) =>
        {
            var selected = _list.SelectedItem;
            // Marking the event handled when nothing is selected keeps an empty menu from showing.
            if (selected is not RemoteConnection c) { e.Handled = true; return; }
            var menu = _list.ContextMenu;
            menu.Items.Clear();
            menu.Items.Add(Item("Bağlan", () => Connect(c), "Enter"));
            // Offered only in desktop mode; OpenFiles may hand the connection to another module
            // instead of opening it here.
            if (c.Kind == RemoteKind.Ssh && !_files)
                menu.Items.Add(Item("Dosyalar (SFTP) — FTP Yönetimi'nde açılır", () => OpenFiles(c)));
            // Connect turns full screen off for file sessions in any case, so this item is shown
            // only for non-file entries in desktop mode.
            if (!c.IsFileTransfer && !_files)
                menu.Items.Add(Item("Tam ekran bağlan", () => Connect(c, fullScreen: true)));
            menu.Items.Add(new Separator());
            menu.Items.Add(Item("Düzenle…", () => Edit(c), "F2"));
            menu.Items.Add(Item("Kopyasını oluştur", () => Duplicate(c)));
            menu.Items.Add(Item("Sil", () => Delete(c), "Delete"));
        };

        _search = new TextBox { Padding = new Thickness(6, 4, 6, 4), Margin = new Thickness(12, 0, 12, 8) };
        // Every keystroke re-runs Matches on all items.
        _search.TextChanged += (_, _) => _view.Refresh();
        var addButton = new Button
        {
            Content = new StackPanel { Orientation = Orientation.Horizontal, Children =
            {
                new TextBlock { Text = "\uE710", FontFamily = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"), FontSize = 12, VerticalAlignment = VerticalAlignment.Center },
                new TextBlock { Text = files ? "Yeni FTP sitesi" : "Yeni bağlantı", Margin = new Thickness(6, 0, 0, 0) },
            } },
            Padding = new Thickness(10, 4, 10, 4), Margin = new Thickness(12, 12, 12, 8),
            Background = Accent, Foreground = Brushes.White, BorderBrush = Accent,
            Cursor = Cursors.Hand, HorizontalAlignment = HorizontalAlignment.Stretch,
        };
        addButton.Click += (_, _) => AddNew();
        var searchBox = new Grid();
        searchBox.Children.Add(_search);
        // Placeholder over the search box: with hit testing off, clicks go through to the TextBox,
        // and the text hides as soon as the box holds any character.
        searchBox.Children.Add(RemoteFluent.With(new TextBlock { Text = "Ara…", Foreground = Brushes.Gray, Margin = new Thickness(20, 4, 0, 0), IsHitTestVisible = false },
            t => _search.TextChanged += (_, _) => t.Visibility = _search.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed));
        var left = new DockPanel { Background = Frozen(Color.FromRgb(0xFA, 0xFA, 0xFA)) };
        // Docking order matters: button and search box stack at the top, and the list, added last,
        // fills the rest of the panel.
        DockPanel.SetDock(addButton, Dock.Top); DockPanel.SetDock(searchBox, Dock.Top);
        left.Children.Add(addButton); left.Children.Add(searchBox); left.Children.Add(_list);
        var leftBorder = new Border { Child = left, BorderBrush = Frozen(Color.FromRgb(0xE0, 0xE0, 0xE0)), BorderThickness = new Thickness(0, 0, 1, 0) };

        // Empty-state panel, shown instead of the tab control while no session is open;
        // UpdateEmpty switches between them.
        _empty = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        _empty.Children.Add(new TextBlock { Text = "\uE8AF", FontFamily = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"), FontSize = 48, Foreground = Accent, HorizontalAlignment = HorizontalAlignment.Center });
        _empty.Children.Add(new TextBlock { Text = files
            ? "Dosyalarına bağlanmak için soldaki listeden bir siteye çift tıklayın\nya da \"Yeni FTP sitesi\" ile FTP, FTPS ya da SFTP sunucunuzu ekleyin.\nKayıtlı SSH sunucularınızın dosyaları da buradan açılır."
            : "Bağlanmak için soldaki listeden bir bağlantıya çift tıklayın\nya da \"Yeni bağlantı\" ile sunucunuzu ekleyin.",
            TextAlignment = TextAlignment.Center, Foreground = Muted, Margin = new Thickness(0, 14, 0, 0), FontSize = 14 });
        var area = new Grid { Background = Frozen(Color.FromRgb(0xE4, 0xE4, 0xE4)) };
        area.Children.Add(_empty);

        // The tab control starts collapsed and overlaps the empty panel in the same grid cell.
        area.Children.Add(_tabs = new TabControl { Padding = new Thickness(0), BorderThickness = new Thickness(0), Visibility = Visibility.Collapsed });
        // This width has to match the value ExitFullScreen restores.
        _leftColumn = new ColumnDefinition { Width = new GridLength(270) };
        var root = new Grid();
        root.ColumnDefinitions.Add(_leftColumn);
        root.ColumnDefinitions.Add(new ColumnDefinition());
        Grid.SetColumn(area, 1);
        root.Children.Add(leftBorder);
        root.Children.Add(area);
        Content = root;
    }

    /// <summary>
    /// Counts only tabs whose session reports connected; tabs still connecting, showing the failure
    /// overlay, or not yet started are left out.
    /// </summary>
    public int OpenSessionCount => _sessions.Count(s => s.Session?.IsConnected == true);
    /// <summary>
    /// Raised as "DisplayName: text" on every tab status change and after a connection is opened in
    /// the Windows client.
    /// </summary>
    public event EventHandler<string>? StatusChanged;

    private static SolidColorBrush Frozen(Color color) { var b = new SolidColorBrush(color); b.Freeze(); return b; }
    /// <summary>
    /// The gesture text is only displayed; the keys themselves are handled by the list's KeyDown
    /// handler.
    /// </summary>
    private static MenuItem Item(string header, Action action, string? gesture = null)
    {
        var item = new MenuItem { Header = header, InputGestureText = gesture ?? "" };
        item.Click += (_, _) => action();
        return item;
    }
    /// <summary>
    /// Used as the owner of dialogs and message boxes; null while the control is not inside a
    /// window.
    /// </summary>
    private Window? Owner => Window.GetWindow(this);

    /// <summary>
    /// View filter. The mode rule comes first: file mode keeps file-transfer and SSH entries,
    /// desktop mode drops every file-transfer entry. The trimmed search text is then matched
    /// case-insensitively as a substring of name, host, group, user name or notes, so "prod"
    /// matches host "db.PROD.local"; an empty search keeps every entry of the mode.
    /// </summary>
    private bool Matches(object item)
    {
        var q = _search.Text.Trim();
        if (item is not RemoteConnection c) return false;
        if (_files ? !(c.IsFileTransfer || c.Kind == RemoteKind.Ssh) : c.IsFileTransfer) return false;
        return q.Length == 0 || new[] { c.Name, c.Host, c.Group, c.UserName, c.Notes }
            .Any(s => s.Contains(q, StringComparison.CurrentCultureIgnoreCase));
    }

    /// <summary>
    /// The view is refreshed even when saving throws, so the list shows the in-memory edit; a
    /// failure only shows a warning and the change stays in memory.
    /// </summary>
    private void Save()
    {
        try { RemoteStore.Save(_connections); }
        catch (Exception ex) { MessageBox.Show(Owner, "Bağlantılar kaydedilemedi: " + ex.Message, "Zenmetix", MessageBoxButton.OK, MessageBoxImage.Warning); }
        _view.Refresh();
    }

    /// <summary>
    /// In desktop mode the connection goes to a FilesRequested subscriber if there is one, and
    /// nothing opens here; with no subscriber, or in file mode, a file tab opens in this view.
    /// </summary>
    private void OpenFiles(RemoteConnection connection)
    {
        if (!_files)
        {
            var handler = FilesRequested;
            if (handler is not null) { handler(connection); return; }
        }
        Connect(connection, files: true);
    }

    /// <summary>
    /// Entry point for opening a file tab from outside, for example by a FilesRequested subscriber.
    /// </summary>
    public void OpenFilesFor(RemoteConnection connection) => Connect(connection, files: true);

    /// <summary>
    /// Kinds offered by the connection dialog: the mode's three kinds, plus the connection's own
    /// kind if it is not among them, so editing an SSH entry in file mode keeps SSH selectable.
    /// </summary>
    private IReadOnlyList<RemoteKind> KindsFor(RemoteConnection connection)
    {
        var kinds = _files
            ? new List<RemoteKind> { RemoteKind.Ftp, RemoteKind.Ftps, RemoteKind.Sftp }
            : [RemoteKind.Rdp, RemoteKind.Ssh, RemoteKind.Vnc];
        if (!kinds.Contains(connection.Kind)) kinds.Add(connection.Kind);
        return kinds;
    }

    /// <summary>
    /// Static, so a subscriber receives requests from every RemoteView instance.
    /// </summary>
    public static event Action<RemoteConnection>? FilesRequested;

    /// <summary>
    /// The new object joins the collection only after the dialog returns true, so Cancel leaves the
    /// collection and store untouched. The existing groups are passed to the dialog.
    /// </summary>
    private void AddNew()
    {
        var connection = new RemoteConnection { Kind = _files ? RemoteKind.Ftp : RemoteKind.Rdp };
        var dialog = new ConnectionDialog(connection, _connections.Select(c => c.Group), KindsFor(connection)) { Owner = Owner };
        if (dialog.ShowDialog() != true) return;
        dialog.ApplyTo(connection);
        _connections.Add(connection);
        Save();
        _list.SelectedItem = connection;
    }

    /// <summary>
    /// Edits the entry in place through ApplyTo; Save's refresh then re-sorts and regroups it if
    /// name or group changed.
    /// </summary>
    private void Edit(RemoteConnection connection)
    {
        var dialog = new ConnectionDialog(connection, _connections.Select(c => c.Group), KindsFor(connection)) { Owner = Owner };
        if (dialog.ShowDialog() != true) return;
        dialog.ApplyTo(connection);
        Save();
    }

    /// <summary>
    /// The copy gets a new id (a GUID in "N" format, 32 hex digits with no hyphens), a name built
    /// from the display name plus a suffix, and no last-connected time, then is saved and selected.
    /// </summary>
    private void Duplicate(RemoteConnection connection)
    {
        var copy = connection.Clone();
        copy.Id = Guid.NewGuid().ToString("N");
        copy.Name = connection.DisplayName + " (kopya)";
        copy.LastConnected = null;
        _connections.Add(copy);
        Save();
        _list.SelectedItem = copy;
    }

    /// <summary>
    /// Only the saved entry is removed; a tab already open for it stays open.
    /// </summary>
    private void Delete(RemoteConnection connection)
    {
        if (MessageBox.Show(Owner, $"\"{connection.DisplayName}\" bağlantısı silinsin mi?", "Zenmetix",
                MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        _connections.Remove(connection);
        Save();
    }

    /// <summary>
    /// Works out the session type and opens or reuses a tab. A file tab is forced when the entry is
    /// file-transfer or the view is in file mode; for example, an SSH entry double-clicked in file
    /// mode opens a file session, not a terminal. Multi-monitor RDP leaves this control entirely,
    /// with no tab and no password prompt.
    /// </summary>
    private void Connect(RemoteConnection connection, bool fullScreen = false, bool files = false)
    {
        files |= connection.IsFileTransfer || _files;
        if (files) // Dosya aktarımı (FTP/FTPS/SFTP) tam ekran olmaz.
            fullScreen = false;
        // Birden çok monitör için Windows'un yerleşik Uzak Masaüstü istemcisi kullanılır.
        if (connection.Kind == RemoteKind.Rdp && connection.MultiMonitor)
        {
            OpenInWindowsClient(connection);
            return;
        }
        // Embedded RDP needs the class id found by RdpAxControl; Start relies on this check having
        // passed.
        if (connection.Kind == RemoteKind.Rdp && RdpAxControl.AvailableClsid() is null)
        {
            MessageBox.Show(Owner, "Bu bilgisayarda Windows Uzak Masaüstü bileşeni bulunamadı.", "Zenmetix", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // Reuse is by object identity and file flag, so a terminal tab and a file tab for the same
        // SSH entry can both be open.
        var existing = _sessions.FirstOrDefault(s => ReferenceEquals(s.Connection, connection) && s.Files == files);
        if (existing is not null)
        {
            _tabs.SelectedItem = existing.Item;
            if (fullScreen) GoFullScreen(existing);
            return;
        }
        // Null means the user cancelled the prompt, so no tab is created.
        var password = AskPassword(connection);
        if (password is null) return;
        var session = CreateTab(connection, files);
        Start(session, password, fullScreen);
        // Set as soon as the tab exists, before the deferred connect has run, so it records the
        // attempt rather than a successful connection.
        connection.LastConnected = DateTime.Now;
        Save();
    }

    /// <summary>
    /// Returns the password to connect with, or null on cancel. A saved password is returned as is;
    /// SSH and SFTP entries with a private key path return the saved value even when empty, with no
    /// prompt. FTP and FTPS with a blank or exactly "anonymous" user get an empty password (case
    /// matters: "Anonymous" still prompts). Otherwise the prompt is shown, and a non-empty answer
    /// is stored only when its Save option is set.
    /// </summary>
    private string? AskPassword(RemoteConnection connection)
    {
        var saved = connection.Password;
        if (saved.Length > 0 || ((connection.Kind is RemoteKind.Ssh or RemoteKind.Sftp) && connection.PrivateKeyPath.Length > 0))
            return saved;
        if (connection.Kind is RemoteKind.Ftp or RemoteKind.Ftps &&
            connection.UserName.Trim() is "" or "anonymous") return ""; // anonim giriş
        var prompt = new PasswordPrompt(connection) { Owner = Owner };
        if (prompt.ShowDialog() != true) return null;
        if (prompt.Save && prompt.Password.Length > 0) { connection.Password = prompt.Password; Save(); }
        return prompt.Password;
    }

    /// <summary>
    /// Per-tab state: the entry, the tab and its visual parts updated by the status and overlay
    /// methods, the live session object that Start replaces on reconnect, the full-screen button
    /// (null on file tabs) and the file flag.
    /// </summary>
    private sealed class OpenSession
    {
        public required RemoteConnection Connection;
        public required TabItem Item;
        public required Grid Area;
        public required TextBlock Status;
        public required System.Windows.Shapes.Ellipse Dot;
        public required Border Overlay;
        public required TextBlock OverlayText;
        public IRemoteSession? Session;
        public Button? FullScreenButton;
        public bool Files;
    }

    /// <summary>
    /// Focusable is false so a click does not take keyboard focus away from the remote view.
    /// </summary>
    private static Button BarButton(string glyph, string text, string tip, Action action)
    {
        var button = new Button { Content = new StackPanel { Orientation = Orientation.Horizontal, Children =
            {
                new TextBlock { Text = glyph, FontFamily = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"), FontSize = 12, VerticalAlignment = VerticalAlignment.Center },
                new TextBlock { Text = text, Margin = new Thickness(6, 0, 0, 0) },
            } },
            ToolTip = tip, Padding = new Thickness(10, 3, 10, 3), Margin = new Thickness(4, 4, 0, 4),
            Focusable = false, Cursor = Cursors.Hand };
        button.Click += (_, _) => action();
        return button;
    }

    /// <summary>
    /// Builds a tab and registers it, but creates no session object; Session stays null until Start
    /// runs.
    /// </summary>
    private OpenSession CreateTab(RemoteConnection connection, bool files = false)
    {
        var status = new TextBlock { VerticalAlignment = VerticalAlignment.Center, Foreground = Muted, Margin = new Thickness(4, 0, 0, 0) };
        var dot = new System.Windows.Shapes.Ellipse { Width = 8, Height = 8, Fill = Brushes.Orange, Margin = new Thickness(0, 0, 6, 0), VerticalAlignment = VerticalAlignment.Center };
        var overlayText = new TextBlock { TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center, MaxWidth = 520, FontSize = 14 };
        var overlay = new Border { Background = Frozen(Color.FromRgb(0xF3, 0xF3, 0xF3)), Visibility = Visibility.Collapsed };
        // White behind file views, black behind desktop and terminal views.
        var area = new Grid { Background = files ? Brushes.White : Brushes.Black };
        var tab = new DockPanel { Background = Brushes.White, LastChildFill = true };
        var item = new TabItem { Padding = new Thickness(10, 3, 4, 3) };
        var session = new OpenSession { Connection = connection, Item = item, Area = area, Status = status, Dot = dot, Overlay = overlay, OverlayText = overlayText, Files = files };

        var topBar = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 6, 0) };
        if (connection.Kind == RemoteKind.Vnc)
        {
            // These buttons cast Session at click time, so they act on whichever VncSession Start
            // installed most recently and do nothing while Session is null.
            topBar.Children.Add(BarButton("\uE77F", "Panoyu gönder", "Bu bilgisayarın panosundaki metni uzak bilgisayarın panosuna gönderir", () => (session.Session as VncSession)?.PasteClipboard()));
            topBar.Children.Add(BarButton("\uE72E", "Ctrl+Alt+Del", "Uzak bilgisayara Ctrl+Alt+Del gönderir", () => (session.Session as VncSession)?.SendCtrlAltDel()));
        }
        var fullScreenButton = BarButton("\uE740", "Tam ekran",
            connection.Kind == RemoteKind.Rdp ? "Uzak masaüstünü tam ekran yapar (üstteki çubuktan geri dönülür; Ctrl+Alt+Break)" : "Tam ekran (F11 ile çıkılır)",
            () => ToggleFullScreen(session));
        // File tabs get no full-screen button; the stored reference is what SetFullButton
        // relabels.
        if (!files) { session.FullScreenButton = fullScreenButton; topBar.Children.Add(fullScreenButton); }
        topBar.Children.Add(BarButton("\uE72C", "Yeniden bağlan", "Bağlantıyı yeniden kurar", () => Reconnect(session)));
        topBar.Children.Add(BarButton("\uE711", "Bağlantıyı kes", "Bağlantıyı keser ve sekmeyi kapatır (uzaktaki oturum açık kalır)", () => CloseSession(session)));
        DockPanel.SetDock(topBar, Dock.Right);
        tab.Children.Add(topBar);

        var bar = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(10, 0, 0, 0) };
        bar.Children.Add(dot);
        // An SSH entry opened as a file tab is labelled SFTP here.
        bar.Children.Add(new TextBlock { Text = $"{(files && connection.Kind == RemoteKind.Ssh ? "SFTP" : connection.KindText)}  {connection.Detail}", VerticalAlignment = VerticalAlignment.Center });
        bar.Children.Add(status);
        tab.Children.Add(bar);
        var reconnect = new Button { Content = "Yeniden bağlan", Padding = new Thickness(14, 4, 14, 4), Margin = new Thickness(0, 14, 8, 0) };
        reconnect.Click += (_, _) => Reconnect(session);
        var edit = new Button { Content = "Bilgileri düzenle", Padding = new Thickness(14, 4, 14, 4), Margin = new Thickness(0, 14, 8, 0) };
        edit.Click += (_, _) => Edit(connection);
        var close = new Button { Content = "Sekmeyi kapat", Padding = new Thickness(14, 4, 14, 4), Margin = new Thickness(0, 14, 0, 0) };
        close.Click += (_, _) => CloseSession(session);
        // The overlay shows the disconnect or error message with reconnect, edit and close
        // actions; ShowOverlay shows it in place of the session area.
        overlay.Child = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, Children =
        {
            overlayText,
            new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center, Children = { reconnect, edit, close } },
        } };

        // Area and overlay share one grid cell, and only one of them is visible at a time.
        var tabBody = new Grid();
        tabBody.Children.Add(area);
        tabBody.Children.Add(overlay);
        DockPanel.SetDock(tab, Dock.Top);
        var page = new DockPanel();
        page.Children.Add(tab);
        page.Children.Add(tabBody);

        var pin = new Button
        {
            Content = "\uE711", FontFamily = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"), FontSize = 9, Width = 18, Height = 18,
            Margin = new Thickness(8, 0, 0, 0), Padding = new Thickness(0), Background = Brushes.Transparent,
            BorderThickness = new Thickness(0), Focusable = false, Cursor = Cursors.Hand, ToolTip = "Bağlantıyı kes ve kapat",
        };
        pin.Click += (_, _) => CloseSession(session);
        var indicator = new System.Windows.Shapes.Ellipse { Width = 8, Height = 8 };
        // Binding to the status dot's Fill keeps the header indicator in the same colour, so
        // SetStatus only has to change the dot.
        indicator.SetBinding(System.Windows.Shapes.Ellipse.FillProperty, new Binding(nameof(System.Windows.Shapes.Ellipse.Fill)) { Source = dot });
        item.Header = new StackPanel { Orientation = Orientation.Horizontal, Children =
        {
            indicator,
            new TextBlock { Text = connection.DisplayName + (files && connection.Kind == RemoteKind.Ssh ? " (dosyalar)" : ""), Margin = new Thickness(6, 0, 0, 0), MaxWidth = 180, TextTrimming = TextTrimming.CharacterEllipsis },
            pin,
        } };
        item.Content = page;
        // Registered in _sessions before UpdateEmpty runs, so the count it checks already includes
        // this tab.
        _sessions.Add(session);
        _tabs.Items.Add(item);
        _tabs.SelectedItem = item;
        UpdateEmpty();
        return session;
    }

    /// <summary>
    /// Creates the tab's session object and connects it. File tabs always get a
    /// FileTransferSession; otherwise the kind decides, and RDP is the default branch, using the
    /// class id that Connect has already checked. Reconnect calls this again on the same tab, so
    /// the overlay is hidden and the area is cleared before the new view is added.
    /// </summary>
    private void Start(OpenSession session, string password, bool fullScreen)
    {
        session.Overlay.Visibility = Visibility.Collapsed;
        session.Area.Visibility = Visibility.Visible;
        var connection = session.Connection;
        IRemoteSession remote = session.Files
            ? new FileTransferSession(connection, password, ConfirmHostKey, Save, OpenFile)
            : connection.Kind switch
            {
                RemoteKind.Ssh => new SshSession(connection, password, ConfirmHostKey, Save),
                RemoteKind.Vnc => new VncSession(connection, password, () => AskVncCredentials(connection)),
                _ => new RdpSession(connection, RdpAxControl.AvailableClsid()!),
            };
        // Set before the deferred connect so the toolbar buttons and CloseSession can reach the
        // new session.
        session.Session = remote;
        if (remote is WebRemoteSession web)
            web.FullScreenRequested += (_, _) => ToggleFullScreen(session);
        // Clearing first keeps a reconnect from stacking the old view under the new one.
        session.Area.Children.Clear();
        session.Area.Children.Add(remote.View);
        SetStatus(session, "Bağlanıyor…", Brushes.Orange);
        // A status text that starts with the same word as the initial status keeps the dot orange;
        // any other text turns it green.
        remote.StatusChanged += (_, text) => SetStatus(session, text, text.StartsWith("Bağlanıyor") ? Brushes.Orange : Brushes.LimeGreen);
        remote.Disconnected += (_, message) =>
        {
            SetStatus(session, "Bağlantı kesildi", Brushes.Gray);
            if (ReferenceEquals(_fullScreen, session)) ExitFullScreen();
            // An empty disconnect message is replaced by a generic one so the overlay never shows
            // blank text.
            ShowOverlay(session, message.Length > 0 ? message : "Uzak oturum kapandı.");
        };
        // Görünüm ekranda hazır olduktan sonra bağlat.
        Dispatcher.BeginInvoke(new Func<Task>(async () =>
        {
            // The start path depends on the runtime type: RDP connects synchronously with the
            // password and full-screen flag, web-based sessions are awaited and then optionally go
            // full screen, and file sessions are awaited.
            try
            {
                switch (remote)
                {
                    case RdpSession rdp: rdp.Connect(password, fullScreen); break;
                    case WebRemoteSession web: await web.StartAsync(); if (fullScreen) GoFullScreen(session); break;
                    case FileTransferSession transfer: await transfer.StartAsync(); break;
                }
            }
            catch (Exception ex)
            {
                // Any exception from connecting turns the dot red and shows the message on the
                // overlay instead of reaching the dispatcher.
                SetStatus(session, "Bağlanılamadı", Brushes.Red);
                ShowOverlay(session, "Bağlanılamadı: " + ex.Message);
            }
        }), System.Windows.Threading.DispatcherPriority.Loaded);
    }

    /// <summary>
    /// Host key callback for SSH and file sessions. The state "changed" gets a warning text; any
    /// other state is treated as a first connection. It returns true only when the user answers
    /// Yes.
    /// </summary>
    private bool ConfirmHostKey(string fingerprint, string state)
    {
        var text = state == "changed"
            ? $"UYARI: Sunucunun kimlik anahtarı daha önce kaydedilenden FARKLI!\n\nSunucu yeniden kurulduysa normaldir; değilse biri araya girmeye çalışıyor olabilir.\n\nYeni anahtar:\n{fingerprint}\n\nYine de bağlanılsın ve yeni anahtar kaydedilsin mi?"
            : $"Bu sunucuya ilk kez bağlanıyorsunuz. Sunucunun kimlik anahtarı:\n\n{fingerprint}\n\nBu anahtara güvenip bağlanılsın mı? (Sonraki bağlantılarda bu anahtar karşılaştırılır.)";
        return MessageBox.Show(Owner, text, "Sunucu kimliği", MessageBoxButton.YesNo,
            state == "changed" ? MessageBoxImage.Warning : MessageBoxImage.Question) == MessageBoxResult.Yes;
    }

    /// <summary>
    /// Reuses the password prompt for VNC. The user name comes from the saved entry, not the
    /// prompt, and nothing is saved; null means cancelled.
    /// </summary>
    private (string User, string Password)? AskVncCredentials(RemoteConnection connection)
    {
        var prompt = new PasswordPrompt(connection) { Owner = Owner };
        if (prompt.ShowDialog() != true) return null;
        return (connection.UserName, prompt.Password);
    }

    /// <summary>
    /// Updates the tab's status text and dot, which the header indicator follows through its
    /// binding, and forwards "DisplayName: text" to StatusChanged.
    /// </summary>
    private void SetStatus(OpenSession session, string text, Brush color)
    {
        session.Status.Text = "  ·  " + text;
        session.Dot.Fill = color;
        StatusChanged?.Invoke(this, session.Connection.DisplayName + ": " + text);
    }

    /// <summary>
    /// Hides the session view rather than removing it, so Start can make the area visible again.
    /// </summary>
    private static void ShowOverlay(OpenSession session, string message)
    {
        session.OverlayText.Text = message;
        session.Area.Visibility = Visibility.Collapsed;
        session.Overlay.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// The password is asked before the old session is disposed, so cancelling leaves the current
    /// session running. The same tab is reused, and reconnecting never enters full screen.
    /// </summary>
    private void Reconnect(OpenSession session)
    {
        var password = AskPassword(session.Connection);
        if (password is null) return;
        session.Session?.Dispose();
        Start(session, password, fullScreen: false);
    }

    /// <summary>
    /// Leaves full screen first so the list column and tab headers come back, then disposes the
    /// session and removes the tab from both the list and the tab control.
    /// </summary>
    private void CloseSession(OpenSession session)
    {
        if (ReferenceEquals(_fullScreen, session)) ExitFullScreen();
        session.Session?.Dispose();
        _sessions.Remove(session);
        _tabs.Items.Remove(session.Item);
        UpdateEmpty();
    }

    /// <summary>
    /// Host callback that receives true on entering in-app full screen and false on leaving it;
    /// when null, only this control's layout changes.
    /// </summary>
    public Action<bool>? SetWindowFullScreen { get; set; }
    /// <summary>
    /// Passed to each FileTransferSession when Start creates it, so a later change reaches only
    /// sessions started afterwards.
    /// </summary>
    public Action<string>? OpenFile { get; set; }

    /// <summary>
    /// For RDP tabs _fullScreen is never set, so every toggle calls the RDP control's
    /// EnterFullScreen again.
    /// </summary>
    private void ToggleFullScreen(OpenSession session)
    {
        if (ReferenceEquals(_fullScreen, session)) ExitFullScreen();
        else GoFullScreen(session);
    }

    /// <summary>
    /// RDP hands full screen to its own control and changes nothing here. For other sessions, any
    /// other full-screen session is left first; then the list column and every tab header are
    /// hidden, the button is relabelled and the host is told. Focus is deferred to Input priority
    /// so it runs after the layout change.
    /// </summary>
    private void GoFullScreen(OpenSession session)
    {
        if (session.Session is RdpSession rdp) { rdp.EnterFullScreen(); return; }
        if (_fullScreen is not null) ExitFullScreen();
        _fullScreen = session;
        _leftColumn.Width = new GridLength(0); // sol liste sütunu gider
        foreach (var open in _sessions) open.Item.Visibility = Visibility.Collapsed; // sekme çubuğu da
        SetFullButton(session, true);
        SetWindowFullScreen?.Invoke(true);
        Dispatcher.BeginInvoke(new Action(() => session.Session?.Focus()), System.Windows.Threading.DispatcherPriority.Input);
    }

    /// <summary>
    /// Does nothing when no session is full screen. The field is cleared first, and the width
    /// restored is the same 270 the constructor sets.
    /// </summary>
    private void ExitFullScreen()
    {
        if (_fullScreen is not { } session) return;
        _fullScreen = null;
        _leftColumn.Width = new GridLength(270);
        foreach (var open in _sessions) open.Item.Visibility = Visibility.Visible;
        SetFullButton(session, false);
        SetWindowFullScreen?.Invoke(false);
    }

    /// <summary>
    /// The pattern matches only a button whose content is a panel with exactly two TextBlocks, as
    /// BarButton builds it; file tabs have no button, so nothing changes for them.
    /// </summary>
    private static void SetFullButton(OpenSession session, bool full)
    {
        if (session.FullScreenButton?.Content is StackPanel { Children: [TextBlock icon, TextBlock text] })
        {
            icon.Text = full ? "\uE73F" : "\uE740"; // tam ekrandan çık : tam ekran
            text.Text = full ? "Tam ekrandan çık (F11)" : "Tam ekran";
        }
    }

    /// <summary>
    /// Preview is used so that F11 is seen here before a focused remote view can handle it. It
    /// toggles only when the selected tab belongs to a known session, and is then marked handled.
    /// </summary>
    protected override void OnPreviewKeyDown(KeyEventArgs e)
    {
        base.OnPreviewKeyDown(e);
        if (e.Key != Key.F11) return;
        if (_tabs.SelectedItem is not TabItem selected) return;
        if (_sessions.FirstOrDefault(s => ReferenceEquals(s.Item, selected)) is { } session)
        {
            ToggleFullScreen(session);
            e.Handled = true;
        }
    }

    /// <summary>Modülden çıkarken açık oturumları kapatır.</summary>
    public void CloseAll()
    {
        // Iterates over a copy because CloseSession removes each entry from _sessions.
        foreach (var session in _sessions.ToList())
            CloseSession(session);
    }

    /// <summary>
    /// Exactly one of the tab control and the empty-state panel is visible, depending on whether
    /// any session is open.
    /// </summary>
    private void UpdateEmpty()
    {
        _tabs.Visibility = _sessions.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        _empty.Visibility = _sessions.Count > 0 ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>Bağlantıyı “birden çok monitör” moduyla Windows'un kendi Uzak Masaüstü istemcisinde açar:
    /// geçici bir .rdp dosyası yazılır ve mstsc ile başlatılır.</summary>
    private void OpenInWindowsClient(RemoteConnection c)
    {
        var rdp = new StringBuilder();
        // EffectivePort is written even when it is the default, so the address always has the form
        // host:port.
        rdp.AppendLine($"full address:s:{c.Host}:{c.EffectivePort}");
        if (c.UserName.Length > 0)
            rdp.AppendLine($"username:s:{(c.Domain.Length > 0 ? c.Domain + "\\" : "")}{c.UserName}");
        // Screen mode 2 is full screen, and multimon 1 spans all monitors, which is why this path
        // exists.
        rdp.AppendLine("screen mode id:i:2");
        rdp.AppendLine("use multimon:i:1");
        // The clipboard and printer settings are compared with != false, so an unset value counts
        // as on and writes 1.
        rdp.AppendLine($"redirectclipboard:i:{(c.ShareClipboard != false ? 1 : 0)}");
        rdp.AppendLine($"redirectprinters:i:{(c.SharePrinters != false ? 1 : 0)}");
        // "*" redirects all local drives; an empty value redirects none.
        rdp.AppendLine($"drivestoredirect:s:{(c.ShareDrives ? "*" : "")}");
        // Audio mode 0 plays sound on this computer and 2 plays none.
        rdp.AppendLine($"audiomode:i:{(c.PlaySoundLocally ? 0 : 2)}");
        if (c.GatewayHost.Length > 0)
        {
            // With a gateway host, both usage-method lines are written as 1 so the client uses the
            // given gateway.
            rdp.AppendLine($"gatewayhostname:s:{c.GatewayHost}");
            rdp.AppendLine("gatewayusagemethod:i:1");
            rdp.AppendLine("gatewayprofileusagemethod:i:1");
        }

        try
        {
            // The file goes to the temp folder with a name built from the sanitised display name,
            // so connecting to the same entry again overwrites the same file.
            var path = Path.Combine(Path.GetTempPath(), "Zenmetix-" + SafeName(c.DisplayName) + ".rdp");
            File.WriteAllText(path, rdp.ToString(), Encoding.Unicode);
            // Started through the shell and not waited for; the process handle is disposed at
            // once, and only an exception from writing or starting counts as failure.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("mstsc.exe", "\"" + path + "\"") { UseShellExecute = true })?.Dispose();
            c.LastConnected = DateTime.Now;
            Save();
            StatusChanged?.Invoke(this, c.DisplayName + ": Windows Uzak Masaüstü'nde (birden çok monitör) açıldı");
        }
        catch (Exception ex)
        {
            MessageBox.Show(Owner, "Windows Uzak Masaüstü açılamadı: " + ex.Message, "Zenmetix", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Replaces each character that is invalid in a file name with an underscore, so "db:prod"
    /// becomes "db_prod".
    /// </summary>
    private static string SafeName(string name) =>
        string.Concat(name.Select(ch => Path.GetInvalidFileNameChars().Contains(ch) ? '_' : ch));
}
