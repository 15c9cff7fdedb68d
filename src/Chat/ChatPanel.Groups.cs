/*
 * Builds the chat panel's pages and helpers for group and company features: the collapsible
 * company header in the peer list, typing and member summaries, the read-receipt box, @-mention
 * completion, and pages for creating groups and companies, viewing group info, adding members and
 * setting the group picture. Each page is built in code, put into _conversation.Content, and sends
 * its changes through _chat, mostly wrapped in RunAsync. A page usually reopens itself or another
 * page only when RunAsync reports success. Collapse state lives in _chat.History settings, and the
 * current mention target comes from _current.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using ClosedXML.Excel;
using Microsoft.Win32;

namespace Zenmetix.App.Modules.Chat;

public sealed partial class ChatPanel : Grid
{
    /// <summary>Her zaman görünen şirket başlığı: adı + ayarlar dişlisi; tıklanınca katlanır/açılır.</summary>
    private UIElement WorkspaceHeader(WorkspaceInfo workspace)
    {
        // The settings gear is docked right before the text is added, so the name takes the
        // remaining width and its ellipsis trimming applies there.
        var row = new DockPanel { Margin = new Thickness(12, 14, 8, 4) };
        var settings = IconButton("\uE713", "Şirket: çalışanlar, davetler, gruplar", () => ShowWorkspace(workspace.Id));
        settings.Width = settings.Height = 28;
        row.Children.Add(Docked(settings, Dock.Right));
        // The collapsed state is read once here and captured by the click handler. RenderPeers
        // rebuilds the header afterwards, so the captured value is refreshed on every toggle.
        var collapsed = IsCollapsed(workspace.Id);
        row.Children.Add(new TextBlock
        {
            Text = $"{(collapsed ? "▸" : "▾")}  {workspace.Name}  ·  {workspace.Members.Count} kişi",
            FontWeight = FontWeights.SemiBold,
            FontSize = 12.5,
            Foreground = Muted,
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
        });
        // A transparent background makes the whole strip hit-testable, so a click on empty space
        // between the text and the gear still toggles it.
        var strip = new Border
        {
            Background = System.Windows.Media.Brushes.Transparent,
            Cursor = System.Windows.Input.Cursors.Hand,
            Child = row,
            BorderBrush = Line,
            BorderThickness = new Thickness(0, 1, 0, 0),
        };
        strip.MouseLeftButtonUp += (_, e) =>
        {
            // Dişliye yapılan tıklama başlığı katlamaz.
            if (e.OriginalSource is DependencyObject source && IsInside(source, settings)) return;
            // Stores the opposite of the shown state under a per-company key, writing "1" when
            // collapsing and "0" when expanding. IsCollapsed only treats "1" as collapsed, so a
            // missing setting means expanded.
            _chat.History.SetSetting($"kapali-sirket:{workspace.Id}", collapsed ? "0" : "1");
            RenderPeers();
        };
        return strip;
    }

    /// <summary>
    /// Reads the same key that the header's click handler writes. Any value other than "1",
    /// including none, counts as expanded.
    /// </summary>
    private bool IsCollapsed(long workspace) => _chat.History.Setting($"kapali-sirket:{workspace}") == "1";

    /// <summary>Hedef, kapsayan öğenin soyundan mı? (Olay hedefine ağaçta yürür.)</summary>
    private static bool IsInside(DependencyObject element, DependencyObject container)
    {
        // Visuals are walked through their visual parent and everything else through its logical
        // parent. A click on a text Run inside a TextBlock reports the Run, which is not a Visual,
        // so it still reaches the button.
        for (DependencyObject? walk = element; walk is not null;
             walk = walk is System.Windows.Media.Visual or System.Windows.Media.Media3D.Visual3D
                 ? System.Windows.Media.VisualTreeHelper.GetParent(walk)
                 : System.Windows.LogicalTreeHelper.GetParent(walk))
            if (ReferenceEquals(walk, container)) return true;
        return false;
    }

    private string TypingText(long key)
    {
        // Any positive key returns the fixed text without looking up names. Only keys of zero or
        // below go to TypingNames.
        if (key > 0) return "yazıyor…";
        var names = _chat.TypingNames(key);
        // Names are joined only up to two. For example, ["Ali", "Can"] gives "Ali ve Can
        // yazıyor…", and three or more names give the generic text.
        return names.Count switch
        {
            0 => "",
            1 => $"{names[0]} yazıyor…",
            2 => $"{names[0]} ve {names[1]} yazıyor…",
            _ => "birkaç kişi yazıyor…",
        };
    }

    /// <summary>Grup üyelerinin kısa listesi: önce "Siz", sonra en fazla altı ilk ad.</summary>
    private string GroupMembersText(long key)
    {
        var group = _chat.Group(key);
        if (group is null) return "";
        // The current user is excluded here and shown first as "Siz". Only the first
        // space-separated part of each name is kept.
        var others = group.Members.Where(m => m.Id != _chat.Me.Id)
            .Select(m => m.Name.Split(' ')[0]).ToList();
        var shown = new List<string> { "Siz" }.Concat(others.Take(6));
        var text = string.Join(", ", shown);
        // Eight other members give "Siz, " followed by six first names and then " +2".
        return others.Count > 6 ? $"{text} +{others.Count - 6}" : text;
    }

    /// <summary>Kimler okudu: iletiyi okuyanlar ve henüz okumayanlar.</summary>
    private void ShowReaders(ChatMessage message)
    {
        var (read, waiting) = _chat.ReadBy(message);
        // If nobody has read the message, only "Henüz kimse okumadı." is shown, even when the
        // waiting list is not empty. The waiting section appears only alongside at least one
        // reader.
        var lines = (read.Count > 0 ? "Okudu:\n" + string.Join("\n", read.Select(n => "  • " + n)) : "Henüz kimse okumadı.")
            + (waiting.Count > 0 && read.Count > 0 ? "\n\nHenüz okumadı:\n" + string.Join("\n", waiting.Select(n => "  • " + n)) : "");
        System.Windows.MessageBox.Show(Window.GetWindow(this), lines, "Kimler okudu", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
    }

    private async Task LeaveGroupAsync(ChatPeer peer)
    {
        if (System.Windows.MessageBox.Show(Window.GetWindow(this), $"{peer.Name} grubundan ayrılmak istiyor musunuz? Konuşma geçmişi bu bilgisayarda kalır.",
                "Zenmetix", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Question) != System.Windows.MessageBoxResult.Yes) return;
        // The conversation is reopened on the same peer only when RunAsync reports success. If the
        // user declines, nothing is called.
        if (await RunAsync(() => _chat.LeaveGroupAsync(peer.Id))) Open(peer.Id);
    }

    /// <summary>@ ile ad tamamlama: giriş kutusunun üstünde açılan öneri listesi.</summary>
    private void AttachMentions(Emoji.Wpf.RichTextBox input)
    {
        // StaysOpen = false makes WPF close the popup on a click outside it. The popup is also
        // kept in _mentionPopup.
        var popup = new Popup { PlacementTarget = input, Placement = System.Windows.Controls.Primitives.PlacementMode.Top, StaysOpen = false, AllowsTransparency = true };
        var list = new ListBox { MaxHeight = 220, MinWidth = 240, BorderThickness = new Thickness(0), DisplayMemberPath = nameof(ChatMember.Name) };
        popup.Child = new Border { Background = System.Windows.Media.Brushes.White, BorderBrush = Line, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8), Padding = new Thickness(4), Child = list };
        _mentionPopup = popup;
        input.TextChanged += (_, _) =>
        {
            // MentionContext yields a null word when the caret is not in an @-mention, which hides
            // the list. An empty word means a bare "@" and lists everyone.
            var (word, start) = MentionContext(input);
            if (word is null) { popup.IsOpen = false; return; }
            // Candidates come from the current group's members if _current is a group, otherwise
            // from the company's members. If neither exists, the list is empty.
            var all = _chat.Group(_current)?.Members
                ?? _chat.Workspace(_current)?.Members.Cast<ChatMember>().ToList();
            // Matching is a case-insensitive substring match on the full name under the current
            // culture. The current user is excluded and at most six hits are shown.
            var hits = (all ?? []).Where(m => m.Id != _chat.Me.Id
                && (word == "" || m.Name.Contains(word, StringComparison.CurrentCultureIgnoreCase))).Take(6).ToList();
            if (hits.Count == 0) { popup.IsOpen = false; return; }
            list.ItemsSource = hits;
            list.SelectedIndex = 0;
            // The offsets are derived from the mention start and the hit count. For example, start
            // 5 and 3 hits give a horizontal offset of 60 and a vertical offset of -84, lifting
            // the list higher as it grows.
            popup.HorizontalOffset = 20 + start * 8.0;
            popup.VerticalOffset = -12 - hits.Count * 24.0;
            popup.IsOpen = true;
        };
        // PreviewKeyDown runs before the rich text box handles the key. Marking the key Handled
        // keeps arrows, Enter, Tab and Escape from reaching the input while the list is open.
        input.PreviewKeyDown += (_, e) =>
        {
            if (!popup.IsOpen) return;
            // Down stops at the last item and Up stops at index 0, so the selection never leaves
            // the list.
            if (e.Key == System.Windows.Input.Key.Down) { list.SelectedIndex = Math.Min(list.Items.Count - 1, list.SelectedIndex + 1); e.Handled = true; }
            else if (e.Key == System.Windows.Input.Key.Up) { list.SelectedIndex = Math.Max(0, list.SelectedIndex - 1); e.Handled = true; }
            else if (e.Key == System.Windows.Input.Key.Enter || e.Key == System.Windows.Input.Key.Tab)
            {
                if (list.SelectedItem is ChatMember member) InsertMention(member);
                e.Handled = true;
            }
            else if (e.Key == System.Windows.Input.Key.Escape) { popup.IsOpen = false; e.Handled = true; }
        };
        // A mouse click inserts whichever item the click selected, the same as Enter.
        list.MouseLeftButtonUp += (_, _) => { if (list.SelectedItem is ChatMember m) InsertMention(m); };
    }

    private void ShowCreateGroup(long? workspace)
    {
        var (body, page) = Page("Grup kur", BackToConversation);
        var name = TextInput("");
        var error = ErrorText();
        body.Children.Add(Label("Grup adı")); body.Children.Add(name);

        // The member checklist is swapped inside this holder whenever the location changes, so its
        // position on the page stays fixed.
        var people = new ContentControl();
        // Hangi bölüm seçiliyse o listeden toplanır; diğerindeki işaretler yok sayılır.
        Func<List<long>> selected = () => new List<long>();
        // "Nerede" seçimi yalnızca en az bir şirket varsa gösterilir.
        var workspaces = _chat.Directory.Workspaces;
        long? chosen = workspace;
        if (workspaces.Count > 0)
        {
            var whereLabel = Label("Nerede");
            var combo = new ComboBox { Padding = new Thickness(8, 5, 8, 5) };
            combo.Items.Add(new ComboBoxItem { Content = "Kişilerimle (şirket dışı)", Tag = 0L });
            foreach (var w in workspaces) combo.Items.Add(new ComboBoxItem { Content = $"{w.Name} şirketinde (yalnızca çalışanlar)", Tag = w.Id });
            // Item 0 is the non-company option, so a company's index is shifted by one. With no
            // preset, the first item is selected.
            combo.SelectedIndex = workspace is { } preset ? workspaces.FindIndex(w => w.Id == preset) + 1 : 0;
            // The handler is attached after the initial SelectedIndex is set, so that first
            // selection does not trigger render. The explicit render(chosen) call below covers it.
            combo.SelectionChanged += (_, _) =>
            {
                var tag = (long)((ComboBoxItem)combo.SelectedItem).Tag;
                // Tag 0 marks the non-company option and becomes a null location. Any other tag is
                // a company id.
                chosen = tag == 0 ? null : tag;
                render(chosen);
            };
            body.Children.Add(whereLabel);
            body.Children.Add(combo);
        }
        body.Children.Add(Label("Üyeler (en fazla 99 kişi; sonradan da eklenebilir)"));
        render(chosen);
        body.Children.Add(people);
        body.Children.Add(error);
        var create = PrimaryButton("Grubu kur");
        create.IsDefault = true;
        create.Margin = new Thickness(0, 14, 0, 0);
        create.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
        create.Click += async (_, _) =>
        {
            // selected always points at the picker of the checklist built last. Checks made in a
            // list for another location are lost once render replaces it.
            var ids = selected();
            if (ids.Count == 0)
            {
                // The message depends on the chosen location: people for a personal group,
                // employees for a company group.
                error.Text = chosen is null ? "En az bir kişi seçin." : "En az bir çalışan seçin."; return;
            }
            if (await RunAsync(() => _chat.CreateGroupAsync(name.Text, ids, chosen))) Open(0);
        };
        body.Children.Add(create);
        _conversation.Content = page;
        // Focus is queued at Input priority so it runs after the new page has been attached and
        // laid out. Calling Focus directly on an element not yet in the tree would have no effect.
        name.Dispatcher.BeginInvoke(new Func<bool>(name.Focus), System.Windows.Threading.DispatcherPriority.Input);

        // A company location lists that company's members, or none if the company is not found.
        // Otherwise it lists known people. The current user is always excluded and nothing starts
        // checked.
        void render(long? where)
        {
            List<ChatMember> candidates = where is { } id
                ? _chat.Workspace(id)?.Members.ToList<ChatMember>() ?? []
                : _chat.KnownPeople();
            var (list, pick) = PeopleChecklist(candidates.Where(p => p.Id != _chat.Me.Id), new HashSet<long>());
            people.Content = list;
            selected = pick;
        }
    }

    private void ShowGroupInfo(long key)
    {
        var group = _chat.Group(key);
        // If the group no longer exists, the page falls back to the conversation view instead of
        // building an empty page.
        if (group is null) { ShowConversation(); return; }
        // Setting _current makes later mention lookups and navigation target this group.
        _current = key;
        var (body, page) = Page("Grup bilgisi", ShowConversation);
        var error = ErrorText();
        var head = new DockPanel { Margin = new Thickness(0, 4, 0, 8) };
        head.Children.Add(Docked(Avatar(key, group.Name, 72, picture: group.Picture), Dock.Left));
        var stack = new StackPanel { Margin = new Thickness(16, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
        // Admins get an editable name with a save button and picture links. Other members only see
        // the name as text.
        if (group.IAmAdmin)
        {
            var nameEdit = TextInput(group.Name);
            nameEdit.MinWidth = 280;
            var save = SecondaryButton("Kaydet");
            save.Click += async (_, _) => { if (await RunAsync(() => _chat.RenameGroupAsync(key, nameEdit.Text), error)) ShowGroupInfo(key); };
            var nameRow = new DockPanel();
            nameRow.Children.Add(Docked(save, Dock.Right));
            nameRow.Children.Add(nameEdit);
            stack.Children.Add(nameRow);
            stack.Children.Add(Links(("Grup resmi seç…", () => _ = PickGroupPictureAsync(key, error)), ("Resmi kaldır", () => _ = RemoveGroupPictureAsync(key, error))));
        }
        else stack.Children.Add(new TextBlock { Text = group.Name, FontSize = 18, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap });
        // The company line appears only when the group belongs to a company that _chat can still
        // resolve.
        if (group.Workspace is { } workspace && _chat.Workspace(workspace) is { } owner)
            stack.Children.Add(new TextBlock { Text = $"{owner.Name} şirket grubu", Foreground = Muted, Margin = new Thickness(0, 4, 0, 0) });
        head.Children.Add(stack);
        body.Children.Add(head);
        body.Children.Add(error);
        var mute = new CheckBox { Content = "Sessize al (bildirim gelmez; @ile anıldığınızda gelir)", IsChecked = _chat.IsMuted(key), Margin = new Thickness(0, 6, 0, 4) };
        // The peer list is re-rendered after each mute toggle so its state stays in step with the
        // checkbox.
        mute.Click += (_, _) => { _chat.SetMuted(key, mute.IsChecked == true); RenderPeers(); };
        body.Children.Add(mute);

        var memberButtons = new DockPanel { Margin = new Thickness(0, 16, 0, 6) };
        if (group.IAmAdmin)
        {
            var add = SecondaryButton("Üye ekle…");
            add.Click += (_, _) => ShowAddMembers(key);
            memberButtons.Children.Add(Docked(add, Dock.Right));
        }
        memberButtons.Children.Add(new TextBlock { Text = $"Üyeler ({group.Members.Count}/100)", FontWeight = FontWeights.SemiBold, FontSize = 15, VerticalAlignment = VerticalAlignment.Center });
        body.Children.Add(memberButtons);

        // Role göre sıralı: kurucu, yöneticiler, sonra üyeler (eşitlikte ada göre).
        foreach (var member in group.Members.OrderBy(m => m.Role switch { "owner" => 0, "admin" => 1, _ => 2 }).ThenBy(m => m.Name, StringComparer.CurrentCultureIgnoreCase))
        {
            var actions = new List<(string, Func<Task>)>();
            var (open, toggleAdmin, remove) = GroupMemberActions(member, key, error);
            if (member.Id != _chat.Me.Id) actions.Add(("Mesaj gönder", open));
            // The owner and the current user never get admin or remove actions. Those actions
            // appear only when the current user is an admin.
            if (group.IAmAdmin && member.Id != _chat.Me.Id && member.Role != "owner")
            {
                actions.Add((member.Role == "admin" ? "Yöneticilikten al" : "Yönetici yap", toggleAdmin));
                actions.Add(("Gruptan çıkar", remove));
            }
            body.Children.Add(MemberRow(member, actions));
        }
        var leave = SecondaryButton("Gruptan ayrıl");
        leave.Foreground = System.Windows.Media.Brushes.Firebrick;
        leave.Margin = new Thickness(0, 20, 0, 0);
        leave.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
        leave.Click += async (_, _) =>
        {
            if (System.Windows.MessageBox.Show(Window.GetWindow(this), $"\"{group.Name}\" grubundan ayrılmak istiyor musunuz? Konuşma geçmişi bu bilgisayarda kalır.",
                    "Zenmetix", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
            // Unlike LeaveGroupAsync above, a successful leave here opens Open(0) rather than the
            // group itself.
            if (await RunAsync(() => _chat.LeaveGroupAsync(key))) Open(0);
        };
        body.Children.Add(leave);
        _conversation.Content = page;
    }

    private void ShowAddMembers(long key)
    {
        var group = _chat.Group(key);
        if (group is null) return;
        var (body, page) = Page("Üye ekle", () => ShowGroupInfo(key));
        // Current members are collected so the checklist offers only people not yet in the group.
        var existing = group.Members.Select(m => m.Id).ToHashSet();
        // Şirket grubuna yalnızca o şirketin çalışanları eklenebilir; diğerlerinde kişilerim.
        List<ChatMember> candidates = group.Workspace is { } workspace
            ? _chat.Workspace(workspace)?.Members.ToList<ChatMember>() ?? []
            : _chat.KnownPeople();
        body.Children.Add(new TextBlock { Text = group.Workspace is null
            ? "Kişileriniz ve şirket arkadaşlarınız listelenir. Listede olmayan birini eklemek için önce + ile kişi olarak ekleyin."
            : "Şirket grubuna yalnızca şirketin çalışanları eklenebilir.", TextWrapping = TextWrapping.Wrap,
            Foreground = Muted, Margin = new Thickness(0, 0, 0, 10) });
        var (list, selected) = PeopleChecklist(candidates.Where(p => !existing.Contains(p.Id) && p.Id != _chat.Me.Id), new HashSet<long>());
        body.Children.Add(list);
        var error = ErrorText();
        body.Children.Add(error);
        var add = PrimaryButton("Ekle");
        add.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
        add.Margin = new Thickness(0, 14, 0, 0);
        add.Click += async (_, _) =>
        {
            var ids = selected();
            if (ids.Count == 0) { error.Text = "Eklenecek kişileri işaretleyin."; return; }
            // On success the info page is rebuilt from fresh group data. On failure RunAsync
            // reports into the error text and the page stays open.
            if (await RunAsync(() => _chat.AddGroupMembersAsync(key, ids), error)) ShowGroupInfo(key);
        };
        body.Children.Add(add);
        _conversation.Content = page;
    }

    /// <summary>Grup resmi seçilir; gönderilmeden önce küçültülür, küçültülmüş geçici dosya sonra silinir.</summary>
    private async Task PickGroupPictureAsync(long key, System.Windows.Controls.TextBlock error)
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Grup resmi",
            Filter = "Resimler|*.jpg;*.jpeg;*.jfif;*.png;*.gif;*.bmp;*.webp;*.tif;*.tiff|Tüm dosyalar|*.*",
        };
        // Cancelling the dialog returns without any change.
        if (dialog.ShowDialog(Window.GetWindow(this)) != true) return;
        string? small = null;
        // Shrinking runs on the thread pool to keep the UI responsive. Only the listed exception
        // types become the "cannot open" message; any other exception propagates.
        try { small = await Task.Run(() => ChatView.ShrinkPicture(dialog.FileName)); }
        catch (Exception ex) when (ex is IOException or NotSupportedException or FileFormatException or ArgumentException or InvalidOperationException)
        {
            error.Text = "Bu resim açılamadı. JPG ya da PNG bir resim seçin."; return;
        }
        // The finally block deletes the shrunken file whether the upload succeeds, fails or
        // throws.
        try { if (await RunAsync(() => _chat.SetGroupPictureAsync(key, small), error)) ShowGroupInfo(key); }
        finally { File.Delete(small); }
    }

    private async Task RemoveGroupPictureAsync(long key, System.Windows.Controls.TextBlock error)
    {
        // The info page is rebuilt only when the removal succeeds.
        if (await RunAsync(() => _chat.RemoveGroupPictureAsync(key), error)) ShowGroupInfo(key);
    }

    private void ShowCreateWorkspace()
    {
        var (body, page) = Page("Şirket kur", BackToConversation);
        body.Children.Add(new TextBlock
        {
            Text = "Şirketinizi kurun, çalışanlarınızı e-posta adresleriyle davet edin. Katılanlar birbirini kişi eklemeden sohbet listesinde görür; şirket içinde gruplar (Muhasebe, Satış…) kurabilirsiniz.",
            TextWrapping = TextWrapping.Wrap, Foreground = Muted, Margin = new Thickness(0, 0, 0, 12),
        });
        body.Children.Add(Label("Şirket adı"));
        var name = TextInput("");
        body.Children.Add(name);
        var error = ErrorText();
        body.Children.Add(error);
        var create = PrimaryButton("Şirketi kur");
        create.IsDefault = true;
        create.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
        create.Margin = new Thickness(0, 14, 0, 0);
        create.Click += async (_, _) =>
        {
            // The name is trimmed and must keep at least two characters. The same trimmed text is
            // what gets sent.
            if (name.Text.Trim().Length < 2) { error.Text = "Şirket adını yazın."; return; }
            // RunAsync is given a lambda, so the new company's id is passed out through this
            // captured local. ShowWorkspace runs only when the call succeeded.
            long id = 0;
            if (await RunAsync(async () => { id = await _chat.CreateWorkspaceAsync(name.Text.Trim()); }, error))
                ShowWorkspace(id);
        };
        body.Children.Add(create);
        _conversation.Content = page;
        // Like the group page, focus is deferred until the page is in the visual tree.
        name.Dispatcher.BeginInvoke(new Func<bool>(name.Focus), System.Windows.Threading.DispatcherPriority.Input);
    }
}
