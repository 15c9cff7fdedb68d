using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace Zenmetix.App.Modules.Chat;

public sealed partial class ChatPanel : Grid
{
    // ── Grup bilgisi ──────────────────────────────────────────────────
    // ChatPanel.Groups.cs bu düğmeleri kendisi bağlar: derlemeye alınmaz.
#if CHAT_PANEL_VARIANTS
    private void WireGroupLeave(Button leave, long key)
    {
        leave.Click += async (_, _) => await LeaveGroupAsync(_chat.FindConversation(key));
    }

    private void WireGroupRename(Button save, TextBox name, long key, TextBlock error)
    {
        save.Click += async (_, _) =>
        {
            // A blank or whitespace-only name is ignored without calling the service; the trimmed
            // text is what gets saved.
            if (name.Text.Trim().Length > 0
                && await RunAsync(() => _chat.RenameGroupAsync(key, name.Text.Trim()), error))
                ShowGroupInfo(key);
        };
    }
#endif

    // Grup üyesi satırının eylemleri: profil, yöneticilik, gruptan çıkarma.
    private (Func<Task> Open, Func<Task> ToggleAdmin, Func<Task> Remove) GroupMemberActions(ChatMember member, long key, TextBlock error) =>
    (
        () =>
        {
            Open(member.Id);
            return Task.CompletedTask;
        },
        async () =>
        {
            // Toggles from the role captured when the row was built: any role other than "admin"
            // grants admin, "admin" revokes it.
            if (await RunAsync(() => _chat.SetGroupAdminAsync(key, member.Id, member.Role != "admin"), error))
                ShowGroupInfo(key);
        },
        async () =>
        {
            if (Confirm(member.Name + " gruptan çıkarılsın mı?")
                && await RunAsync(() => _chat.RemoveGroupMemberAsync(key, member.Id), error))
                ShowGroupInfo(key);
        }
    );

    // ── Şirket bilgisi ────────────────────────────────────────────────
    private void WireWorkspaceActions(long id, WorkspaceInfo workspace, TextBlock error, Button createGroup, Button leave)
    {
        createGroup.Click += (_, _) => ShowCreateGroup(id);
        leave.Click += async (_, _) =>
        {
            if (Confirm(workspace.Name + " şirketinden ayrılmak istiyor musunuz? Şirketin gruplarından da çıkarsınız; konuşma geçmişi bu bilgisayarda kalır.")
                && await RunAsync(() => _chat.LeaveWorkspaceAsync(id), error))
                BackToConversation();
        };
    }

    private void WireWorkspaceEdit(long id, TextBlock error, TextBox name, Button rename, TextBox email, Button send)
    {
        rename.Click += async (_, _) =>
        {
            // Unlike group rename, an empty workspace name is passed through, so rejecting it is
            // left to RenameWorkspaceAsync and RunAsync.
            if (await RunAsync(() => _chat.RenameWorkspaceAsync(id, name.Text.Trim()), error))
                ShowWorkspace(id);
        };
        send.Click += async (_, _) =>
        {
            var address = email.Text.Trim();
            // An empty address after trimming sends nothing and leaves the button enabled.
            if (address.Length == 0) return;
            bool mailed = true;
            // The send button stays disabled for the whole await so a second click cannot start a
            // duplicate invite for the same address; it is re-enabled whether RunAsync succeeded
            // or not.
            send.IsEnabled = false;
            // mailed starts true so the warning below shows only when InviteAsync actually
            // returned false; if RunAsync fails before assigning it, no mail warning is shown on
            // top of the error.
            if (await RunAsync(async () => mailed = await _chat.InviteAsync(id, address), error))
            {
                // The workspace view is rebuilt before the message box so the new pending invite
                // is already listed while the user reads the warning.
                ShowWorkspace(id);
                if (!mailed)
                    MessageBox.Show(Window.GetWindow(this),
                        $"Davet kaydedildi ama {address} adresine e-posta gönderilemedi. Kişi Zenmetix'da bu adresle oturum açınca daveti görür.",
                        "Zenmetix");
            }
            send.IsEnabled = true;
        };
    }

    // Bekleyen davetin "İptal" düğmesi.
    private RoutedEventHandler CancelInviteHandler(long id, WorkspaceInviteInfo invite, TextBlock error) =>
        async (_, _) =>
        {
            if (await RunAsync(() => _chat.CancelInviteAsync(id, invite.Id), error))
                ShowWorkspace(id);
        };

    // Şirket üyesi satırının eylemleri: profil, yöneticilik, şirketten çıkarma.
    private (Func<Task> Open, Func<Task> ToggleAdmin, Func<Task> Remove) WorkspaceMemberActions(ChatMember member, long id, TextBlock error) =>
    (
        () =>
        {
            Open(member.Id);
            return Task.CompletedTask;
        },
        async () =>
        {
            if (await RunAsync(() => _chat.SetWorkspaceAdminAsync(id, member.Id, member.Role != "admin"), error))
                ShowWorkspace(id);
        },
        async () =>
        {
            if (Confirm(member.Name + " şirketten (ve şirketin gruplarından) çıkarılsın mı?")
                && await RunAsync(() => _chat.RemoveWorkspaceMemberAsync(id, member.Id), error))
                ShowWorkspace(id);
        }
    );

    // ── Konuşma menüsü ────────────────────────────────────────────────
    private void WireConversationMenu(ChatPeer peer, MenuItem groupInfo, MenuItem mute, MenuItem export)
    {
        groupInfo.Click += (_, _) => ShowGroupInfo(peer.Id);
        mute.Click += (_, _) =>
        {
            // Mute flips the current stored state, then the conversation is redrawn to reflect it.
            _chat.SetMuted(peer.Id, !_chat.IsMuted(peer.Id));
            ShowConversation();
        };
        export.Click += (_, _) => Export(peer);
    }

    // ── Konuşmalarım araması: ad ya da e-posta; üyelerde kendimiz hariç ─
    private (IEnumerable<ChatPeer> Peers, Func<ChatMember, bool> IsMatchingMember) ConversationMatches(string filter)
    {
        // An empty filter matches everyone. Names compare with the current culture, e-mails
        // ordinally, both ignoring case.
        bool Match(string name, string email) =>
            filter.Length == 0 || name.Contains(filter, StringComparison.CurrentCultureIgnoreCase) || email.Contains(filter, StringComparison.OrdinalIgnoreCase);
        return (_chat.Conversations().Where(p => Match(p.Name, p.Email)),
            m => m.Id != _chat.Me.Id && Match(m.Name, m.Email));
    }
}
