/*
 * Builds the chat panel's message bubbles and shared UI pieces, and sends files picked or pasted
 * by the user. Pasted clipboard content becomes file paths: a screenshot image is first written as
 * a PNG to the temp folder. The paths then go to SendFilesAsync, which hands them to the chat
 * service one at a time. Attachment bubbles register a download record per attachment and either
 * open the local copy or start a download. Static caches keyed by attachment id or avatar URL and
 * size keep decoded images across list rebuilds, evicting the oldest entry once a size limit is
 * reached.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Zenmetix.App.Modules.Chat;

public sealed partial class ChatPanel : Grid
{
    private async Task SendFilesAsync(IEnumerable<string> paths)
    {
        // The peer is captured before the first await, so every file in the batch still goes to
        // the chat that was open when sending began, even if the user switches chats meanwhile.
        var peer = _current;
        // Paths that no longer exist are skipped silently; the rest are sent strictly one after
        // another.
        foreach (var path in paths.Where(File.Exists))
        {
            // A failure on one file shows a warning and the loop carries on with the next file.
            try { await _chat.SendFileAsync(peer, path); }
            catch (Exception e) when (e is InvalidOperationException or IOException or UnauthorizedAccessException)
            {
                MessageBox.Show(Window.GetWindow(this), e.Message, "Zenmetix", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
    }

    // Ekran görüntüsü veya kopyalanmış dosya/görsel yapıştırılınca Slack'teki gibi gönder.
    private bool TryPasteFiles()
    {
        try
        {
            // A copied file list takes priority over image data, since both can be on the
            // clipboard at once.
            if (Clipboard.ContainsFileDropList())
            {
                // The send is not awaited, so the caller learns only that the paste was handled,
                // not whether the upload succeeded.
                _ = SendFilesAsync(Clipboard.GetFileDropList().Cast<string>().ToList());
                return true;
            }
            if (Clipboard.ContainsImage() && Clipboard.GetImage() is { } image)
            {
                // The name is built from the local time down to the second, for example a paste at
                // 14:05:09 gives a file name ending in "14.05.09.png".
                var path = Path.Combine(Path.GetTempPath(), $"Ekran görüntüsü {DateTime.Now:yyyy-MM-dd HH.mm.ss}.png");
                var encoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
                encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(image));
                // The stream is closed before sending starts, so the PNG is fully written and not
                // held open when SendFilesAsync reads it.
                using (var stream = File.Create(path)) encoder.Save(stream);
                _ = SendFilesAsync([path]);
                return true;
            }
        }
        catch (Exception e) when (e is System.Runtime.InteropServices.COMException or IOException) { }
        // Reached when the clipboard has no files or image, or when reading it threw a COM or IO
        // error; false lets the caller fall back to an ordinary text paste.
        return false;
    }

    // -- dosya/görsel baloncuğu ------------------------------------------------

    private UIElement AttachmentBubble(ChatMessage m, bool mine, ChatAttachment a)
    {
        var card = new StackPanel();
        var status = new TextBlock { FontSize = 11.5, Foreground = mine ? Frozen(221, 219, 255) : Muted, TextWrapping = TextWrapping.Wrap, Visibility = Visibility.Collapsed, Margin = new Thickness(0, 4, 0, 0) };
        var progress = new ProgressBar { Height = 4, Minimum = 0, Maximum = 1, Visibility = Visibility.Collapsed, Margin = new Thickness(0, 6, 0, 0) };
        // Registered under the attachment id so the download code can find this bubble's progress
        // bar and status line; rebuilding the bubble replaces the earlier record.
        _downloads[a.Id] = new AttachmentDownload { panel = this, message = m, attachment = a, progress = progress, status = status };
        // The inline image is used only when the attachment is an image and carries a non-empty
        // preview; otherwise it falls back to the generic file row.
        if (a.IsImage && a.Preview is { Length: > 0 })
        {
            var img = new Image { Stretch = Stretch.Uniform, MaxWidth = 280, MaxHeight = 280, Cursor = Cursors.Hand, ToolTip = $"{a.Name} · {ChatFiles.Size(a.Size)} — büyük hali için tıklayın" };
            img.Source = PreviewImage(a);
            // Clicking opens the full local file when it exists on disk, and otherwise starts a
            // download for this message and attachment.
            img.MouseLeftButtonUp += (_, _) => { if (a.LocalFull is { } full && File.Exists(full)) OpenInOs(full); else _ = DownloadAsync(m.Id, a); };
            card.Children.Add(new Border { CornerRadius = new CornerRadius(10), ClipToBounds = true, Child = img });
        }
        else
        {
            var icon = new TextBlock { Text = "\uE8A5", FontFamily = new("Segoe Fluent Icons, Segoe MDL2 Assets"), FontSize = 26, Margin = new Thickness(0, 0, 10, 0), VerticalAlignment = VerticalAlignment.Center, Foreground = mine ? Brushes.White : Accent };
            // The button label reflects whether the file is already local when the bubble is
            // built; the click handler re-checks the file on disk each time.
            var local = IsLocalFile(a.Id);
            var btn = new Button { Content = local ? "Aç" : "İndir", Padding = new Thickness(12, 3, 12, 3), Margin = new Thickness(10, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center, Cursor = Cursors.Hand };
            btn.Click += (_, _) => { if (a.LocalFull is { } full && File.Exists(full)) OpenInOs(full); else _ = DownloadAsync(m.Id, a); };
            var lines = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            lines.Children.Add(new TextBlock { Text = a.Name, FontWeight = FontWeights.SemiBold, Foreground = mine ? Brushes.White : Brushes.Black, TextTrimming = TextTrimming.CharacterEllipsis, MaxWidth = 260 });
            lines.Children.Add(new TextBlock { Text = ChatFiles.Size(a.Size), FontSize = 11.5, Foreground = mine ? Frozen(221, 219, 255) : Muted });
            var row = new DockPanel();
            row.Children.Add(Docked(icon, Dock.Left));
            row.Children.Add(Docked(btn, Dock.Right));
            // Added last so the DockPanel gives the name and size column the space left between
            // the icon and the button.
            row.Children.Add(lines);
            card.Children.Add(row);
        }
        // The progress bar and status line start collapsed and sit below the content, so the
        // download code can reveal them without rearranging the card.
        card.Children.Add(progress);
        card.Children.Add(status);
        if (m.Text.Length > 0) card.Children.Add(new Emoji.Wpf.TextBlock { Text = m.Text, TextWrapping = TextWrapping.Wrap, Foreground = mine ? Brushes.White : Brushes.Black, Margin = new Thickness(0, 6, 0, 0) });
        card.Children.Add(new TextBlock { Text = m.Time.LocalDateTime.ToString("HH:mm"), FontSize = 10.5, Foreground = mine ? Frozen(221, 219, 255) : Muted, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 3, 0, 0) });
        var ctx = new ContextMenu { Items = { new MenuItem { Header = "Klasörde göster" } } };
        // The menu is built with exactly one item just above, so Single() always finds it.
        ctx.Items.OfType<MenuItem>().Single().Click += (_, _) => Locate(m, a);
        return new Border
        {
            Background = mine ? MineBubble : Brushes.White,
            BorderBrush = mine ? MineBubble : Line,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(14),
            Padding = a.IsImage ? new Thickness(5, 5, 9, 4) : new Thickness(12, 9, 12, 6),
            Margin = new Thickness(mine ? 80 : 0, 2, mine ? 0 : 80, 2),
            HorizontalAlignment = mine ? HorizontalAlignment.Right : HorizontalAlignment.Left,
            MaxWidth = 420,
            Child = card,
            ContextMenu = ctx,
        };
    }

    /// <summary>Görüntülü toplantı baloncuğu; Katıl düğmesiyle toplantıya katılınır.</summary>
    private UIElement MeetingBubble(ChatMessage m, bool mine, string url)
    {
        var join = new Button { Content = "Katıl", Padding = new Thickness(18, 5, 18, 5), Margin = new Thickness(0, 8, 0, 0), HorizontalAlignment = HorizontalAlignment.Left, Background = Online, Foreground = Brushes.White, BorderBrush = Online, Cursor = Cursors.Hand };
        join.Click += (_, _) => _ = _chat.JoinMeetingAsync(m, url);
        var content = new StackPanel();
        content.Children.Add(new TextBlock { Text = "\uE714  Görüntülü toplantı", FontFamily = new("Segoe UI, Segoe Fluent Icons, Segoe MDL2 Assets"), FontWeight = FontWeights.SemiBold, FontSize = 14 });
        content.Children.Add(new TextBlock { Text = mine ? "Toplantıyı başlattınız." : "Sizi görüntülü toplantıya çağırıyor.", Foreground = Muted, FontSize = 12.5, Margin = new Thickness(0, 2, 0, 0) });
        // An outcome is shown only on received invitations and only when the stored state differs
        // from "cevaplandi": "cevapsiz" is shown in red as missed, and any other value is shown as
        // declined.
        if (!mine && _chat.CallState(m.Id) is { } outcome && outcome != "cevaplandi")
            content.Children.Add(new TextBlock { Text = outcome == "cevapsiz" ? "Cevapsız arama" : "Reddettiniz", FontWeight = FontWeights.SemiBold, FontSize = 12.5, Margin = new Thickness(0, 4, 0, 0), Foreground = outcome == "cevapsiz" ? new SolidColorBrush(Color.FromRgb(196, 43, 28)) : Muted });
        content.Children.Add(join);
        content.Children.Add(new TextBlock { Text = m.Time.LocalDateTime.ToString("HH:mm"), FontSize = 10.5, Foreground = Muted, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 4, 0, 0) });
        return new Border
        {
            Background = Brushes.White, BorderBrush = Online, BorderThickness = new Thickness(1.5), CornerRadius = new CornerRadius(14),
            Padding = new Thickness(14, 10, 14, 8), Margin = new Thickness(mine ? 80 : 0, 4, mine ? 0 : 80, 4),
            HorizontalAlignment = mine ? HorizontalAlignment.Right : HorizontalAlignment.Left, MinWidth = 240, Child = content,
        };
    }

    // -- ortak --------------------------------------------------------------

    private void UpdatePeerStatus()
    {
        // A _current of 0 means no chat is selected; the typing refresh timer is stopped so it
        // does not keep firing for nothing.
        if (_peerStatus is null || _current == 0 || _detached) { _typingTimer.Stop(); return; } // sohbet seçili değil veya panel ayrılmış

        var typing = _chat.IsTyping(_current);
        // The timer runs only while the peer is typing and the panel is visible, so status
        // refreshes stop once typing ends.
        _typingTimer.IsEnabled = typing && IsVisible; // yalnızca yazıyor göstergesi görünürken tazele
        // Negative ids denote rooms and positive ids direct conversations.
        if (_current < 0)
        {
            // Oda: yazanlar, üye değilse uyarı, değilse üye bilgisi.
            _peerStatus.Text = typing ? TypingText(_current)
                : _chat.Group(_current) is null ? "Üyesi değilsiniz" : GroupMembersText(_current);
            _peerStatus.Foreground = typing ? Online : Muted;
        }
        else
        {
            var online = _chat.IsOnline(_current);
            _peerStatus.Text = typing ? "yazıyor…" : online ? "çevrimiçi" : "çevrimdışı";
            _peerStatus.Foreground = typing || online ? Online : Muted;
        }
    }

    private void Export(ChatPeer peer)
    {
        var save = new Microsoft.Win32.SaveFileDialog { FileName = "Sohbet - " + peer.Name + ".txt", Filter = "Metin dosyası (*.txt)|*.txt" };
        // ShowDialog returns a nullable bool, so only an explicit true writes the file; cancel or
        // close leaves nothing written.
        if (save.ShowDialog(Window.GetWindow(this)) == true)
            File.WriteAllText(save.FileName, _chat.History.Export(peer.Id, id => _chat.MemberName(peer.Id, id)));
    }

    private static string ShortTime(DateTimeOffset time)
    {
        var t = time.LocalDateTime;
        // Today shows a clock time and yesterday a word; for example, on a Friday a message from
        // the Tuesday before shows the Turkish weekday name, while one from eight days earlier
        // shows dd.MM.yyyy.
        if (t.Date == DateTime.Today) return t.ToString("HH:mm");
        if (t.Date == DateTime.Today.AddDays(-1)) return "Dün";
        // The check "> Today - 7" covers the days from two to six days ago.
        return t.Date > DateTime.Today.AddDays(-7) ? t.ToString("dddd", Turkish) : t.ToString("dd.MM.yyyy");
    }

    /// <summary>
    /// Used for day separators, with the same today and yesterday words as ShortTime and the full
    /// Turkish date otherwise.
    /// </summary>
    private static string DayLabel(DateTime day) => day == DateTime.Today ? "Bugün" : day == DateTime.Today.AddDays(-1) ? "Dün" : day.ToString("d MMMM yyyy, dddd", Turkish);

    // Ekteki base64 önizlemeyi bir kez çözüp ek kimliğine göre sınırlı bir önbellekte tut.
    private static BitmapSource? PreviewImage(ChatAttachment a)
    {
        // A cached entry, including one from a failed decode, is returned directly, so each
        // preview is decoded at most once while it stays in the cache.
        if (Previews.TryGetValue(a.Id, out var cached)) return cached;
        BitmapSource? image = null;
        try
        {
            var frame = new BitmapImage();
            frame.BeginInit();
            frame.StreamSource = new MemoryStream(Convert.FromBase64String(a.Preview!));
            // OnLoad decodes the bytes during EndInit, so the image no longer depends on the
            // memory stream afterwards.
            frame.CacheOption = BitmapCacheOption.OnLoad;
            frame.EndInit();
            // Freezing makes the bitmap immutable so the cached instance can be shared by every
            // bubble that shows it.
            frame.Freeze();
            image = frame;
        }
        catch (Exception e) when (e is FormatException or NotSupportedException) { }
        // When the cache is full, the oldest id in insertion order is removed first, giving
        // first-in first-out eviction.
        if (Previews.Count >= PreviewCacheSize && PreviewOrder.TryDequeue(out var oldest)) Previews.Remove(oldest);
        // A failed decode stores null, so bad preview data is not decoded again and the bubble
        // gets no image source.
        Previews[a.Id] = image!;
        PreviewOrder.Enqueue(a.Id);
        return image;
    }

    private static BitmapImage AvatarImage(Uri uri, int pixels)
    {
        // The key pairs the URL with the decode width, so the same picture at two sizes is cached
        // as two entries.
        var key = (uri.AbsoluteUri, pixels);
        if (Avatars.TryGetValue(key, out var cached)) return cached;
        var frame = new BitmapImage();
        frame.BeginInit();
        frame.UriSource = uri;
        // Decoding straight to the requested width keeps memory proportional to the displayed size
        // rather than to the source image.
        frame.DecodePixelWidth = pixels;
        frame.CacheOption = BitmapCacheOption.OnLoad; // bellekle al — dosya kilitlenmesin
        frame.EndInit();
        // İndirilemeyen görsel önbellekte kalmasın; sonraki listelemede yeniden denensin.
        frame.DownloadFailed += (_, _) => Avatars.Remove(key);
        if (Avatars.Count >= AvatarCacheSize && AvatarOrder.TryDequeue(out var oldest)) Avatars.Remove(oldest);
        Avatars[key] = frame;
        AvatarOrder.Enqueue(key);
        return frame;
    }

    private static FrameworkElement Avatar(long id, string name, double size, bool online = false, string? picture = null)
    {
        // Takes the first letter of at most two words, upper-cased with Turkish rules, so "ayşe
        // inan" gives "Aİ"; an empty or all-space name falls back to "?".
        var initials = string.Concat(name.Split(' ', StringSplitOptions.RemoveEmptyEntries).Take(2).Select(w => char.ToUpper(w[0], Turkish)));
        var fallback = new Border
        {
            Width = size, Height = size, CornerRadius = new CornerRadius(size / 2),
            Background = new SolidColorBrush(AvatarColors[Math.Abs(id) % AvatarColors.Length]),
            Child = new TextBlock { Text = initials.Length > 0 ? initials : "?", Foreground = Brushes.White, FontWeight = FontWeights.SemiBold, FontSize = size * 0.38, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center },
        };
        var grid = new Grid { Width = size, Height = size, VerticalAlignment = VerticalAlignment.Center };
        // The initials circle is added first so the picture, when present, is layered on top of
        // it.
        grid.Children.Add(fallback);
        if (picture is { Length: > 0 } && Uri.TryCreate(picture, UriKind.Absolute, out var uri))
        {
            // Satırlar sık yeniden oluştuğundan görsel, boyuta göre önbellekten alınır.
            var image = AvatarImage(uri, (int)(size * 2));
            grid.Children.Add(new Border { Width = size, Height = size, CornerRadius = new CornerRadius(size / 2), Background = new ImageBrush(image) { Stretch = Stretch.UniformToFill } });
        }
        // The online dot is added last so it draws over the avatar's bottom-right corner.
        if (online) grid.Children.Add(new Border { Width = 12, Height = 12, CornerRadius = new CornerRadius(6), Background = Online, BorderBrush = Brushes.White, BorderThickness = new Thickness(2), HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Bottom });
        return grid;
    }

    private static Button IconButton(string glyph, string tip, Action onClick)
    {
        var button = new Button { Content = new TextBlock { Text = glyph, FontFamily = new("Segoe Fluent Icons, Segoe MDL2 Assets"), FontSize = 16 }, ToolTip = tip, Width = 34, Height = 34, Margin = new(4, 0, 0, 0), Background = Brushes.Transparent, BorderThickness = new(0), Cursor = Cursors.Hand };
        button.Click += (_, _) => onClick();
        return button;
    }

    /// <summary>
    /// Returns the same element so it can be docked inline while being added to a DockPanel.
    /// </summary>
    private static T Docked<T>(T element, Dock dock) where T : UIElement { DockPanel.SetDock(element, dock); return element; }

    private static Grid WithPlaceholder(TextBox box, string text) =>
        WithPlaceholder(box, () => box.Text.Length == 0, text);

    // RichTextBox için de aynı — boşluk denetimi dışarıdan verilir.
    private static Grid WithPlaceholder(Control box, Func<bool> isEmpty, string text)
    {
        // The hint ignores hit testing so clicks pass through to the box, and its margin follows
        // the box padding so the text lines up with typed text.
        var hint = new TextBlock { Text = text, Foreground = Muted, IsHitTestVisible = false, TextTrimming = TextTrimming.CharacterEllipsis, FontSize = box.FontSize, Margin = new Thickness(box.Padding.Left + 3, box.Padding.Top + 1, box.Padding.Right + 3, 0), VerticalAlignment = VerticalAlignment.Top };
        // Only text-box controls get the change handler; for any other control the hint keeps its
        // starting visibility.
        if (box is TextBoxBase plain) plain.TextChanged += (_, _) => hint.Visibility = isEmpty() ? Visibility.Visible : Visibility.Collapsed;
        return new Grid { Children = { box, hint } };
    }

    private static bool IsDocumentEmpty(System.Windows.Controls.RichTextBox box) =>
        box.Document.Blocks.All(b => b is Paragraph p && p.Inlines.All(i => i is Run r && string.IsNullOrWhiteSpace(r.Text)));

    private static SolidColorBrush Frozen(byte r, byte g, byte b)
    {
        var brush = new SolidColorBrush(System.Windows.Media.Color.FromRgb(r, g, b));
        // Frozen brushes are immutable, so one instance can be shared by many elements and used
        // off the UI thread.
        brush.Freeze();
        return brush;
    }

    private UIElement InviteRow(PendingInvite invite)
    {
        var content = new StackPanel();
        content.Children.Add(new TextBlock { Text = $"{invite.InvitedBy} sizi {invite.WorkspaceName} şirketine davet etti.", TextWrapping = TextWrapping.Wrap, FontWeight = FontWeights.SemiBold });
        content.Children.Add(new TextBlock { Text = "Katılırsanız şirketteki herkesi listenizde görürsünüz.", TextWrapping = TextWrapping.Wrap, Foreground = Muted, FontSize = 12, Margin = new Thickness(0, 2, 0, 8) });
        var buttons = new StackPanel { Orientation = Orientation.Horizontal };
        var accept = PrimaryButton("Katıl");
        accept.Click += async (_, _) =>
        {
            // Accept failures of any exception type are shown to the user in a warning box.
            try { await _chat.AcceptInviteAsync(invite.Id); }
            catch (Exception e) { MessageBox.Show(Window.GetWindow(this), e.Message, "Zenmetix", MessageBoxButton.OK, MessageBoxImage.Warning); }
        };
        var decline = SecondaryButton("Reddet");
        // Decline failures are swallowed, so the row gives no feedback when declining fails.
        decline.Click += async (_, _) => { try { await _chat.DeclineInviteAsync(invite.Id); } catch { } };
        buttons.Children.Add(accept);
        buttons.Children.Add(decline);
        content.Children.Add(buttons);
        return new Border { Background = Frozen(254, 249, 231), BorderBrush = Frozen(253, 230, 138), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(10), Padding = new Thickness(12, 10, 12, 10), Margin = new Thickness(10, 4, 10, 8), Child = content };
    }
}
