using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Threading;
using System.Linq;
using Microsoft.Win32;

namespace Zenmetix.App.Modules.Chat;

public sealed partial class ChatPanel : Grid
{
    private sealed class ConversationHandlers
    {
        public ChatPanel panel;
        public ChatPeer peer;
        public Button menu;
        public Emoji.Wpf.RichTextBox input;

        internal async void OnDeleteConversation(object sender, RoutedEventArgs e)
        {
            // Only the local copy is deleted. The prompt tells the user that the other side or
            // other members keep the conversation.
            if (MessageBox.Show(Window.GetWindow(panel),
                    peer.IsGroup
                        ? peer.Name + " grubundaki bütün konuşma sizin cihazlarınızdan silinsin mi? Diğer üyelerdeki konuşma silinmez."
                        : peer.Name + " ile bütün konuşma sizin cihazlarınızdan silinsin mi? Karşı taraftaki konuşma silinmez.",
                    "Zenmetix", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
            {
                await panel._chat.DeleteConversationAsync(peer.Id);
            }
        }

        internal async void OnLeaveGroup(object sender, RoutedEventArgs e) { await panel.LeaveGroupAsync(peer); }

        internal async void OnRemoveContact(object sender, RoutedEventArgs e)
        {
            if (MessageBox.Show(Window.GetWindow(panel), peer.Name + " kişilerinizden çıkarılsın mı? Sohbet geçmişi bu bilgisayarda kalır.", "Zenmetix", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                return;
            try
            {
                await panel._chat.RemoveContactAsync(peer.Id);
            }
            catch (AccountException ex)
            {
                MessageBox.Show(Window.GetWindow(panel), ex.Message, "Zenmetix");
            }
        }

        internal async void OnAddContact(object sender, RoutedEventArgs e)
        {
            try
            {
                await panel._chat.AddContactAsync(peer.Email);
            }
            catch (AccountException ex)
            {
                MessageBox.Show(Window.GetWindow(panel), ex.Message, "Zenmetix");
            }
        }

        internal void OnMenuClick(object sender, RoutedEventArgs e)
        {
            menu.ContextMenu.PlacementTarget = menu; menu.ContextMenu.IsOpen = true;
        }

        internal void StartMeeting() { panel.StartMeetingAsync(peer); }

        internal void OnTitleClick(object sender, System.Windows.Input.MouseButtonEventArgs e) { panel.ShowGroupInfo(peer.Id); }

        /// <summary>
        /// Trailing CR/LF are dropped, so a message that ends in a newline from the RichTextBox is
        /// not sent with blank lines. Text that is only newlines becomes empty.
        /// </summary>
        internal string InputText() => (input.Text ?? "").TrimEnd('\r', '\n');

        internal async Task SendAsync()
        {
            var text = InputText();
            if (string.IsNullOrWhiteSpace(text)) return;
            // Messages longer than 8000 characters are refused with a message box. The input is
            // left untouched so the user can shorten the text.
            if (text.Length > 8000)
            {
                MessageBox.Show(Window.GetWindow(panel), "Mesaj çok uzun (en fazla 8.000 karakter).", "Zenmetix");
                return;
            }
            // The box is cleared before the send is awaited. A second Enter pressed during a slow
            // send finds it empty and sends nothing.
            input.Text = "";
            await panel._chat.SendAsync(panel._current, text);
        }

        internal async void OnSendClick(object sender, RoutedEventArgs e) { await SendAsync(); }

        internal async void OnInputKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter && Keyboard.Modifiers == ModifierKeys.None)
            {
                // While the mention popup is open, Enter is left unhandled here so the popup's key
                // handler can insert the highlighted member instead of sending.
                if (panel._mentionPopup?.IsOpen != true) { e.Handled = true; await SendAsync(); }
            }
        }

        internal void OnInputChanged(object sender, TextChangedEventArgs e)
        {
            if (InputText().Length > 0) panel._chat.TypingAsync(panel._current);
        }

        internal void OnEmojiPicked(object sender, Emoji.Wpf.EmojiPickedEventArgs e) { input.CaretPosition.InsertTextInRun(e.Emoji); input.Focus(); }

        internal void PickFiles()
        {
            var dlg = new OpenFileDialog { Title = "Gönderilecek resim ya da dosya", Multiselect = true };
            if (dlg.ShowDialog(Window.GetWindow(panel)) == true) panel.SendFilesAsync(dlg.FileNames);
        }

        internal void OnPasteKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.V && Keyboard.Modifiers == ModifierKeys.Control && panel.TryPasteFiles()) e.Handled = true;
        }

