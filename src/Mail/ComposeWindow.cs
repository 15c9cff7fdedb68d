/*
 * Builds the message-writing window in code and turns its contents into a MIME message. The
 * constructor stores the callbacks and calls Prefill, which fills recipients, subject, body, quote
 * and carried attachments from the opening kind and the original message. It then lays out the
 * toolbar, address fields, attachment chips, quote preview and editor. Send and Save draft both go
 * through RunAsync, which takes the selected account, calls Build to assemble the message and
 * hands it to the send or saveDraft callback passed in by the opener. The attachment lists _files
 * and _carried are shared by Prefill, the chips and Build, so a removed chip is left out of the
 * message.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using MimeKit;

namespace Zenmetix.App.Modules.Mail;

/// <summary>
/// Yeni posta, yanıt, tümünü yanıtla, ilet ve taslak düzenleme penceresi: alıcılar, konu,
/// biçimli metin (yapıştırılan resimler satır içi gider), ekler, şablonlar ve imza. Yanıt ve
/// iletmede özgün ileti alıntı olarak eklenir.
/// </summary>
public sealed class ComposeWindow : Window
{
    /// <summary>
    /// Every account offered in the From box; Prefill also uses their addresses to drop the user's
    /// own addresses from reply recipients.
    /// </summary>
    private readonly List<MailAccount> _accounts;
    private readonly MailSettings _settings;
    private readonly ComposeKind _kind;
    private readonly MimeMessage? _original;
    /// <summary>
    /// Callbacks supplied by the opener; the window only builds the message and awaits them with
    /// the account chosen in the From box.
    /// </summary>
    private readonly Func<MailAccount, MimeMessage, Task> _send;
    private readonly Func<MailAccount, MimeMessage, Task> _saveDraft;
    /// <summary>
    /// Shows each account by its Email property; its SelectedItem is the account that RunAsync
    /// passes on.
    /// </summary>
    private readonly ComboBox _fromBox = new() { DisplayMemberPath = "Email", Margin = new Thickness(0, 0, 0, 4) };
    /// <summary>Kime alanı (bir adrese yazarken dışarıdan doldurulur).</summary>
    public readonly TextBox ToBox = new() { Margin = new Thickness(0, 0, 0, 4) };
    private readonly TextBox _ccBox = new() { Margin = new Thickness(0, 0, 0, 4) };
    private readonly TextBox _bccBox = new() { Margin = new Thickness(0, 0, 0, 4) };
    private readonly TextBox _subjectBox = new() { Margin = new Thickness(0, 0, 0, 4) };
    private readonly RichTextBox _editor = new() { AcceptsTab = true, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Padding = new Thickness(4) };
    private readonly WrapPanel _attachmentPanel = new();
    private readonly TextBlock _status = new() { Foreground = Brushes.DimGray, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(10, 0, 0, 0) };
    private readonly List<string> _files = [];
    /// <summary>Attachments taken over from a draft or a forwarded message.</summary>
    private readonly List<MimeEntity> _carried = [];
    /// <summary>
    /// HTML of the quoted original. It stays empty for new messages and drafts, is appended after
    /// the editor's HTML in Build, and is shown as plain text below the editor.
    /// </summary>
    private string _quote = "";

    public ComposeWindow(List<MailAccount> accounts, MailAccount from, MailSettings settings, ComposeKind kind,
        MimeMessage? original, Func<MailAccount, MimeMessage, Task> send, Func<MailAccount, MimeMessage, Task> saveDraft)
    {
        _accounts = accounts;
        _settings = settings;
        _kind = kind;
        _original = original;
        _send = send;
        _saveDraft = saveDraft;
        Width = 820;
        Height = 680;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        _fromBox.ItemsSource = accounts;
        // Picks the instance from the list with the same Id so the ComboBox finds it among its
        // items; if no account matches, the given object itself is selected.
        _fromBox.SelectedItem = accounts.FirstOrDefault(a => a.Id == from.Id) ?? from;
        _editor.Document = new FlowDocument { FontFamily = new FontFamily("Calibri, Segoe UI"), FontSize = 14.67, PagePadding = new Thickness(4) };

        // Prefill must run before the layout below, because the title, the quote preview and the
        // initial focus read the values it sets.
        Prefill(from);
        Title = (_subjectBox.Text.Length > 0 ? _subjectBox.Text : "Yeni posta") + " — Zenmetix";

        var fields = new Grid { Margin = new Thickness(10, 8, 10, 4) };
        fields.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(70) });
        fields.ColumnDefinitions.Add(new ColumnDefinition());
        // Each pair gets its own auto-height row, with the label in column 0 (70 units wide) and
        // the control in column 1; the row index is the count before adding, so rows follow the
        // array order.
        foreach (var (label, box) in new (string, Control)[] { ("Kimden", _fromBox), ("Kime", ToBox), ("Bilgi", _ccBox), ("Gizli", _bccBox), ("Konu", _subjectBox) })
        {
            var row = fields.RowDefinitions.Count;
            fields.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var text = new TextBlock { Text = label, VerticalAlignment = VerticalAlignment.Center, Foreground = Brushes.DimGray };
            Grid.SetRow(text, row);
            Grid.SetRow(box, row);
            Grid.SetColumn(box, 1);
            fields.Children.Add(text);
            fields.Children.Add(box);
        }

        var toolbar = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(10, 8, 10, 0) };
        // The async lambdas run as fire-and-forget click handlers; errors from sending or saving
        // are caught inside RunAsync.
        toolbar.Children.Add(ToolButton("\uE724  Gönder", async () => await SendAsync(), true));
        toolbar.Children.Add(ToolButton("\uE74E  Taslak kaydet", async () => await SaveDraftAsync()));
        toolbar.Children.Add(ToolButton("\uE723  Dosya ekle", AddFiles));
        toolbar.Children.Add(ToolButton("\uEB9F  Resim ekle", AddImage));
        // The template picker appears only when at least one template exists.
        if (settings.Templates.Count > 0)
        {
            var templates = new ComboBox { ItemsSource = settings.Templates, Width = 160, Margin = new Thickness(6, 0, 0, 0), ToolTip = "Şablon ekle" };
            templates.SelectionChanged += (_, _) =>
            {
                if (templates.SelectedItem is not MailTemplate template) return;
                // The template body is inserted as plain text at the caret.
                _editor.CaretPosition.InsertTextInRun(template.Body);
                // Clearing the selection lets the same template be picked again; the
                // SelectionChanged event this raises sees null and returns.
                templates.SelectedItem = null;
            };
            toolbar.Children.Add(templates);
        }
        toolbar.Children.Add(_status);

        // The quote preview is read-only text below the editor and is collapsed when there is
        // nothing quoted.
        var quote = new TextBlock
        {
            Text = _quote.Length > 0 ? MailHtml.ToPlainText(_quote) : "", Foreground = Brushes.Gray, TextWrapping = TextWrapping.Wrap,
            MaxHeight = 140, Margin = new Thickness(10, 4, 10, 8), Visibility = _quote.Length > 0 ? Visibility.Visible : Visibility.Collapsed,
        };
        var attachments = new ScrollViewer { Content = _attachmentPanel, MaxHeight = 70, Margin = new Thickness(10, 0, 10, 4), VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        var editorHost = new Border { BorderBrush = Brushes.LightGray, BorderThickness = new Thickness(1), Margin = new Thickness(10, 0, 10, 4), Child = _editor };
        // Docking follows child order: toolbar, fields and attachments stack from the top, the
        // quote sits at the bottom, and the editor, added last without a dock, fills the remaining
        // space.
        foreach (var (element, dock) in new (UIElement, Dock)[] { (toolbar, Dock.Top), (fields, Dock.Top), (attachments, Dock.Top), (quote, Dock.Bottom) })
            DockPanel.SetDock(element, dock);
        Content = new DockPanel { Children = { toolbar, fields, attachments, quote, editorHost } };
        RenderAttachments();
        // Focus goes to the To box when it is empty, for example for a new message, and to the
        // editor when Prefill or the opener already filled it.
        Loaded += (_, _) => (ToBox.Text.Length == 0 ? ToBox : (UIElement)_editor).Focus();
    }

    /// <summary>
    /// Creates a toolbar button whose text may begin with an icon glyph; the font list is a
    /// fallback chain, so the glyph can come from the icon fonts while the words use the first
    /// font.
    /// </summary>
    private static Button ToolButton(string text, Action click, bool primary = false)
    {
        var button = new Button { Content = text, Padding = new Thickness(10, 4, 10, 4), Margin = new Thickness(0, 0, 6, 0) };
        button.FontFamily = new FontFamily("Segoe UI, Segoe Fluent Icons, Segoe MDL2 Assets");
        if (primary) button.FontWeight = FontWeights.SemiBold;
        button.Click += (_, _) => click();
        return button;
    }

    /// <summary>Alıcılar, konu, gövde ve ekler açılış türüne göre doldurulur.</summary>
    private void Prefill(MailAccount from)
    {
        // The signature goes after two line breaks, so SetText turns it into two empty paragraphs
        // followed by the signature lines.
        var signature = from.Signature.Length > 0 ? "\n\n" + from.Signature : "";
        // Without an original message every kind is treated as new: only the signature is set,
        // with no quote and no carried attachments.
        if (_original is null || _kind == ComposeKind.New)
        {
            SetText(signature);
            return;
        }
        // The user's own addresses, compared without regard to case, so a reply does not go back
        // to the user's own accounts.
        var mine = new HashSet<string>(_accounts.Select(a => a.Email), StringComparer.OrdinalIgnoreCase);
        string Join(IEnumerable<InternetAddress> list) => string.Join("; ", list.OfType<MailboxAddress>()
            .Where(m => !mine.Contains(m.Address)).GroupBy(m => m.Address.ToLowerInvariant()).Select(g => MailHtml.Display(g.First())));
        var subject = _original.Subject ?? "";
        switch (_kind)
        {
            // A draft is restored as saved: recipients unfiltered, the plain body text, and its
            // attachments carried over. It returns early, so no quote or signature is added.
            case ComposeKind.Draft:
                ToBox.Text = string.Join("; ", _original.To.Select(MailHtml.Display));
                _ccBox.Text = string.Join("; ", _original.Cc.Select(MailHtml.Display));
                _bccBox.Text = string.Join("; ", _original.Bcc.Select(MailHtml.Display));
                _subjectBox.Text = subject;
                SetText(MailHtml.TextOf(_original));
                _carried.AddRange(_original.Attachments);
                return;
            case ComposeKind.Forward:
                // The prefix check ignores case. "FWD:" is listed separately because "FW:" does
                // not match its third character. A forward leaves all recipient boxes empty.
                _subjectBox.Text = HasPrefix(subject, "FW:", "İLT:", "FWD:") ? subject : "FW: " + subject;
                _carried.AddRange(_original.Attachments);
                break;
            default:
                _subjectBox.Text = HasPrefix(subject, "RE:", "YNT:") ? subject : "RE: " + subject;
                // Reply-To takes precedence over From when the original has one.
                var replyTo = _original.ReplyTo.Count > 0 ? _original.ReplyTo : _original.From;
                // For a plain reply, if filtering removed every address, the reply address is used
                // unfiltered further down.
                ToBox.Text = Join(replyTo);
                if (_kind == ComposeKind.ReplyAll)
                {
                    // Reply-all sends to the reply address plus the original To list, minus the
                    // user's own addresses and duplicates; if that leaves nobody, as when
                    // answering one's own message, it falls back to the reply address unfiltered.
                    // Cc keeps the filtered original Cc.
                    var to = Join(replyTo.Concat(_original.To));
                    ToBox.Text = to.Length > 0 ? to : string.Join("; ", replyTo.Select(MailHtml.Display));
                    _ccBox.Text = Join(_original.Cc);
                }
                else if (ToBox.Text.Length == 0) ToBox.Text = string.Join("; ", replyTo.Select(MailHtml.Display));
                break;
        }
        // Replies and forwards both get a quote of the original; the flag selects the forward
        // form.
        _quote = MailHtml.Quote(_original, _kind == ComposeKind.Forward);
        SetText(signature);
    }

    private static bool HasPrefix(string subject, params string[] prefixes)
        => prefixes.Any(p => subject.StartsWith(p, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Replaces the whole editor content with one zero-margin paragraph per line after turning CRLF
    /// into LF; an empty string still leaves one empty paragraph.
    /// </summary>
    private void SetText(string text)
    {
        _editor.Document.Blocks.Clear();
        foreach (var line in text.Replace("\r\n", "\n").Split('\n'))
            _editor.Document.Blocks.Add(new Paragraph(new Run(line)) { Margin = new Thickness(0) });
    }

    private void AddFiles()
    {
        var dialog = new OpenFileDialog { Multiselect = true, Title = "Dosya ekle" };
        // ShowDialog returns a nullable bool, so only an explicit OK continues.
        if (dialog.ShowDialog(this) != true) return;
        // Picked paths are appended as they are; picking the same file again adds it a second
        // time.
        _files.AddRange(dialog.FileNames);
        RenderAttachments();
    }

    /// <summary>Resim dosyası gövdeye satır içi eklenir (gönderimde cid: ile bağlanır).</summary>
    private void AddImage()
    {
        var dialog = new OpenFileDialog { Title = "Resim ekle", Filter = "Resimler|*.png;*.jpg;*.jpeg;*.gif;*.bmp" };
        if (dialog.ShowDialog(this) != true) return;
        try
        {
            // The bytes are read once and used both for display and for the message, so later
            // changes to the file do not affect the inserted image.
            var bytes = File.ReadAllBytes(dialog.FileName);
            var extension = Path.GetExtension(dialog.FileName).TrimStart('.').ToLowerInvariant();
            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            bitmap.StreamSource = new MemoryStream(bytes);
            // OnLoad decodes the image during EndInit, so a file that is not a valid image fails
            // here and reaches the catch below.
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.EndInit();
            // The preview is at most 600 wide and never wider than the image itself. The Tag keeps
            // the original bytes, a MIME type derived from the extension (jpg becomes image/jpeg,
            // png becomes image/png) and the file name.
            var image = new Image
            {
                Source = bitmap, Stretch = Stretch.Uniform, MaxWidth = Math.Min(bitmap.PixelWidth, 600),
                Tag = new InlineImage(bytes, "image/" + (extension == "jpg" ? "jpeg" : extension), Path.GetFileName(dialog.FileName)),
            };
            // The constructor inserts the container at the caret, so the created object needs no
            // variable.
            new InlineUIContainer(image, _editor.CaretPosition);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "Resim eklenemedi: " + ex.Message, "Zenmetix", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Rebuilds every chip from the two lists, picked files first and then carried parts; the loops
    /// iterate over copies.
    /// </summary>
    private void RenderAttachments()
    {
        _attachmentPanel.Children.Clear();
        foreach (var file in _files.ToList())
            _attachmentPanel.Children.Add(Chip(Path.GetFileName(file), () => _files.Remove(file)));
        // A carried part that is not a MimePart, or has no file name, is shown as "ek".
        foreach (var entity in _carried.ToList())
            _attachmentPanel.Children.Add(Chip((entity as MimePart)?.FileName ?? "ek", () => _carried.Remove(entity)));
    }

    /// <summary>
    /// Each chip removes its own entry through the captured closure and then redraws the whole
    /// panel.
    /// </summary>
    private Button Chip(string name, Action remove)
    {
        var chip = new Button { Content = name + "  ✕", Padding = new Thickness(8, 2, 8, 2), Margin = new Thickness(0, 0, 6, 4), ToolTip = "Eki kaldır" };
        chip.Click += (_, _) =>
        {
            remove();
            RenderAttachments();
        };
        return chip;
    }

    /// <summary>Pencerenin içeriğinden MIME iletisi kurar.</summary>
    private MimeMessage Build(MailAccount account)
    {
        var message = new MimeMessage();
        // The sender is always the selected account, whatever the original message said.
        message.From.Add(new MailboxAddress(account.DisplayName, account.Email));
        foreach (var (box, list) in new[] { (ToBox, message.To), (_ccBox, message.Cc), (_bccBox, message.Bcc) })
        {
            var text = box.Text.Replace(';', ',').Trim().Trim(',');
            if (text.Length == 0) continue;
            // A parse failure or an entry without @ throws FormatException with the raw box text;
            // RunAsync catches it and shows it, so nothing is sent.
            if (!InternetAddressList.TryParse(text, out var parsed) || parsed.Mailboxes.Any(m => !m.Address.Contains('@')))
                throw new FormatException("Adres geçersiz: " + box.Text);
            list.AddRange(parsed);
        }
        message.Subject = _subjectBox.Text.Trim();
        // Threading headers are set only for replies whose original has a Message-ID: In-Reply-To
        // is that id, and References is the original chain plus that id.
        if (_original is not null && _kind is ComposeKind.Reply or ComposeKind.ReplyAll && _original.MessageId is { } id)
        {
            message.InReplyTo = id;
            foreach (var reference in _original.References) message.References.Add(reference);
            message.References.Add(id);
        }

        var images = new List<InlineImage>();
        // The quote HTML goes after the editor's HTML, and the plain-text body is derived from the
        // combined HTML. The images list is filled only by FromDocument.
        var html = MailHtml.FromDocument(_editor.Document, images) + _quote;
        var builder = new BodyBuilder { HtmlBody = html, TextBody = MailHtml.ToPlainText(html) };
        // Images with the same Content-ID are embedded once.
        foreach (var image in images.DistinctBy(i => i.ContentId))
        {
            var resource = builder.LinkedResources.Add(image.FileName, image.Data, ContentType.Parse(image.MimeType));
            resource.ContentId = image.ContentId;
        }
        // A forward also carries the original's inline images that its quoted body refers to.
        if (_kind == ComposeKind.Forward && _original is not null)
            foreach (var part in _original.BodyParts.OfType<MimePart>().Where(p => !string.IsNullOrEmpty(p.ContentId) && !p.IsAttachment))
                builder.LinkedResources.Add(part);
        // Picked files are read from disk here; a missing file makes the build throw, and the send
        // or save then fails with a message.
        foreach (var file in _files) builder.Attachments.Add(file);
        foreach (var entity in _carried) builder.Attachments.Add(entity);
        message.Body = builder.ToMessageBody();
        return message;
    }

    private async Task SendAsync()
    {
        // At least one of To, Cc or Bcc must be non-blank; otherwise a hint is shown and nothing
        // is built.
        if (ToBox.Text.Trim().Length == 0 && _ccBox.Text.Trim().Length == 0 && _bccBox.Text.Trim().Length == 0)
        {
            _status.Text = "En az bir alıcı yazın.";
            ToBox.Focus();
            return;
        }
        await RunAsync("Gönderiliyor…", "Gönderilemedi", async account =>
        {
            // The window closes only after the callback completes; on failure it stays open with
            // its contents.
            await _send(account, Build(account));
            Close();
        });
    }

    private Task SaveDraftAsync() => RunAsync("Taslak kaydediliyor…", "Taslak kaydedilemedi", async account =>
    {
        await _saveDraft(account, Build(account));
        // Saving a draft keeps the window open and shows the time of the save.
        _status.Text = "Taslak kaydedildi: " + DateTime.Now.ToString("HH:mm");
    });

    private async Task RunAsync(string busy, string failure, Func<MailAccount, Task> action)
    {
        // Without a selected account nothing happens and no message is shown.
        if (_fromBox.SelectedItem is not MailAccount account) return;
        // The window is disabled for the whole operation, which also blocks a second click on
        // Send; the finally block re-enables it on every path.
        IsEnabled = false;
        _status.Text = busy;
        try { await action(account); }
        catch (Exception ex)
        {
            _status.Text = "";
            // On failure the busy text is cleared and the error is shown through FriendlyError.
            MessageBox.Show(this, failure + ": " + AccountDialog.FriendlyError(ex), "Zenmetix", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally { IsEnabled = true; }
    }
}
