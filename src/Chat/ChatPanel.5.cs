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
    private sealed class bfa
    {
        public ChatPanel naf;
        public ChatPeer peer;
        public Button menu;
        public Emoji.Wpf.RichTextBox input;

        internal async void naj(object a, RoutedEventArgs b)
        {
            // Only the local copy is deleted. The prompt tells the user that the other side or
            // other members keep the conversation.
            if (MessageBox.Show(Window.GetWindow(naf),
                    peer.IsGroup
                        ? peer.Name + " grubundaki bütün konuşma sizin cihazlarınızdan silinsin mi? Diğer üyelerdeki konuşma silinmez."
                        : peer.Name + " ile bütün konuşma sizin cihazlarınızdan silinsin mi? Karşı taraftaki konuşma silinmez.",
                    "Zenmetix", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
            {
                await naf._chat.DeleteConversationAsync(peer.Id);
            }
        }

        internal async void nak(object a, RoutedEventArgs b) { await naf.LeaveGroupAsync(peer); }

        internal async void nal(object a, RoutedEventArgs b)
        {
            if (MessageBox.Show(Window.GetWindow(naf), peer.Name + " kişilerinizden çıkarılsın mı? Sohbet geçmişi bu bilgisayarda kalır.", "Zenmetix", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                return;
            try
            {
                await naf._chat.RemoveContactAsync(peer.Id);
            }
            catch (AccountException ex)
            {
                MessageBox.Show(Window.GetWindow(naf), ex.Message, "Zenmetix");
            }
        }

        internal async void nam(object a, RoutedEventArgs b)
        {
            try
            {
                await naf._chat.AddContactAsync(peer.Email);
            }
            catch (AccountException ex)
            {
                MessageBox.Show(Window.GetWindow(naf), ex.Message, "Zenmetix");
            }
        }

        internal void nan(object a, RoutedEventArgs b)
        {
            menu.ContextMenu.PlacementTarget = menu; menu.ContextMenu.IsOpen = true;
        }

        internal void nao() { naf.StartMeetingAsync(peer); }

        internal void nap(object a, System.Windows.Input.MouseButtonEventArgs b) { naf.ShowGroupInfo(peer.Id); }

        /// <summary>
        /// Trailing CR/LF are dropped, so a message that ends in a newline from the RichTextBox is
        /// not sent with blank lines. Text that is only newlines becomes empty.
        /// </summary>
        internal string naq() => (input.Text ?? "").TrimEnd('\r', '\n');

        internal async Task nar()
        {
            var text = naq();
            if (string.IsNullOrWhiteSpace(text)) return;
            // Messages longer than 8000 characters are refused with a message box. The input is
            // left untouched so the user can shorten the text.
            if (text.Length > 8000)
            {
                MessageBox.Show(Window.GetWindow(naf), "Mesaj çok uzun (en fazla 8.000 karakter).", "Zenmetix");
                return;
            }
            // The box is cleared before the send is awaited. A second Enter pressed during a slow
            // send finds it empty and sends nothing.
            input.Text = "";
            await naf._chat.SendAsync(naf._current, text);
        }

        internal async void nas(object a, RoutedEventArgs b) { await nar(); }

        internal async void nat(object a, KeyEventArgs e)
        {
            if (e.Key == Key.Enter && Keyboard.Modifiers == ModifierKeys.None)
            {
                // While the mention popup is open, Enter is left unhandled here so the popup's key
                // handler can insert the highlighted member instead of sending.
                if (naf._mentionPopup?.IsOpen != true) { e.Handled = true; await nar(); }
            }
        }

        internal void nau(object a, TextChangedEventArgs b)
        {
            if (naq().Length > 0) naf._chat.TypingAsync(naf._current);
        }

        internal void nav(object a, Emoji.Wpf.EmojiPickedEventArgs e) { input.CaretPosition.InsertTextInRun(e.Emoji); input.Focus(); }

        internal void naw()
        {
            var dlg = new OpenFileDialog { Title = "Gönderilecek resim ya da dosya", Multiselect = true };
            if (dlg.ShowDialog(Window.GetWindow(naf)) == true) naf.SendFilesAsync(dlg.FileNames);
        }

        internal void nax(object a, KeyEventArgs e)
        {
            if (e.Key == Key.V && Keyboard.Modifiers == ModifierKeys.Control && naf.TryPasteFiles()) e.Handled = true;
        }

        /// <summary>
        /// Both checks are needed. naq can be empty while the document still holds non-text content
        /// such as an emoji image, and that content still counts as input.
        /// </summary>
        internal bool nay() => naq().Length == 0 && IsDocumentEmpty(input);

        internal void naz(object a, DragEventArgs e)
        {
            if (e.Data.GetData(DataFormats.FileDrop) is string[] paths) _ = naf.SendFilesAsync(paths);
        }

        internal bool nba() => input.Focus();
    }

    private sealed class bfd
    {
        public TextBlock status;
        public ChatPanel nbg;
        public ChatAttachment a;
        public ProgressBar progress;
        public ChatMessage m;

        public async Task nbh(bool showFolder = false)
        {
            status.Visibility = Visibility.Collapsed;
            // The progress bar and "İndiriliyor…" status appear only when the file has no local
            // copy yet. An existing copy opens without showing them.
            if (nbg._chat.History.FilePath(a.Id) == null)
            {
                progress.Visibility = Visibility.Visible;
                progress.Value = 0;
                status.Text = "İndiriliyor…";
                status.Visibility = Visibility.Visible;
            }
            try
            {
                var path = await nbg._chat.Files.GetAsync(m, new Progress<double>(p => progress.Value = p));
                progress.Visibility = Visibility.Collapsed;
                status.Visibility = Visibility.Collapsed;
                // Marks the attachment as local. RenderMessages then shows the file card in its
                // "Aç" state.
                nbg._localFiles[a.Id] = true;
                // With showFolder set, Explorer opens with the file selected. Otherwise the file
                // is opened with its associated program through the shell.
                Process.Start(showFolder ? new ProcessStartInfo("explorer.exe", "/select,\"" + path + "\"")
                                         : new ProcessStartInfo(path) { UseShellExecute = true });
                if (!a.IsImage && nbg._messages != null) nbg.RenderMessages(); // dosya kartı "Aç" durumuna geçsin
            }
            catch (Exception ex) when (ex is InvalidOperationException or IOException or Win32Exception)
            {
                progress.Visibility = Visibility.Collapsed;
                status.Text = ex.Message;
                status.Visibility = Visibility.Visible;
            }
        }

        internal void nbi(double p) { progress.Value = p; }

        internal async void nbj(object b, System.Windows.Input.MouseButtonEventArgs c) { await nbh(); }

        internal async void nbk(object b, RoutedEventArgs c) { await nbh(); }

        internal async void nbl(object b, RoutedEventArgs c) { await nbh(showFolder: true); }
    }

    // Eşdeğerleri ChatPanel.cs, .2 ve ChatPanel.Core.cs'te kullanılan sınıflar: derlemeye alınmaz.
#if CHAT_PANEL_VARIANTS
    private sealed class bfj
    {
        public TextBlock hint;
        public Func<bool> isEmpty;
        public Control box;

        internal void nbt() => hint.Visibility = isEmpty() ? Visibility.Visible : Visibility.Collapsed;

        internal void nbu(object a, TextChangedEventArgs b)
        {
            nbt();
            // A second check is queued at Background priority. The document may not have settled
            // when TextChanged fires, and the hint must match its final state.
            box.Dispatcher.BeginInvoke(new Action(nbt), DispatcherPriority.Background);
        }
    }

    private sealed class bfk
    {
        public ChatPanel nbv;
        public PendingInvite invite;

        internal async void nby(object a, RoutedEventArgs b) =>
            await nbv.RunAsync(() => nbv._chat.AcceptInviteAsync(invite.Id));

        internal Task nbz() => nbv._chat.AcceptInviteAsync(invite.Id);

        internal async void nca(object a, RoutedEventArgs b) =>
            await nbv.RunAsync(() => nbv._chat.DeclineInviteAsync(invite.Id));

        internal Task ncb() => nbv._chat.DeclineInviteAsync(invite.Id);
    }

    private sealed class bfn
    {
        public Emoji.Wpf.RichTextBox input;
        public ChatPanel nch;
        public Popup popup;
        public ListBox list;

        internal string? nci()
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

        internal void ncj()
        {
            var token = nci();
            // With no group open, or no token, the list is empty and the popup closes. The current
            // user is left out, and the list is capped at 8 entries.
            var hits = token == null ? new List<ChatMember>() :
                (nch._chat.Group(nch._current)?.Members ?? new List<ChatMember>()).Where(
                    m => m.Id != nch._chat.Me.Id && (token.Length == 0 ||
                         m.Name.Contains(token, StringComparison.CurrentCultureIgnoreCase))).Take(8).ToList();
            if (hits.Count == 0) { popup.IsOpen = false; return; }
            list.ItemsSource = hits;
            list.SelectedIndex = 0;
            popup.IsOpen = true;
        }

        internal void ncl(object a, TextChangedEventArgs b) => ncj();

        internal void ncm(object a, KeyEventArgs e)
        {
            if (!popup.IsOpen) return;
            switch (e.Key)
            {
                case Key.Escape: popup.IsOpen = false; e.Handled = true; break;
                case Key.Enter: case Key.Tab: nck(); e.Handled = true; break;
                case Key.Up: list.SelectedIndex = Math.Max(0, list.SelectedIndex - 1); e.Handled = true; break;
                // Clamped to the last item so Down on the final entry stays put.
                case Key.Down: list.SelectedIndex = Math.Min(list.Items.Count - 1, list.SelectedIndex + 1); e.Handled = true; break;
            }
        }

        internal void nck()
        {
            if (list.SelectedItem is not ChatMember m || nci() is not { } token) return;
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

        internal void ncn(object a, System.Windows.Input.MouseButtonEventArgs b) => nck();
    }

    private sealed class bfp
    {
        public ChatPanel ncq;
        public ContentControl people;
        public Func<List<long>> selected;
        public long? chosen;
        public TextBox name;
        public TextBlock error;
        public Button create;

        internal void ncr(long? ws)
        {
            // For a workspace, the current user is removed from the pool. A workspace id that is
            // not found gives an empty list.
            var pool = ws == null ? ncq._chat.KnownPeople() : (ncq._chat.Workspace(ws.Value)?.Members.Where(
                m => m.Id != ncq._chat.Me.Id).ToList() ?? new List<ChatMember>());
            var (ui, get) = ncq.PeopleChecklist(pool, new HashSet<long>());
            people.Content = ui; selected = get;
        }

        internal bool ncs(ChatMember m) => m.Id != ncq._chat.Me.Id;

        internal async void nct(object a, RoutedEventArgs b)
        {
            if (name.Text.Trim().Length == 0) { error.Text = "Grup adını yazın."; return; }
            // The button stays disabled while the request runs, so a double click cannot create
            // the group twice. It is enabled again whether or not creation succeeded.
            create.IsEnabled = false;
            // key keeps 0 unless CreateGroupAsync finishes. Open is called only when RunAsync
            // reports success.
            long key = 0;
            if (await ncq.RunAsync(async () => key = await ncq._chat.CreateGroupAsync(name.Text.Trim(), selected(), chosen), error))
                ncq.Open(key);
            create.IsEnabled = true;
        }

        internal bool ncu() => name.Focus();
    }

    private sealed class bfq
    {
        public long preset;
        public ComboBox combo;
        public bfp ncv;

        internal bool ncw(WorkspaceInfo w) => w.Id == preset;
        internal void ncx(object a, SelectionChangedEventArgs b) =>
            ncv.ncr(ncv.chosen = (combo.SelectedItem as ComboBoxItem)?.Tag is long t && t > 0 ? t : null);
    }

    private sealed class bfr
    {
        public long key;
        public bfp ncy;

        internal async Task ncz() => key = await ncy.ncq._chat.CreateGroupAsync(ncy.name.Text.Trim(), ncy.selected(), ncy.chosen);
    }
#endif
}