        /// <summary>
        /// Both checks are needed. InputText can be empty while the document still holds non-text content
        /// such as an emoji image, and that content still counts as input.
        /// </summary>
        internal bool IsInputEmpty() => InputText().Length == 0 && IsDocumentEmpty(input);

        internal void OnDrop(object sender, DragEventArgs e)
        {
            if (e.Data.GetData(DataFormats.FileDrop) is string[] paths) _ = panel.SendFilesAsync(paths);
        }

        internal bool FocusInput() => input.Focus();
    }

    private sealed class AttachmentDownload
    {
        public TextBlock status;
        public ChatPanel panel;
        public ChatAttachment attachment;
        public ProgressBar progress;
        public ChatMessage message;

        public async Task DownloadAndOpenAsync(bool showFolder = false)
        {
            status.Visibility = Visibility.Collapsed;
            // The progress bar and "İndiriliyor…" status appear only when the file has no local
            // copy yet. An existing copy opens without showing them.
            if (panel._chat.History.FilePath(attachment.Id) == null)
            {
                progress.Visibility = Visibility.Visible;
                progress.Value = 0;
                status.Text = "İndiriliyor…";
                status.Visibility = Visibility.Visible;
            }
            try
            {
                var path = await panel._chat.Files.GetAsync(message, new Progress<double>(p => progress.Value = p));
                progress.Visibility = Visibility.Collapsed;
                status.Visibility = Visibility.Collapsed;
                // Marks the attachment as local. RenderMessages then shows the file card in its
                // "Aç" state.
                panel._localFiles[attachment.Id] = true;
                // With showFolder set, Explorer opens with the file selected. Otherwise the file
                // is opened with its associated program through the shell.
                Process.Start(showFolder ? new ProcessStartInfo("explorer.exe", "/select,\"" + path + "\"")
                                         : new ProcessStartInfo(path) { UseShellExecute = true });
                if (!attachment.IsImage && panel._messages != null) panel.RenderMessages(); // dosya kartı "Aç" durumuna geçsin
            }
            catch (Exception ex) when (ex is InvalidOperationException or IOException or Win32Exception)
            {
                progress.Visibility = Visibility.Collapsed;
                status.Text = ex.Message;
                status.Visibility = Visibility.Visible;
            }
        }

        internal void ShowProgress(double p) { progress.Value = p; }

        internal async void OnImageClick(object sender, System.Windows.Input.MouseButtonEventArgs e) { await DownloadAndOpenAsync(); }

        internal async void OnOpenClick(object sender, RoutedEventArgs e) { await DownloadAndOpenAsync(); }

        internal async void OnLocateClick(object sender, RoutedEventArgs e) { await DownloadAndOpenAsync(showFolder: true); }
    }

    // Eşdeğerleri ChatPanel.cs, ChatPanel.Groups.cs ve ChatPanel.Core.cs'te kullanılan sınıflar: derlemeye alınmaz.
#if CHAT_PANEL_VARIANTS
    private sealed class PlaceholderHint
    {
        public TextBlock hint;
        public Func<bool> isEmpty;
        public Control box;

        internal void Update() => hint.Visibility = isEmpty() ? Visibility.Visible : Visibility.Collapsed;

        internal void OnTextChanged(object sender, TextChangedEventArgs e)
        {
            Update();
            // A second check is queued at Background priority. The document may not have settled
            // when TextChanged fires, and the hint must match its final state.
            box.Dispatcher.BeginInvoke(new Action(Update), DispatcherPriority.Background);
        }
    }

    private sealed class InviteHandlers
    {
        public ChatPanel panel;
        public PendingInvite invite;

        internal async void OnAccept(object sender, RoutedEventArgs e) =>
            await panel.RunAsync(() => panel._chat.AcceptInviteAsync(invite.Id));

        internal Task AcceptAsync() => panel._chat.AcceptInviteAsync(invite.Id);

        internal async void OnDecline(object sender, RoutedEventArgs e) =>
            await panel.RunAsync(() => panel._chat.DeclineInviteAsync(invite.Id));

        internal Task DeclineAsync() => panel._chat.DeclineInviteAsync(invite.Id);
    }

    private sealed class MentionHandlers
    {
        public Emoji.Wpf.RichTextBox input;
        public ChatPanel panel;
        public Popup popup;
        public ListBox list;

        internal string? MentionToken()
        {
            // Only text in the current run before the caret is searched. An '@' in an earlier run,
            // for example before an emoji, is not seen.
            var text = input.CaretPosition.GetTextInRun(LogicalDirection.Backward);
            int at = text.LastIndexOf('@');
            // The '@' must start the text or follow whitespace, so an address like "a@b" does not
            // open the popup.
            if (at < 0 || (at > 0 && !char.IsWhiteSpace(text[at - 1]))) return null;
            string token = text[(at + 1)..];
            // Tokens over 30 characters or containing a newline end the mention lookup.
            return token.Length <= 30 && !token.Contains('\n') ? token : null;
        }

