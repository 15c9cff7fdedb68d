/*
 * Drives a WPF mail screen: a per-account folder tree, a message list read from the service's
 * cache, a reading pane, and the commands that act on selected messages. Attach must run first,
 * because `_service` and `_host` stay null until then. The tree is built lazily on first
 * visibility. Service `DataChanged` events either refresh the tree and list at once or set
 * `_dirty` for later. Picking a folder stores it in `_folder` and reloads the list. Picking
 * exactly one message downloads it into `Reader` and marks it seen. Version counters drop results
 * from async loads that a newer request has overtaken.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using MimeKit;
using Zenmetix.App.Core;

namespace Zenmetix.App.Modules.Mail;

public partial class MailView : UserControl
{
    /// <summary>
    /// Assigned in Attach; EnsureLoaded checks it for null so a visibility change before Attach
    /// does nothing.
    /// </summary>
    MailService _service = null!;
    IModuleHost _host = null!;
    (string Account, string Folder)? _folder;
    /// <summary>
    /// Message currently in the reading pane. After each list reload it is swapped for the fresh
    /// instance with the same key, so reference comparisons against list entries keep working.
    /// </summary>
    MailItem? _shown;
    /// <summary>
    /// Raised by every ShowMessageAsync call; a download that finishes after a newer call has
    /// started sees a different value and is discarded.
    /// </summary>
    int _loadVersion;
    /// <summary>
    /// Set when data changed while the view was hidden or the tree was not yet built; the next time
    /// the view becomes visible, it is cleared and a refresh runs.
    /// </summary>
    bool _dirty;
    /// <summary>
    /// False until the first build of the tree; while false, Refresh only marks the view dirty and
    /// RebuildTree does nothing.
    /// </summary>
    bool _treeLoaded;
    /// <summary>
    /// Debounce for typed searches: every keystroke restarts it, so a reload runs 350 ms after the
    /// last key.
    /// </summary>
    readonly DispatcherTimer _searchTimer = new() { Interval = TimeSpan.FromMilliseconds(350) };

    public MailView()
    {
        InitializeComponent();
        // The reader's address-click request opens a new message addressed to `to`; the returned
        // task is not awaited.
        Reader.ComposeRequested += (sender, to) => _ = ComposeToAsync(to);
        _searchTimer.Tick += (_, _) =>
        {
            // Stopping first makes the timer fire once per pause in typing rather than every 350
            // ms.
            _searchTimer.Stop();
            ReloadMessages();
        };
    }

    /// <summary>
    /// With several rows selected this is the first one in ListBox selection order.
    /// </summary>
    public MailItem? SelectedItem => MessageList.SelectedItem as MailItem;

    /// <summary>
    /// Wires the service events into this view and does a first load if already visible. Each call
    /// adds another set of handlers.
    /// </summary>
    public void Attach(MailService service, IModuleHost host)
    {
        _service = service;
        _host = host;
        // The event may arrive on a worker thread, so the handler is marshalled to the dispatcher.
        // A visible, built view refreshes in background mode; otherwise the change is remembered
        // in `_dirty`.
        _service.DataChanged += (_, _) => Dispatcher.InvokeAsync(() =>
        {
            if (IsVisible && _treeLoaded) Refresh(background: true);
            else _dirty = true;
        });
        // On becoming visible the first time, the tree is built. Later, a pending `_dirty` refresh
        // runs.
        IsVisibleChanged += (_, e) =>
        {
            if (e.NewValue is not true) return;
            if (!_treeLoaded) EnsureLoaded();
            else if (_dirty)
            {
                _dirty = false;
                Refresh(background: true);
            }
        };
        // Status text is forwarded only while this view is visible, so a hidden module does not
        // overwrite the host's status bar.
        _service.StatusChanged += (_, text) => Dispatcher.Invoke(() =>
        {
            if (IsVisible) _host.SetStatus(text);
        });
        // The no-account placeholder follows the account count.
        _service.Accounts.CollectionChanged += (_, _) => UpdateNoAccount();
        UpdateNoAccount();
        UpdateButtons();
        // If the control is already visible when attached, IsVisibleChanged will not fire, so
        // loading happens here.
        if (IsVisible) EnsureLoaded();
    }

    void EnsureLoaded()
    {
        // Returns if the tree is already built or Attach has not run yet.
        if (_treeLoaded || _service is null) return;
        _treeLoaded = true;
        // The rebuild reads current data, so any earlier deferred change is already covered.
        _dirty = false;
        RebuildTree();
    }

    void UpdateNoAccount()
        => NoAccount.Visibility = _service.Accounts.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>Yeniden kur — klasör ağacını ve açıksa listeyi baştan kur.</summary>
    void Refresh(bool background = false)
    {
        // Called before the tree exists, a refresh is only recorded and runs once the view becomes
        // visible.
        if (!_treeLoaded)
        {
            _dirty = true;
            return;
        }
        RebuildTree();
        // The list reload is started but not awaited; its own version check discards it if
        // overtaken.
        _ = ReloadMessagesAsync(background);
    }

    /// <summary>
    /// Account signature from the last full tree build; an equal signature allows the cheaper
    /// in-place update.
    /// </summary>
    string _treeAccounts = "";

    /// <summary>
    /// Klasör ağacı. Bildirim gelince çoğunlukla yalnız sayılar değiştiğinden,
    /// mümkünse mevcut düğümler yerinde güncellenir; yapı (hesap/klasör
    /// ekleme-silme) değiştiyse ağaç baştan kurulur.
    /// </summary>
    void RebuildTree()
    {
        if (!_treeLoaded) return;
        // Snapshot of accounts paired with their cached folder lists, in service order.
        var data = _service.Accounts
            .Select(a => (a, folders: _service.Cache.GetFolders(a.Id))).ToList();

        // Joins id, email and display name per account, one account per line. A change to any of
        // these, or to the account order, forces a full rebuild.
        string signature = string.Join("\n", data.Select(d =>
            d.a.Id + "|" + d.a.Email + "|" + d.a.DisplayName));
        // The in-place path is taken only if the signature matches and UpdateTreeInPlace confirms
        // the same folder structure. The list header is then refreshed because unread counts may
        // have changed.
        if (signature == _treeAccounts && UpdateTreeInPlace(data))
        {
            if (MessageList.ItemsSource is List<MailItem> items)
                UpdateHeader(items, SearchBox.Text.Trim());
            return;
        }
        _treeAccounts = signature;

        // Collapsed accounts are remembered by id so the rebuild keeps them collapsed; accounts
        // not seen before start expanded.
        var collapsed = FolderTree.Items.OfType<TreeViewItem>().Where(i => !i.IsExpanded)
            .Select(i => ((MailAccount)i.Tag).Id).ToHashSet();
        var selected = _folder;
        // The handler is detached while nodes are cleared and re-added, so those changes trigger
        // no list reloads.
        FolderTree.SelectedItemChanged -= FolderTree_SelectedItemChanged;
        FolderTree.Items.Clear();
        TreeViewItem? selectedItem = null;

        foreach (var (account, folders) in data)
        {
            var accountItem = new TreeViewItem
            {
                Tag = account, IsExpanded = !collapsed.Contains(account.Id),
                Header = Header("\uE77B", account.Email, 0, bold: true),
                Padding = new Thickness(2, 3, 2, 3),
                ToolTip = account.DisplayName,
            };
            foreach (var folder in folders)
            {
                var item = new TreeViewItem
                {
                    Tag = folder,
                    Header = FolderHeader(folder),
                    Padding = new Thickness(0, 3, 2, 3),
                };
                accountItem.Items.Add(item);
                // The previously chosen folder is found again by account id and path among the new
                // nodes.
                if (selected is var (id, path) && id == account.Id && path == folder.Path)
                    selectedItem = item;
            }
            FolderTree.Items.Add(accountItem);
        }
        FolderTree.SelectedItemChanged += FolderTree_SelectedItemChanged;

        // With no previous folder, the first account's inbox is chosen. If a folder was chosen but
        // no longer exists, nothing is selected.
        selectedItem ??= selected is null
            ? FolderTree.Items.OfType<TreeViewItem>().FirstOrDefault()
                ?.Items.OfType<TreeViewItem>().FirstOrDefault(i => ((MailFolderInfo)i.Tag).Kind == "inbox")
            : null;
        if (selectedItem is not null)
        {
            ((TreeViewItem)selectedItem.Parent).IsExpanded = true;
            // This fires SelectedItemChanged after the handler is reattached. Because `_folder`
            // already matches, the handler does not reload the list.
            selectedItem.IsSelected = true;
        }

        // Refreshes title and counts, since folder names or account details may differ after the
        // rebuild.
        if (MessageList.ItemsSource is List<MailItem> headerItems)
            UpdateHeader(headerItems, SearchBox.Text.Trim());
    }

    /// <summary>
    /// Aynı yapı ise mevcut düğümlerdeki (hesap ve klasör) Header yalnız okunmamış
    /// sayısı vb. nedeniyle değiştiysa güncellenir; TreeView'un kendi seçimi,
    /// genişletmesi, kaydırma konumu ve görsel durumu bozulmaz.
    /// </summary>
    bool UpdateTreeInPlace(List<(MailAccount a, List<MailFolderInfo> folders)> data)
    {
        // Two passes: the first only checks that the structure is unchanged and returns false
        // without touching anything; the second updates the nodes.
        var accounts = FolderTree.Items.OfType<TreeViewItem>().ToList();
        // Every account node's Tag must compare equal under != to the account at the same index,
        // and must have the same folder count.
        if (accounts.Count != data.Count) return false;
        for (int i = 0; i < accounts.Count; i++)
        {
            if (accounts[i].Tag != data[i].a || accounts[i].Items.Count != data[i].folders.Count)
                return false;
            for (int j = 0; j < data[i].folders.Count; j++)
            {
                // Folders are matched by position and path, so a reordered or renamed path counts
                // as a structural change.
                if (accounts[i].Items[j] is not TreeViewItem fi ||
                    fi.Tag is not MailFolderInfo fv || fv.Path != data[i].folders[j].Path)
                    return false;
            }
        }

        for (int i = 0; i < accounts.Count; i++)
        {
            for (int j = 0; j < data[i].folders.Count; j++)
            {
                var item = (TreeViewItem)accounts[i].Items[j];
                var cur = (MailFolderInfo)item.Tag;
                var fresh = data[i].folders[j];
                // Entries that compare equal are skipped. Otherwise the Tag is replaced so later
                // reads see fresh counts. The header is rebuilt only if its visible text changes:
                // inbox unread 3→4 rebuilds, but a trash unread change does not, because
                // ShownUnread is 0 for both.
                if (cur == fresh) continue;
                item.Tag = fresh;
                if (cur.Name != fresh.Name || cur.Kind != fresh.Kind ||
                    ShownUnread(cur) != ShownUnread(fresh))
                    item.Header = FolderHeader(fresh);
            }
        }
        return true;
    }

    /// <summary>Taslak/gönderilen/çöp kutusunda okunmamış sayısı gösterilmez.</summary>
    static int ShownUnread(MailFolderInfo folder)
        => folder.Kind is "sent" or "drafts" or "trash" ? 0 : folder.Unread;

    /// <summary>
    /// Folder node content: kind glyph, folder name and the unread count that ShownUnread allows.
    /// </summary>
    static DockPanel FolderHeader(MailFolderInfo folder)
        => Header(FolderGlyph(folder.Kind), folder.Name, ShownUnread(folder), bold: false);

    /// <summary>
    /// Kinds not listed fall through to the default glyph.
    /// </summary>
    static string FolderGlyph(string kind) => kind switch
    {
        "inbox" => "\uE715",
        "sent" => "\uE724",
        "drafts" => "\uE70F",
        "trash" => "\uE74D",
        "junk" => "\uE783",
        "archive" => "\uE7B8",
        "flagged" => "\uE734",
        "all" => "\uE8F1",
        _ => "\uE8B7",
    };

    /// <summary>
    /// Builds the node content. The count, if positive, is docked right and added first, so the
    /// name added last fills the remaining width and is trimmed with an ellipsis instead of pushing
    /// the count out.
    /// </summary>
    static DockPanel Header(string glyph, string text, int unread, bool bold)
    {
        var panel = new DockPanel();
        if (unread > 0)
        {
            var count = new TextBlock
            {
                Text = unread.ToString(),
                Foreground = new SolidColorBrush(Color.FromRgb(0x00, 0x67, 0xC0)),
                FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(8, 0, 0, 0),
            };
            DockPanel.SetDock(count, Dock.Right);
            panel.Children.Add(count);
        }
        panel.Children.Add(new TextBlock
        {
            Text = glyph,
            FontFamily = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"),
            Margin = new Thickness(0, 1, 8, 0),
            Foreground = Brushes.DimGray,
            VerticalAlignment = VerticalAlignment.Center,
        });
        panel.Children.Add(new TextBlock
        {
            Text = text,
            FontWeight = bold || unread > 0 ? FontWeights.SemiBold : FontWeights.Normal,
            TextTrimming = TextTrimming.CharacterEllipsis,
        });
        return panel;
    }

    /// <summary>
    /// Handles a new tree selection. A folder node becomes the current folder; an account node
    /// hands the selection to its inbox.
    /// </summary>
    void FolderTree_SelectedItemChanged(object? sender, RoutedPropertyChangedEventArgs<object?> e)
    {
        object? tag = (FolderTree.SelectedItem as TreeViewItem)?.Tag;
        if (tag is MailFolderInfo folder)
        {
            var next = (folder.AccountId, folder.Path);
            // True when there was no previous folder, or when the account or path differs.
            bool changed = _folder is not var (a, p) || a != folder.AccountId || p != folder.Path;
            // Stored even when unchanged, so the tuple always reflects the tree.
            _folder = next;
            if (!changed) return;
            // Clearing the search restarts the debounce timer through TextChanged; the immediate
            // reload below shows the folder without waiting.
            SearchBox.Text = "";
            ReloadMessages();
            // Inbox, sent, drafts and trash are not synced on selection; any other folder kind
            // starts a background sync of that folder.
            if (folder.Kind is not ("inbox" or "sent" or "drafts" or "trash"))
            {
                var account = _service.AccountById(folder.AccountId);
                if (account is not null) _ = _service.SyncFolderAsync(account, folder.Path);
            }
        }
        else if (tag is MailAccount)
        {
            // The inbox child is selected, which re-enters this handler with a folder tag. An
            // account without an inbox keeps the account selected.
            var inbox = FolderTree.SelectedItem is TreeViewItem ti
                ? ti.Items.OfType<TreeViewItem>().FirstOrDefault(i => ((MailFolderInfo)i.Tag).Kind == "inbox")
                : null;
            if (inbox is not null) inbox.IsSelected = true;
        }
    }

    /// <summary>
    /// Falls back to the first account when no folder is chosen, or returns null if there are no
    /// accounts.
    /// </summary>
    public MailAccount? CurrentAccount =>
        _folder is var (id, _) ? _service.AccountById(id) : _service.Accounts.FirstOrDefault();

    /// <summary>
    /// Read from the cache on each access, so it is null once the chosen folder disappears.
    /// </summary>
    MailFolderInfo? CurrentFolderInfo =>
        _folder is var (id, path)
            ? _service.Cache.GetFolders(id).FirstOrDefault(x => x.Path == path)
            : null;

    void ReloadMessages() => _ = ReloadMessagesAsync();

    int _listVersion;
    string _listContext = "";

    /// <summary>
    /// Fills the message list for `_folder` and the search box, keeps the selection and scroll
    /// position where possible, and keeps the reading pane consistent.
    /// </summary>
    async Task ReloadMessagesAsync(bool background = false)
    {
        // Captured before any await; compared again after the query.
        int version = ++_listVersion;
        var f = _folder;
        // No folder chosen: the list, header and reading pane are cleared.
        if (f is not var (account, folder))
        {
            MessageList.ItemsSource = null;
            ListEmpty.Visibility = Visibility.Collapsed;
            ListTitle.Text = _service?.Accounts.Count > 0 ? "Klasör seçin" : "";
            ListSubtitle.Text = ListCount.Text = "";
            ShowNothing();
            return;
        }

        var search = SearchBox.Text.Trim();
        int scope = SearchScope.SelectedIndex;
        var cache = _service.Cache;

        // Düz klasör listesi doğrudan okunur; arama ve arka plan yenilemesi arayüz donmasın diye ayrı iş parçacığında yapılır.
        List<MailItem> items;
        // A plain folder list in the foreground is read synchronously, up to 2000 entries.
        // Searches, capped at 500, and background refreshes go through Task.Run. With no await on
        // the synchronous path, the list is set before the method returns.
        if (search.Length == 0 && !background) items = cache.GetMessages(account, folder, null, 2000);
        else
            items = await Task.Run(() =>
            {
                if (search.Length == 0) return cache.GetMessages(account, folder, null, 2000);
                // Scope 0 searches the current folder, 1 all folders of the current account, and
                // any other index all accounts (null account and folder).
                return scope switch
                {
                    0 => cache.GetMessages(account, folder, search, 500),
                    1 => cache.GetMessages(account, null, search, 500),
                    _ => cache.GetMessages(null, null, search, 500),
                };
            });
        // Example: typing starts reload 4, then reload 5 before 4's query finishes; when 4
        // resumes, `_listVersion` is 5 and its result is dropped.
        if (version != _listVersion) return;

        // Liste yenilenince önceki seçim korunur.
        var selectedKeys = MessageList.SelectedItems.OfType<MailItem>().Select(ItemKey).ToHashSet();
        // Cross-folder results get a label: the folder's display name, or the raw path if unknown.
        // For scope 2 with more than one account, " · email" is appended as well.
        if (search.Length > 0 && scope > 0)
        {
            var accounts = _service.Accounts.ToDictionary(a => a.Id,
                a => (name: a.Email, folders: _service.Cache.GetFolders(a.Id).ToDictionary(x => x.Path, x => x.Name)));
            foreach (var m in items)
                if (accounts.TryGetValue(m.AccountId, out var info))
                    m.FolderLabel = (info.folders.TryGetValue(m.Folder, out var name) ? name : m.Folder)
                        + (scope == 2 && _service.Accounts.Count > 1 ? " · " + info.name : "");
        }

        // Identifies which list is shown; used to decide between updating rows in place and
        // replacing the list.
        string context = $"{account}|{folder}|{search}|{scope}";
        // Same context and the same keys in the same order means only row states changed.
        if (context == _listContext && MessageList.ItemsSource is List<MailItem> current &&
            current.Select(ItemKey).SequenceEqual(items.Select(ItemKey)))
        {
            // Aynı liste (yalnız durumlar değişti) → elemanlar yerinde güncellenir, seçim ve kaydırma korunur.
            for (int i = 0; i < items.Count; i++)
            {
                current[i].IsRead = items[i].IsRead;
                current[i].IsFlagged = items[i].IsFlagged;
                // BodyCached is only ever switched on here, never back off.
                current[i].BodyCached |= items[i].BodyCached;
            }
            items = current;
        }
        else
        {
            // Scroll offset is kept only when the context is unchanged (for example, new mail in
            // the same folder); a new folder or search starts at the top.
            var scroll = context == _listContext ? ListScroll()?.VerticalOffset : null;
            _listContext = context;

            // Detached so replacing ItemsSource and restoring the selection do not open messages
            // in the reader.
            MessageList.SelectionChanged -= MessageList_SelectionChanged;
            MessageList.ItemsSource = items;
            foreach (var item in items.Where(i => selectedKeys.Contains(ItemKey(i))))
                MessageList.SelectedItems.Add(item);
            MessageList.SelectionChanged += MessageList_SelectionChanged;
            if (scroll is { } offset and > 0)
                _ = Dispatcher.BeginInvoke(() => ListScroll()?.ScrollToVerticalOffset(offset), DispatcherPriority.Loaded);
        }

        UpdateHeader(items, search);
        // The empty text differs between a search with no hits and an empty folder.
        ListEmpty.Text = search.Length > 0
            ? $"\"{search}\" için sonuç bulunamadı"
            : "Bu klasörde posta yok";
        ListEmpty.Visibility = items.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

        // Açık posta listede artık yoksa (taşındı/silindi) okuma alanı boşaltılır.
        if (_shown is not null)
        {
            // If the shown message is still listed, `_shown` becomes the fresh instance; if it was
            // moved or deleted, the reading pane is cleared.
            if (items.FirstOrDefault(i => ItemKey(i) == ItemKey(_shown)) is { } still)
                _shown = still;
            else
                ShowNothing();
        }
        UpdateButtons();
    }

    /// <summary>
    /// Identity of a message across reloads: account id, folder path and UID.
    /// </summary>
    static (string, string, uint) ItemKey(MailItem i) => (i.AccountId, i.Folder, i.Uid);

    /// <summary>
    /// Follows the first child at each level of the list's visual tree until a ScrollViewer is
    /// found. Returns null if the chain ends first, for example before the template is applied.
    /// </summary>
    ScrollViewer? ListScroll()
    {
        DependencyObject? d = MessageList;
        while (d is not null && d is not ScrollViewer)
            d = VisualTreeHelper.GetChildrenCount(d) > 0 ? VisualTreeHelper.GetChild(d, 0) : null;
        return d as ScrollViewer;
    }

    /// <summary>
    /// Fills the list title, subtitle and count line from the current folder and account.
    /// </summary>
    void UpdateHeader(List<MailItem> items, string search)
    {
        var folder = CurrentFolderInfo;
        var account = CurrentAccount;
        if (search.Length > 0)
        {
            ListTitle.Text = "Arama sonuçları";
            // Subtitle uses the same scope indexes as ReloadMessagesAsync.
            ListSubtitle.Text = SearchScope.SelectedIndex switch
            {
                0 => folder?.Name + " · " + account?.Email,
                1 => "Tüm klasörler · " + account?.Email,
                _ => "Tüm hesaplar",
            };
            // The search query stops at 500, so exactly 500 results is also shown as "500+".
            ListCount.Text = items.Count >= 500 ? "500+ sonuç" : $"{items.Count} sonuç";
            return;
        }
        ListTitle.Text = folder?.Name ?? "";
        // The display name is shown in parentheses only if it is non-blank and differs from the
        // email.
        ListSubtitle.Text = account is null ? "" :
            string.IsNullOrWhiteSpace(account.DisplayName) || account.DisplayName == account.Email
                ? account.Email : account.Email + "  (" + account.DisplayName + ")";
        int unread = items.Count(i => !i.IsRead);
        ListCount.Text = unread > 0 ? $"{unread} okunmamış · {items.Count} posta" : $"{items.Count} posta";
    }

    void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        // The placeholder hint shows only when the box is empty, and the clear button only when it
        // is not.
        SearchHint.Visibility = SearchBox.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        ClearSearch.Visibility = SearchBox.Text.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
        // Stop then Start restarts the 350 ms wait on every keystroke.
        _searchTimer.Stop();
        _searchTimer.Start();
    }

    void SearchBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            // Clearing the text triggers TextChanged, and the debounced reload follows.
            SearchBox.Text = "";
            e.Handled = true;
        }
        else if (e.Key == Key.Enter)
        {
            // Enter skips the debounce and reloads at once.
            _searchTimer.Stop();
            ReloadMessages();
            e.Handled = true;
        }
    }

    void ClearSearch_Click(object sender, RoutedEventArgs e)
    {
        SearchBox.Text = "";
        SearchBox.Focus();
    }

    void SearchScope_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // IsLoaded guards against the event firing during XAML initialisation; a scope change only
        // matters while there is search text.
        if (IsLoaded && SearchBox.Text.Trim().Length > 0) ReloadMessages();
    }

    public void FocusSearch()
    {
        SearchBox.Focus();
        SearchBox.SelectAll();
    }

    /// <summary>
    /// Prepares the context menu for the current selection, and closes it at once if nothing is
    /// selected.
    /// </summary>
    void MessageMenu_Opened(object sender, RoutedEventArgs e)
    {
        var items = MessageList.SelectedItems.OfType<MailItem>().ToList();
        if (items.Count == 0)
        {
            MessageMenu.IsOpen = false;
            return;
        }
        bool one = items.Count == 1;
        // Open, reply, reply-all and forward need exactly one message.
        MenuOpen.IsEnabled = MenuReply.IsEnabled = MenuReplyAll.IsEnabled = MenuForward.IsEnabled = one;
        // A message counts as a draft when its folder equals the path of its account's drafts
        // folder.
        MenuOpen.Header = one && _service.Cache.FolderPathOfKind(items[0].AccountId, "drafts") == items[0].Folder
            ? "Taslağı düzenle" : "Ayrı pencerede aç";

        // Both read and unread entries show when the selection is mixed.
        MenuRead.Visibility = items.Any(i => !i.IsRead) ? Visibility.Visible : Visibility.Collapsed;
        MenuUnread.Visibility = items.Any(i => i.IsRead) ? Visibility.Visible : Visibility.Collapsed;
        MenuFlag.Header = items.All(i => i.IsFlagged) ? "Yıldızı kaldır" : "Yıldızla";
        MenuDelete.Header = items.Count > 1 ? $"Sil ({items.Count} posta)" : "Sil";

        MenuMove.Items.Clear();
        // The list named `folders` holds distinct account ids. Moving is offered only when all
        // selected messages belong to one account.
        var folders = items.Select(i => i.AccountId).Distinct().ToList();
        MenuMove.IsEnabled = folders.Count == 1;
        if (folders.Count == 1)
            foreach (var folder in _service.Cache.GetFolders(folders[0])
                .Where(x => items.All(i => i.Folder != x.Path)))
            {
                // Copied into a local for the click lambda.
                var target = folder;
                var item = new MenuItem
                {
                    Header = target.Name,
                    Icon = new TextBlock { Text = FolderGlyph(target.Kind), FontFamily = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets") },
                };
                item.Click += (_, _) => _ = MoveSelectedAsync(target.Path);
                MenuMove.Items.Add(item);
            }
        // Enabled only if at least one target folder was added.
        MenuMove.IsEnabled = MenuMove.Items.Count > 0;
    }

    void MarkRead_Click(object sender, RoutedEventArgs e) => _ = SetReadAsync(true);
    void MarkUnread_Click(object sender, RoutedEventArgs e) => _ = SetReadAsync(false);

    /// <summary>
    /// Moves the selection per account, refreshes, then syncs the target folder of the first item's
    /// account. The menu only offers moves within one account.
    /// </summary>
    async Task MoveSelectedAsync(string target)
    {
        var items = MessageList.SelectedItems.OfType<MailItem>().ToList();
        if (items.Count == 0) return;
        await ForEachAsync(items, (c, list) => c.MoveAsync(list, target, CancellationToken.None), "taşınamadı");
        Refresh();
        var account = _service.AccountById(items[0].AccountId);
        if (account is not null) _ = _service.SyncFolderAsync(account, target);
    }

    /// <summary>
    /// The reader follows the selection only when exactly one message is selected and it is not
    /// already shown; a multi-selection leaves the pane as it is.
    /// </summary>
    void MessageList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        UpdateButtons();
        if (MessageList.SelectedItems.Count == 1 && SelectedItem is { } item && item != _shown)
            _ = ShowMessageAsync(item);
    }

    void MessageList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // Only a left double-click on an actual row opens a message; clicks on empty space or the
        // scrollbar are ignored.
        if (e.ChangedButton != MouseButton.Left ||
            ItemsControl.ContainerFromElement(MessageList, e.OriginalSource as DependencyObject) is not ListBoxItem)
            return;
        OpenSelected();
        e.Handled = true;
    }

    void MessageList_KeyDown(object sender, KeyEventArgs e)
    {
        // Plain Enter only, so modified Enter is left to other handlers.
        if (e.Key == Key.Enter && Keyboard.Modifiers == ModifierKeys.None)
        {
            OpenSelected();
            e.Handled = true;
        }
    }

    void OpenInWindow_Click(object sender, RoutedEventArgs e) => OpenSelected();

    /// <summary>Taslak seçiliyken açmak, mektubu pencerede görüntülemez —
    /// doğrudan düzenlenebilir şekilde yazı penceresini açar.</summary>
    void OpenSelected()
    {
        var item = SelectedItem;
        if (item is null) return;
        // Drafts go to ComposeAsync, which reads SelectedItem itself.
        if (_service.Cache.FolderPathOfKind(item.AccountId, "drafts") == item.Folder)
            _ = ComposeAsync(ComposeKind.Draft);
        else
            OpenInWindow(item);
    }

    /// <summary>
    /// Reply, reply-all and forward need exactly one selected message; delete, read and flag need
    /// at least one. The flag glyph follows the first selected message.
    /// </summary>
    void UpdateButtons()
    {
        bool one = MessageList.SelectedItems.Count == 1;
        bool any = MessageList.SelectedItems.Count > 0;
        ReplyButton.IsEnabled = ReplyAllButton.IsEnabled = ForwardButton.IsEnabled = one;
        DeleteButton.IsEnabled = ReadButton.IsEnabled = FlagButton.IsEnabled = any;
        FlagButton.Content = SelectedItem?.IsFlagged == true ? "\uE735" : "\uE734";
    }

    void ShowNothing()
    {
        _shown = null;
        Reader.Visibility = Visibility.Collapsed;
        ReadingEmpty.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// The parsed message currently in the reader; ComposeAsync reuses it to avoid a second
    /// download.
    /// </summary>
    MimeMessage? _shownMessage => Reader.Message;

    /// <summary>
    /// Shows header fields from the list item at once, then downloads the body. Errors and the
    /// result are applied only while this call is still the latest, so fast keyboard navigation
    /// shows only the last message. The message is marked seen after its body is displayed.
    /// </summary>
    async Task ShowMessageAsync(MailItem item)
    {
        int version = ++_loadVersion;
        _shown = item;
        ReadingEmpty.Visibility = Visibility.Collapsed;
        Reader.Visibility = Visibility.Visible;
        Reader.ShowHeader(item, _service.Settings.LoadRemoteImages);

        var message = await LoadForReadingAsync(item, error => { if (version == _loadVersion) Reader.ShowError(error); });
        if (message is null || version != _loadVersion) return;
        await Reader.ShowMessageAsync(message);
        await MarkSeenAsync(item);
    }

    /// <summary>
    /// İletiyi okumak için getirir; indirilemezse hata metni <paramref name="onError"/> ile bildirilir.
    /// </summary>
    internal async Task<MimeMessage?> LoadForReadingAsync(MailItem item, Action<string> onError)
    {
        var account = _service.AccountById(item.AccountId);
        if (account is null) return null;
        try
        {
            return await _service.Connection(account).GetMessageAsync(item, CancellationToken.None);
        }
        catch (Exception ex)
        {
            onError("İleti indirilemedi: " + AccountDialog.FriendlyError(ex) +
                "\n\nİnternet bağlantısı yoksa, yalnızca daha önce indirilmiş postalar okunabilir.");
            return null;
        }
    }

    /// <summary>
    /// Already-read items return at once. If the server call fails, the read state is still set on
    /// the item and in the local cache. Every list row with the same key is then marked read, and
    /// the tree is rebuilt so unread counts drop.
    /// </summary>
    internal async Task MarkSeenAsync(MailItem item)
    {
        if (item.IsRead) return;
        var account = _service.AccountById(item.AccountId);
        if (account is null) return;
        try
        {
            await _service.Connection(account).SetSeenAsync(item, true, CancellationToken.None);
        }
        catch (Exception)
        {
            // Çevrimdışıyken de okunmuş sayılsın.
            item.IsRead = true;
            _service.Cache.SetSeen(item.AccountId, item.Folder, item.Uid, true);
        }
        foreach (MailItem entry in MessageList.Items.OfType<MailItem>())
            if (ItemKey(entry) == ItemKey(item)) entry.IsRead = true;
        RebuildTree();
    }

    /// <summary>
    /// An open window for the same account, folder and UID is brought forward instead of opening a
    /// second one.
    /// </summary>
    public void OpenInWindow(MailItem item)
    {
        var existing = Application.Current.Windows.OfType<MessageWindow>()
            .FirstOrDefault(w => w.Item.AccountId == item.AccountId && w.Item.Folder == item.Folder && w.Item.Uid == item.Uid);
        if (existing is not null)
        {
            existing.Activate();
            return;
        }
        var window = new MessageWindow(this, item, _service.Settings.LoadRemoteImages) { Owner = _host.Window };
        window.Show();
    }

    void New_Click(object sender, RoutedEventArgs e) => _ = ComposeAsync(ComposeKind.New);
    void Reply_Click(object sender, RoutedEventArgs e) => _ = ComposeAsync(ComposeKind.Reply);
    void ReplyAll_Click(object sender, RoutedEventArgs e) => _ = ComposeAsync(ComposeKind.ReplyAll);
    void Forward_Click(object sender, RoutedEventArgs e) => _ = ComposeAsync(ComposeKind.Forward);
    void Delete_Click(object sender, RoutedEventArgs e) => _ = DeleteSelectedAsync();
    void ToggleRead_Click(object sender, RoutedEventArgs e) => _ = SetReadAsync(null);
    void ToggleFlag_Click(object sender, RoutedEventArgs e) => _ = ToggleFlagAsync();
    void Refresh_Click(object sender, RoutedEventArgs e) => _ = RefreshAsync();
    void AddAccount_Click(object sender, RoutedEventArgs e) => _ = AddAccountAsync();

    /// <summary>Yeni mektup / yanıt / ilet / taslak. Taslak açıldıysa, gönderince veya
    /// yeniden taslak kaydedince eski taslak silinir.</summary>
    public async Task ComposeAsync(ComposeKind kind, MailItem? source = null, MimeMessage? loaded = null)
    {
        if (_service.Accounts.Count == 0)
        {
            await AddAccountAsync();
            return;
        }
        MailItem? item = null;
        MimeMessage? original = null;
        if (kind != ComposeKind.New)
        {
            item = source ?? SelectedItem;
            if (item is null) return;
            original = loaded
                ?? (item == _shown && _shownMessage is not null ? _shownMessage : await LoadMessageAsync(item));
            if (original is null) return;
        }
        var account = (item is not null ? _service.AccountById(item.AccountId) : null)
            ?? CurrentAccount ?? _service.Accounts[0];
        OpenCompose(account, kind, original, item);
    }

    public void ComposeTo(string to)
    {
        _ = ComposeToAsync(to);
    }

    Task ComposeToAsync(string to)
    {
        // Without accounts, the add-account flow runs instead of a compose window.
        if (_service.Accounts.Count == 0) return AddAccountAsync();
        var window = OpenCompose(CurrentAccount ?? _service.Accounts[0], ComposeKind.New, null, null);
        window.ToBox.Text = to;
        return Task.CompletedTask;
    }

    ComposeWindow OpenCompose(MailAccount account, ComposeKind kind, MimeMessage? original, MailItem? item)
    {
        // Only a Draft compose carries the source item, captured by both callbacks so the opened
        // draft can be deleted once replaced.
        MailItem? draftItem = kind == ComposeKind.Draft ? item : null;
        var window = new ComposeWindow(_service.Accounts.ToList(), account, _service.Settings, kind, original,
            async (from, message) =>
            {
                // Status and draft removal run only after SendAsync completes without throwing.
                await _service.SendAsync(from, message);
                _host.SetStatus("Gönderildi: " + message.Subject);
                _ = RemoveDraftAsync(draftItem);
            },
            async (from, message) =>
            {
                await _service.SaveDraftAsync(from, message);
                _ = RemoveDraftAsync(draftItem);
                // Cleared after the first save, so later saves in the same window do not try to
                // delete the same draft again.
                draftItem = null;
            })
        { Owner = _host.Window };
        window.Show();
        return window;
    }

    /// <summary>
    /// Deletion errors are ignored; the view refreshes either way.
    /// </summary>
    async Task RemoveDraftAsync(MailItem? draft)
    {
        if (draft is null) return;
        var account = _service.AccountById(draft.AccountId);
        if (account is null) return;
        try { await _service.Connection(account).DeleteDraftAsync(draft, CancellationToken.None); }
        catch (Exception) { }
        Refresh();
    }

    /// <summary>
    /// Shows a wait cursor during the download and a warning box on failure. The finally block
    /// resets the cursor on both paths.
    /// </summary>
    async Task<MimeMessage?> LoadMessageAsync(MailItem item)
    {
        var account = _service.AccountById(item.AccountId);
        if (account is null) return null;
        try
        {
            Mouse.OverrideCursor = Cursors.Wait;
            return await _service.Connection(account).GetMessageAsync(item, CancellationToken.None);
        }
        catch (Exception ex)
        {
            MessageBox.Show(_host.Window, "İleti indirilemedi: " + AccountDialog.FriendlyError(ex), "Zenmetix", MessageBoxButton.OK, MessageBoxImage.Warning);
            return null;
        }
        finally { Mouse.OverrideCursor = null; }
    }

    public Task DeleteSelectedAsync()
        => DeleteItemsAsync(MessageList.SelectedItems.OfType<MailItem>().ToList(), _host.Window);

    /// <summary>
    /// Deletes the messages and reports whether every per-account call succeeded. Returns false
    /// without action on an empty list or a declined confirmation.
    /// </summary>
    public async Task<bool> DeleteItemsAsync(List<MailItem> items, Window owner)
    {
        if (items.Count == 0) return false;
        // Confirmation is needed if any message's account has no trash folder, or the message is
        // already in trash.
        bool purge = items.Any(i =>
        {
            string? trash = _service.Cache.FolderPathOfKind(i.AccountId, "trash");
            return trash is null || trash == i.Folder;
        });
        if (purge && MessageBox.Show(owner,
                items.Count == 1
                    ? "Bu posta kalıcı olarak silinecek. Emin misiniz?"
                    : $"{items.Count} posta kalıcı olarak silinecek. Emin misiniz?",
                "Zenmetix", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            return false;

        // Selection state is captured before deletion, because the refresh replaces the list.
        var selectedKeys = MessageList.SelectedItems.OfType<MailItem>().Select(ItemKey).ToHashSet();
        bool wasSelection = items.Any(i => selectedKeys.Contains(ItemKey(i)));
        int index = MessageList.SelectedIndex;

        bool ok = await ForEachAsync(items, (c, list) => c.DeleteAsync(list, CancellationToken.None), "silinemedi");
        // Refresh reloads the list synchronously (plain, non-background), so the counts below
        // already reflect the deletion.
        Refresh();
        // Seçili posta silindiyse sıradaki posta seçilsin; böylece arka arkaya silme akıcı olur.
        if (wasSelection && MessageList.Items.Count > 0 && MessageList.SelectedItems.Count == 0)
        {
            // Example: row 4 of 5 was selected and deleted; 4 rows remain, and Clamp(4, 0, 3)
            // selects the new last row.
            MessageList.SelectedIndex = Math.Clamp(index, 0, MessageList.Items.Count - 1);
            MessageList.ScrollIntoView(MessageList.SelectedItem);
        }

        // Silinenler hemen görünsün diye ilgili hesapların çöp kutusu yeniden eşitlenir.
        foreach (var accountId in items.Select(i => i.AccountId).Distinct())
        {
            var account = _service.AccountById(accountId);
            if (account is null) continue;
            string? trash = _service.Cache.FolderPathOfKind(accountId, "trash");
            if (trash is not null) _ = _service.SyncFolderAsync(account, trash);
        }
        return ok;
    }

    /// <summary>
    /// With `read` null it toggles: if every item is read, target is unread, otherwise read. Only
    /// items whose state differs are sent. Selection-driven calls rebuild only the tree for counts;
    /// calls with explicit items do a full Refresh.
    /// </summary>
    public async Task SetReadAsync(bool? read, List<MailItem>? items = null)
    {
        bool fromList = items is null;
        items ??= MessageList.SelectedItems.OfType<MailItem>().ToList();
        if (items.Count == 0) return;
        bool target = read ?? !items.All(i => i.IsRead);
        var changed = items.Where(i => i.IsRead != target).ToList();
        await ForEachAsync(changed, (c, list) => c.SetSeenAsync(list, target, CancellationToken.None), "güncellenemedi");
        if (fromList) RebuildTree(); else Refresh();
    }

    /// <summary>
    /// Target is flagged unless every item is already flagged; only differing items are sent. With
    /// explicit items, the list is reloaded too.
    /// </summary>
    public async Task ToggleFlagAsync(List<MailItem>? items = null)
    {
        bool fromList = items is null;
        items ??= MessageList.SelectedItems.OfType<MailItem>().ToList();
        if (items.Count == 0) return;
        bool target = !items.All(i => i.IsFlagged);
        await ForEachAsync(items.Where(i => i.IsFlagged != target).ToList(),
            (c, list) => c.SetFlaggedAsync(list, target, CancellationToken.None), "güncellenemedi");
        if (!fromList) ReloadMessages();
        UpdateButtons();
    }

    /// <summary>
    /// Sends one call per account with that account's items; items of unknown accounts are skipped.
    /// The first exception stops the remaining accounts, shows a warning and returns false. An
    /// empty list returns true without touching the cursor.
    /// </summary>
    async Task<bool> ForEachAsync(List<MailItem> items,
        Func<MailConnection, IReadOnlyList<MailItem>, Task> action, string failure)
    {
        if (items.Count == 0) return true;
        Mouse.OverrideCursor = Cursors.Wait;
        try
        {
            foreach (var group in items.GroupBy(i => i.AccountId))
            {
                var account = _service.AccountById(group.Key);
                if (account is not null)
                    await action(_service.Connection(account), [.. group]);
            }
            return true;
        }
        catch (Exception ex)
        {
            MessageBox.Show(_host.Window, "Posta " + failure + ": " + AccountDialog.FriendlyError(ex), "Zenmetix", MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }
        finally { Mouse.OverrideCursor = null; }
    }

    /// <summary>
    /// After syncing everything, the current folder is synced too, unless it is one of the standard
    /// kinds listed.
    /// </summary>
    public async Task RefreshAsync()
    {
        _host.SetStatus("Postalar denetleniyor…");
        await _service.SyncAllAsync();
        if (_folder is var (id, path) && _service.AccountById(id) is { } account && CurrentFolderInfo is { } folder)
            if (folder.Kind is not ("inbox" or "sent" or "drafts" or "trash" or "junk" or "archive"))
                await _service.SyncFolderAsync(account, path);
    }

    /// <summary>
    /// Emails are compared case-insensitively to reject duplicates. After adding, the new account's
    /// node, if present, is expanded and its inbox selected.
    /// </summary>
    public async Task AddAccountAsync()
    {
        var dialog = new AccountDialog(_service.Settings, _service.Cache) { Owner = _host.Window };
        if (dialog.ShowDialog() is not true || dialog.Account is not { } account) return;
        if (_service.Accounts.Any(a => a.Email.Equals(account.Email, StringComparison.OrdinalIgnoreCase)))
        {
            MessageBox.Show(_host.Window, account.Email + " zaten ekli.", "Zenmetix", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        _host.SetStatus(account.Email + " ekleniyor…");
        Mouse.OverrideCursor = Cursors.AppStarting;
        try { await _service.AddAccountAsync(account, dialog.InitialToken); }
        finally { Mouse.OverrideCursor = null; }
        if (FolderTree.Items.OfType<TreeViewItem>().FirstOrDefault(i => ((MailAccount)i.Tag).Id == account.Id) is { } item)
        {
            item.IsExpanded = true;
            if (item.Items.OfType<TreeViewItem>().FirstOrDefault(i => ((MailFolderInfo)i.Tag).Kind == "inbox") is { } inbox)
                inbox.IsSelected = true;
        }
    }

    /// <summary>Tıklanan satırı önce seçili yap ki bağlam menüsü doğru hesaba uygulansın.</summary>
    void FolderTree_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Walks up from the click target to the nearest TreeViewItem, stopping at the TreeView
        // itself.
        for (DependencyObject? d = e.OriginalSource as DependencyObject; d is not null && d is not TreeView;
             d = VisualTreeHelper.GetParent(d))
            if (d is TreeViewItem item) { item.IsSelected = true; item.Focus(); break; }
    }

    /// <summary>
    /// The account of the selected node, whether the node is an account or one of its folders.
    /// </summary>
    MailAccount? SelectedTreeAccount => (FolderTree.SelectedItem as TreeViewItem)?.Tag switch
    {
        MailAccount a => a,
        MailFolderInfo f => _service.AccountById(f.AccountId),
        _ => null,
    };

    /// <summary>
    /// An async void click handler; the update runs after the dialog is confirmed.
    /// </summary>
    async void AccountSettings_Click(object sender, RoutedEventArgs e)
    {
        if (SelectedTreeAccount is not { } account) return;
        var dialog = new AccountDialog(_service.Settings, _service.Cache, account) { Owner = _host.Window };
        if (dialog.ShowDialog() is not true || dialog.Account is not { } updated) return;
        _host.SetStatus(account.Email + " ayarları kaydedildi, eşitleniyor…");
        await _service.UpdateAccountAsync(account, updated, dialog.InitialToken);
    }

    async void RemoveAccount_Click(object sender, RoutedEventArgs e)
    {
        if (SelectedTreeAccount is not { } account) return;
        if (MessageBox.Show(_host.Window, account.Email + " hesabı Zenmetix'dan kaldırılsın mı?\n\n" +
                "Bu bilgisayardaki kopyalar silinir; sunucudaki postalarınıza dokunulmaz.",
                "Hesabı kaldır", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        // Clears the current folder before removal, so the following tree rebuild falls back to
        // the first remaining account's inbox instead of looking for a removed folder.
        if (_folder?.Account == account.Id) _folder = null;
        await _service.RemoveAccountAsync(account);
    }

    void SyncFolder_Click(object sender, RoutedEventArgs e)
    {
        // A folder node syncs just that folder; an account node syncs the whole account, not only
        // its inbox.
        if ((FolderTree.SelectedItem as TreeViewItem)?.Tag is MailFolderInfo folder &&
            _service.AccountById(folder.AccountId) is { } account)
            _ = _service.SyncFolderAsync(account, folder.Path);
        else if ((FolderTree.SelectedItem as TreeViewItem)?.Tag is MailAccount acc)
            _ = _service.SyncAccountAsync(acc, inboxOnly: false);
    }

    void Settings_Click(object sender, RoutedEventArgs e)
    {
        // Settings are saved only when the dialog returns true.
        var dialog = new MailSettingsDialog(_service.Settings, _service.Accounts.ToList()) { Owner = _host.Window };
        if (dialog.ShowDialog() is true)
            _service.SaveSettings();
    }

    /// <summary>Arama sonucundaki postayı gerçek klasöründe (üstelik hesabı kapalıysa önce onu açarak) gösterir.</summary>
    public void Reveal(MailItem item)
    {
        // Makes sure the tree exists before searching it for the account and folder nodes.
        EnsureLoaded();
        var account = FolderTree.Items.OfType<TreeViewItem>()
            .FirstOrDefault(i => ((MailAccount)i.Tag).Id == item.AccountId);
        var folder = account?.Items.OfType<TreeViewItem>()
            .FirstOrDefault(i => ((MailFolderInfo)i.Tag).Path == item.Folder);
        if (folder is not null)
        {
            account!.IsExpanded = true;
            // Selecting the node runs the tree handler, which sets `_folder` to this folder.
            folder.IsSelected = true;
        }
        SearchBox.Text = "";
        ReloadMessages();
        // Matched by UID and folder only; the list shows a single folder, so the account is
        // already fixed.
        if (MessageList.Items.OfType<MailItem>().FirstOrDefault(i => i.Uid == item.Uid && i.Folder == item.Folder) is { } entry)
        {
            MessageList.SelectedItem = entry;
            MessageList.ScrollIntoView(entry);
        }
    }

    /// <summary>
    /// Runs `action` and shows any exception's message in an error box instead of letting it
    /// propagate.
    /// </summary>
    void Run(Action action)
    {
        try { action(); }
        catch (Exception ex) { MessageBox.Show(_host.Window, ex.Message, "Hata", MessageBoxButton.OK, MessageBoxImage.Error); }
    }
}
