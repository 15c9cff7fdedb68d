/*
 * Builds the full-width pages that take over the chat panel's conversation area, chiefly the
 * workspace page: admin-only rename and invite controls, pending invites, a sorted member list
 * with per-member action menus, and group and leave buttons. Page supplies a scrollable body under
 * a back header, ShowWorkspace fills that body and assigns it to _conversation.Content, and
 * BackToConversation restores the open conversation or the empty view. PeopleChecklist and
 * MemberRow are reusable row builders. RunAsync wraps async actions so that account and
 * invalid-operation failures appear in an inline error text or a message box, and the static
 * helpers produce consistently styled inputs, labels, buttons and link rows.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Zenmetix.App.Modules.Chat;

public sealed partial class ChatPanel : Grid
{
    private static readonly CultureInfo Turkish = CultureInfo.GetCultureInfo("tr-TR");
    private static readonly Brush Accent = Frozen(79, 70, 229);
    private static readonly Brush Muted = Frozen(100, 116, 139);
    private static readonly Brush Line = Frozen(226, 232, 240);
    private static readonly Brush Soft = Frozen(245, 247, 255);
    private static readonly Brush Selected = Frozen(238, 235, 255);
    // Çevrimiçi nokta rengi — web ile aynı #16A34A (masaüstünde CSS değişkeni yok).
    private static readonly Brush Online = Frozen(22, 163, 74);
    // Benim mesajımın baloncuğu — web --brand gradyanının baş rengi.
    private static readonly Brush MineBubble = Frozen(79, 70, 229);
    // Okundu tiki — balon gradyanının üzerinde her iki tonda da okunur.
    private static readonly Brush ReadTick = Frozen(147, 197, 253);

    private sealed class ShownBubble
    {
        public required ChatMessage Message;
        public required UIElement Element;
        public bool SameSender;
        public string Extra;
    }

    private static readonly Color[] AvatarColors =
    [
        Color.FromRgb(79, 70, 229), Color.FromRgb(8, 145, 178), Color.FromRgb(219, 39, 119),
        Color.FromRgb(22, 163, 74), Color.FromRgb(234, 88, 12), Color.FromRgb(124, 58, 237),
        Color.FromRgb(37, 99, 235), Color.FromRgb(202, 138, 4),
    ];

    private static readonly Dictionary<string, BitmapSource> Previews = new();
    private static readonly Queue<string> PreviewOrder = new();
    private static readonly Dictionary<(string, int), BitmapImage> Avatars = new();
    private static readonly Queue<(string, int)> AvatarOrder = new();

    /// <summary>
    /// Rebuilds the workspace page from the current workspace data each time it is called and
    /// replaces whatever the conversation area was showing.
    /// </summary>
    private void ShowWorkspace(long id)
    {
        var workspace = _chat.Workspace(id);
        // When the id no longer resolves to a workspace, the page cannot be built, so the view
        // falls back to the conversation or the empty state instead.
        if (workspace == null)
        {
            BackToConversation();
            return;
        }

        var (body, page) = Page(workspace.Name, BackToConversation);
        // One error line is shared by every action on the page: rename, invite, cancel, role
        // change, removal, group and leave. It is added after the admin section, so messages from
        // all of these appear in one place.
        var error = ErrorText();

        // Only admins get the rename, invite and pending-invite controls; other members see just
        // the group button, the member list and the leave button.
        if (workspace.IAmAdmin)
        {
            body.Children.Add(Label("Şirket adı"));
            var nameRow = new DockPanel();
            var name = TextInput(workspace.Name);
            var save = SecondaryButton("Kaydet");
            // In a DockPanel the last child fills the remaining space, so the docked button has to
            // be added before the text box, or the button would take the fill slot.
            nameRow.Children.Add(Docked(save, Dock.Right));
            nameRow.Children.Add(name);
            body.Children.Add(nameRow);

            body.Children.Add(Label("Çalışan davet et"));
            var inviteRow = new DockPanel();
            var email = TextInput("");
            var send = PrimaryButton("Davet gönder");
            // PrimaryButton only has a right margin, so it is replaced here to put an 8-pixel gap
            // between the e-mail field and the button.
            send.Margin = new Thickness(8, 0, 0, 0);
            // The save and send clicks are wired in one place that receives the workspace id and
            // the shared error line.
            WireWorkspaceEdit(id, error, name, save, email, send);
            inviteRow.Children.Add(Docked(send, Dock.Right));
            inviteRow.Children.Add(WithPlaceholder(email, "e-posta adresi"));
            body.Children.Add(inviteRow);
            body.Children.Add(new TextBlock
            {
                Text = "Zenmetix hesabı olan kişi daveti Sohbet'te görür; olmayana Zenmetix'yu indirip bu adresle kayıt olması için e-posta gider.",
                TextWrapping = TextWrapping.Wrap,
                Foreground = Muted,
                FontSize = 12,
                Margin = new Thickness(0, 6, 0, 0),
            });

            if (workspace.Invites.Count > 0)
            {
                body.Children.Add(Label($"Bekleyen davetler ({workspace.Invites.Count})"));
                foreach (var invite in workspace.Invites)
                {
                    var row = new DockPanel { Margin = new Thickness(0, 2, 0, 2) };
                    var cancel = SecondaryButton("İptal");
                    // The foreach variable is fresh on each iteration, so each cancel button's
                    // handler captures its own invite rather than the last one.
                    cancel.Click += (_, _) => CancelInvite(id, invite, error);
                    row.Children.Add(Docked(cancel, Dock.Right));
                    row.Children.Add(new TextBlock { Text = invite.Email, VerticalAlignment = VerticalAlignment.Center });
                    body.Children.Add(row);
                }
            }
        }

        body.Children.Add(error);

        var group = SecondaryButton("Şirket grubu kur…");
        group.HorizontalAlignment = HorizontalAlignment.Left;
        group.Margin = new Thickness(0, 16, 0, 0);
        body.Children.Add(group);

        body.Children.Add(new TextBlock
        {
            Text = $"Çalışanlar ({workspace.Members.Count})",
            FontWeight = FontWeights.SemiBold,
            FontSize = 15,
            Margin = new Thickness(0, 18, 0, 6),
        });

        // Sorts owners first (key 0), then admins (1), then everyone else (2), with ties ordered
        // by name, case-insensitively in the current culture. For example, an admin Zeynep, a
        // member Ali and an owner Can come out as Can, Zeynep, Ali.
        var ordered = workspace.Members
            .OrderBy(m => m.Role switch { "owner" => 0, "admin" => 1, _ => 2 })
            .ThenBy(m => m.Name, StringComparer.CurrentCultureIgnoreCase);
        foreach (var member in ordered)
        {
            var actions = new List<(string, Func<Task>)>();
            // Your own row gets no actions, so MemberRow draws no menu button for it. Admin
            // actions also need the viewer to be an admin and the target not to be the owner, so
            // the owner's row only ever offers "Mesaj gönder".
            if (member.Id != _chat.Me.Id)
                actions.Add(("Mesaj gönder", () => OpenDirectAsync(member)));
            if (workspace.IAmAdmin && member.Id != _chat.Me.Id && member.Role != "owner")
            {
                // The label depends on the member's current role, so the same menu entry either
                // demotes an admin or promotes a regular member.
                actions.Add((member.Role == "admin" ? "Yöneticilikten al" : "Yönetici yap", () => ToggleAdminAsync(id, member, error)));
                actions.Add(("Şirketten çıkar", () => RemoveFromWorkspaceAsync(id, member, error)));
            }
            body.Children.Add(MemberRow(member, actions));
        }

        var leave = SecondaryButton("Şirketten ayrıl");
        leave.Foreground = Brushes.Firebrick;
        leave.HorizontalAlignment = HorizontalAlignment.Left;
        leave.Margin = new Thickness(0, 20, 0, 0);
        // The group and leave clicks are wired together with the workspace object and the same
        // error line.
        WireWorkspaceActions(id, workspace, error, group, leave);
        body.Children.Add(leave);

        _conversation.Content = page;
    }

    private void BackToConversation()
    {
        // A _current of 0 means no conversation is selected. An id whose conversation can no
        // longer be found is treated the same way and leads to the empty view.
        if (_current != 0 && _chat.FindConversation(_current) != null)
        {
            ShowConversation();
            return;
        }
        ShowEmpty();
    }

    /// <summary>
    /// Returns the body for callers to fill and the outer scroll viewer to display. Callers append
    /// their rows after the header, inside a left-aligned column capped at 580 pixels.
    /// </summary>
    private (StackPanel Body, UIElement Page) Page(string title, Action back)
    {
        var body = new StackPanel
        {
            Margin = new Thickness(28, 18, 28, 32),
            MaxWidth = 580,
            HorizontalAlignment = HorizontalAlignment.Left,
        };
        var header = new DockPanel { Margin = new Thickness(0, 0, 0, 12) };
        var backButton = IconButton("\uE72B", "Geri", back);
        backButton.Margin = new Thickness(0, 0, 8, 0);
        header.Children.Add(Docked(backButton, Dock.Left));
        header.Children.Add(new TextBlock
        {
            Text = title,
            FontSize = 20,
            FontWeight = FontWeights.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
        });
        body.Children.Add(header);
        var scroll = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = body };
        return (body, scroll);
    }

    /// <summary>
    /// Returns the checklist view together with a function that reads the checkboxes only when it
    /// is invoked, so the caller gets the selection at submit time. People are de-duplicated by Id,
    /// keeping the first occurrence, and boxes listed in preselected start checked.
    /// </summary>
    private (UIElement View, Func<List<long>> Selected) PeopleChecklist(IEnumerable<ChatMember> people, HashSet<long> preselected)
    {
        var list = people.DistinctBy(p => p.Id).ToList();
        var boxes = new List<(ChatMember Person, CheckBox Box)>();
        var stack = new StackPanel();
        foreach (var person in list)
        {
            var row = new DockPanel();
            row.Children.Add(Docked(Avatar(person.Id, person.Name, 28, _chat.IsOnline(person.Id), person.Picture), Dock.Left));
            var text = new StackPanel { Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
            text.Children.Add(new TextBlock { Text = person.Name });
            text.Children.Add(new TextBlock { Text = person.Email, FontSize = 11.5, Foreground = Muted });
            row.Children.Add(text);
            var box = new CheckBox
            {
                Content = row,
                IsChecked = preselected.Contains(person.Id),
                Margin = new Thickness(4, 3, 4, 3),
                VerticalContentAlignment = VerticalAlignment.Center,
            };
            boxes.Add((person, box));
            stack.Children.Add(box);
        }

        var search = new TextBox { Padding = new Thickness(8, 5, 8, 5), BorderBrush = Line, Margin = new Thickness(0, 0, 0, 6) };
        // The filter only hides rows. A checked person who is filtered out still counts in the
        // selection, because the selector looks at every box whatever its visibility. Names are
        // matched in the current culture, e-mails ordinally, and both ignore case.
        search.TextChanged += (_, _) =>
        {
            var query = search.Text.Trim();
            foreach (var (person, box) in boxes)
            {
                box.Visibility = query.Length == 0
                    || person.Name.Contains(query, StringComparison.CurrentCultureIgnoreCase)
                    || person.Email.Contains(query, StringComparison.OrdinalIgnoreCase)
                    ? Visibility.Visible : Visibility.Collapsed;
            }
        };

        var view = new StackPanel();
        // With nobody to list, a hint is shown instead and the selector always returns a new empty
        // list.
        if (list.Count == 0)
        {
            view.Children.Add(new TextBlock
            {
                Text = "Listede kimse yok. Önce + ile kişi ekleyin ya da şirketinize çalışan davet edin.",
                Foreground = Muted,
                TextWrapping = TextWrapping.Wrap,
            });
            return (view, () => new List<long>());
        }

        // The search box is shown only for more than eight people. Its handler is attached
        // regardless, but with eight or fewer it is never placed in the view.
        if (list.Count > 8)
            view.Children.Add(WithPlaceholder(search, "Ara…"));
        view.Children.Add(new Border
        {
            BorderBrush = Line,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(6),
            Child = new ScrollViewer { MaxHeight = 320, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = stack },
        });
        // IsChecked is a nullable bool, so only an explicit true counts as selected.
        return (view, () => boxes.Where(b => b.Box.IsChecked == true).Select(b => b.Person.Id).ToList());
    }

    /// <summary>
    /// Items docked on the right stack inward: the menu button sits at the far right and the role
    /// badge sits to its left. The avatar is docked left and the name and e-mail text fill the
    /// space between.
    /// </summary>
    private UIElement MemberRow(ChatMember member, List<(string, Func<Task>)> actions)
    {
        var row = new DockPanel { Margin = new Thickness(0, 3, 0, 3) };
        if (actions.Count > 0)
        {
            // The icon button is given a no-op callback. The menu is opened by the Click handler
            // below, because a ContextMenu otherwise opens only on right-click.
            var more = IconButton("\uE712", "İşlemler", () => { });
            more.ContextMenu = new ContextMenu();
            foreach (var (header, action) in actions)
            {
                var item = new MenuItem { Header = header };
                item.Click += async (_, _) => await action();
                more.ContextMenu.Items.Add(item);
            }
            more.Click += (_, _) =>
            {
                // Setting PlacementTarget places the menu relative to the button rather than at
                // the mouse position.
                more.ContextMenu.PlacementTarget = more;
                more.ContextMenu.IsOpen = true;
            };
            row.Children.Add(Docked(more, Dock.Right));
        }

        // Only owners ("Kurucu") and admins ("Yönetici") get a badge; any other role maps to an
        // empty string, which skips the badge.
        var role = member.Role switch { "owner" => "Kurucu", "admin" => "Yönetici", _ => "" };
        if (role.Length > 0)
        {
            row.Children.Add(Docked(new Border
            {
                Background = Soft,
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(8, 2, 8, 2),
                Margin = new Thickness(8, 0, 4, 0),
                VerticalAlignment = VerticalAlignment.Center,
                Child = new TextBlock { Text = role, FontSize = 11.5, Foreground = Accent },
            }, Dock.Right));
        }

        row.Children.Add(Docked(Avatar(member.Id, member.Name, 34, _chat.IsOnline(member.Id), member.Picture), Dock.Left));
        var text = new StackPanel { Margin = new Thickness(10, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
        text.Children.Add(new TextBlock
        {
            Text = member.Id == _chat.Me.Id ? member.Name + " (siz)" : member.Name,
            FontWeight = FontWeights.SemiBold,
            TextTrimming = TextTrimming.CharacterEllipsis,
        });
        text.Children.Add(new TextBlock
        {
            Text = member.Email,
            FontSize = 11.5,
            Foreground = Muted,
            TextTrimming = TextTrimming.CharacterEllipsis,
        });
        row.Children.Add(text);
        return row;
    }

    /// <summary>
    /// Clears any earlier message before running, then returns true on success and false after a
    /// handled failure. Only AccountException and InvalidOperationException are caught; the message
    /// goes into the given error line, or into a warning box owned by this panel's window when no
    /// line is passed.
    /// </summary>
    private async Task<bool> RunAsync(Func<Task> action, TextBlock error = null)
    {
        if (error != null)
            error.Text = "";
        try
        {
            await action();
            return true;
        }
        catch (Exception ex) when (ex is AccountException || ex is InvalidOperationException)
        {
            if (error != null)
                error.Text = ex.Message;
            else
                MessageBox.Show(Window.GetWindow(this), ex.Message, "Zenmetix", MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }
    }

    /// <summary>
    /// Returns true only when the user picks Yes in the question box.
    /// </summary>
    private bool Confirm(string text) =>
        MessageBox.Show(Window.GetWindow(this), text, "Zenmetix", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;

    private static TextBox TextInput(string text = "") =>
        new() { Text = text, Padding = new Thickness(8, 6, 8, 6), BorderBrush = Line };

    private static TextBlock Label(string text) =>
        new() { Text = text, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 14, 0, 6) };

    private static TextBlock ErrorText() =>
        new() { Foreground = Brushes.Firebrick, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) };

    /// <summary>
    /// Both button styles carry an 8-pixel right margin, so buttons placed side by side are spaced
    /// apart without extra setup.
    /// </summary>
    private static Button PrimaryButton(string text) => new()
    {
        Content = text,
        Padding = new Thickness(16, 6, 16, 6),
        Margin = new Thickness(0, 0, 8, 0),
        Background = Accent,
        Foreground = Brushes.White,
        BorderBrush = Accent,
        Cursor = Cursors.Hand,
    };

    private static Button SecondaryButton(string text) => new()
    {
        Content = text,
        Padding = new Thickness(14, 5, 14, 5),
        Margin = new Thickness(0, 0, 8, 0),
        Background = Brushes.White,
        BorderBrush = Line,
        Cursor = Cursors.Hand,
    };

    /// <summary>
    /// Builds a horizontal row of accent-coloured text links; each callback runs when the left
    /// mouse button is released over its link.
    /// </summary>
    private static StackPanel Links(params (string Text, Action OnClick)[] links)
    {
        var panel = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 6, 0, 0) };
        foreach (var (text, onClick) in links)
        {
            var link = new TextBlock
            {
                Text = text,
                Foreground = Accent,
                Cursor = Cursors.Hand,
                Margin = new Thickness(0, 0, 16, 0),
            };
            link.MouseLeftButtonUp += (_, _) => onClick();
            panel.Children.Add(link);
        }
        return panel;
    }
}