        internal void UpdatePopup()
        {
            var token = MentionToken();
            // With no group open, or no token, the list is empty and the popup closes. The current
            // user is left out, and the list is capped at 8 entries.
            var hits = token == null ? new List<ChatMember>() :
                (panel._chat.Group(panel._current)?.Members ?? new List<ChatMember>()).Where(
                    m => m.Id != panel._chat.Me.Id && (token.Length == 0 ||
                         m.Name.Contains(token, StringComparison.CurrentCultureIgnoreCase))).Take(8).ToList();
            if (hits.Count == 0) { popup.IsOpen = false; return; }
            list.ItemsSource = hits;
            list.SelectedIndex = 0;
            popup.IsOpen = true;
        }

        internal void OnTextChanged(object sender, TextChangedEventArgs e) => UpdatePopup();

        internal void OnKeyDown(object sender, KeyEventArgs e)
        {
            if (!popup.IsOpen) return;
            switch (e.Key)
            {
                case Key.Escape: popup.IsOpen = false; e.Handled = true; break;
                case Key.Enter: case Key.Tab: InsertSelected(); e.Handled = true; break;
                case Key.Up: list.SelectedIndex = Math.Max(0, list.SelectedIndex - 1); e.Handled = true; break;
                // Clamped to the last item so Down on the final entry stays put.
                case Key.Down: list.SelectedIndex = Math.Min(list.Items.Count - 1, list.SelectedIndex + 1); e.Handled = true; break;
            }
        }

        internal void InsertSelected()
        {
            if (list.SelectedItem is not ChatMember m || MentionToken() is not { } token) return;
            // Steps back over the token plus the '@' itself. For "@ay" that is 3 positions, so the
            // typed text is replaced by "@Name ".
            var start = input.CaretPosition.GetPositionAtOffset(-(token.Length + 1));
            // The offset can fall outside the document. In that case nothing is inserted.
            if (start == null) return;
            var range = new TextRange(start, input.CaretPosition) { Text = "@" + m.Name + " " };
            input.CaretPosition = range.End;
            popup.IsOpen = false;
            input.Focus();
        }

        internal void OnListClick(object sender, System.Windows.Input.MouseButtonEventArgs e) => InsertSelected();
    }

    private sealed class CreateGroupForm
    {
        public ChatPanel panel;
        public ContentControl people;
        public Func<List<long>> selected;
        public long? chosen;
        public TextBox name;
        public TextBlock error;
        public Button create;

        internal void ShowPeople(long? ws)
        {
            // For a workspace, the current user is removed from the pool. A workspace id that is
            // not found gives an empty list.
            var pool = ws == null ? panel._chat.KnownPeople() : (panel._chat.Workspace(ws.Value)?.Members.Where(
                m => m.Id != panel._chat.Me.Id).ToList() ?? new List<ChatMember>());
            var (ui, get) = panel.PeopleChecklist(pool, new HashSet<long>());
            people.Content = ui; selected = get;
        }

        internal bool IsNotMe(ChatMember member) => member.Id != panel._chat.Me.Id;

        internal async void OnCreateClick(object sender, RoutedEventArgs e)
        {
            if (name.Text.Trim().Length == 0) { error.Text = "Grup adını yazın."; return; }
            // The button stays disabled while the request runs, so a double click cannot create
            // the group twice. It is enabled again whether or not creation succeeded.
            create.IsEnabled = false;
            // key keeps 0 unless CreateGroupAsync finishes. Open is called only when RunAsync
            // reports success.
            long key = 0;
            if (await panel.RunAsync(async () => key = await panel._chat.CreateGroupAsync(name.Text.Trim(), selected(), chosen), error))
                panel.Open(key);
            create.IsEnabled = true;
        }

        internal bool FocusName() => name.Focus();
    }

    private sealed class WorkspaceChoice
    {
        public long preset;
        public ComboBox combo;
        public CreateGroupForm form;

        internal bool IsPreset(WorkspaceInfo w) => w.Id == preset;
        internal void OnSelectionChanged(object sender, SelectionChangedEventArgs e) =>
            form.ShowPeople(form.chosen = (combo.SelectedItem as ComboBoxItem)?.Tag is long t && t > 0 ? t : null);
    }

    private sealed class CreateGroupRequest
    {
        public long key;
        public CreateGroupForm form;

        internal async Task CreateAsync() => key = await form.panel._chat.CreateGroupAsync(form.name.Text.Trim(), form.selected(), form.chosen);
    }
#endif
}
