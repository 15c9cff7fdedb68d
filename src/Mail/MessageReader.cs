using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using MimeKit;
using Zenmetix.App.Modules.Calendar;
using Zenmetix.App.Modules.Meeting;

namespace Zenmetix.App.Modules.Mail;

/// <summary>
/// Okuma bölmesi: başlık, toplantı daveti kartı, ekler ve WebView2'de ileti gövdesi. Uzak
/// resimler yalnızca izin verildiğinde yüklenir; bağlantılar tarayıcıda, mailto yazma
/// penceresinde açılır.
/// </summary>
public sealed class MessageReader : UserControl
{
    private static readonly Brush Muted = new SolidColorBrush(Color.FromRgb(0x66, 0x66, 0x66));
    private readonly TextBlock _subject = new() { FontSize = 18, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap };
    private readonly TextBlock _from = new() { FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 6, 0, 0) };
    private readonly TextBlock _recipients = new() { Foreground = Muted, TextWrapping = TextWrapping.Wrap };
    private readonly TextBlock _date = new() { Foreground = Muted };
    private readonly Border _invite = new()
    {
        Background = new SolidColorBrush(Color.FromRgb(0xEE, 0xF4, 0xFB)), CornerRadius = new CornerRadius(6),
        Padding = new Thickness(12, 10, 12, 10), Margin = new Thickness(0, 10, 0, 0), Visibility = Visibility.Collapsed,
    };
    private readonly WrapPanel _attachments = new() { Margin = new Thickness(0, 8, 0, 0) };
    private readonly DockPanel _imagesBar = new() { Margin = new Thickness(0, 8, 0, 0), Visibility = Visibility.Collapsed };
    private readonly TextBlock _error = new() { Foreground = Brushes.Firebrick, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(16), Visibility = Visibility.Collapsed };
    private readonly WebView2 _body = new();
    private MailItem? _item;
    private bool _allowRemote;

    public MessageReader()
    {
        var show = new Button { Content = "Resimleri göster", Padding = new Thickness(10, 2, 10, 2) };
        show.Click += async (_, _) =>
        {
            _allowRemote = true;
            _imagesBar.Visibility = Visibility.Collapsed;
            if (Message is not null) await ShowMessageAsync(Message);
        };
        DockPanel.SetDock(show, Dock.Right);
        _imagesBar.Children.Add(show);
        _imagesBar.Children.Add(new TextBlock { Text = "Gizliliğiniz için uzak resimler yüklenmedi.", Foreground = Muted, VerticalAlignment = VerticalAlignment.Center });

        var header = new StackPanel { Margin = new Thickness(16, 12, 16, 8) };
        foreach (var element in new UIElement[] { _subject, _from, _recipients, _date, _invite, _attachments, _imagesBar })
            header.Children.Add(element);
        DockPanel.SetDock(header, Dock.Top);
        DockPanel.SetDock(_error, Dock.Top);
        Content = new DockPanel { Children = { header, _error, _body } };
    }

    /// <summary>Bir bağlantıdaki adrese yeni posta yazılmak istendi.</summary>
    public event EventHandler<string>? ComposeRequested;

    /// <summary>Gösterilen ileti.</summary>
    public MimeMessage? Message { get; private set; }

    /// <summary>İleti indirilirken listeden bilinen başlığı gösterir.</summary>
    public void ShowHeader(MailItem item, bool loadRemoteImages)
    {
        _item = item;
        _allowRemote = loadRemoteImages;
        Message = null;
        _subject.Text = item.DisplaySubject;
        _from.Text = string.IsNullOrWhiteSpace(item.FromName) ? item.FromAddress : $"{item.FromName} <{item.FromAddress}>";
        _recipients.Text = "Kime: " + item.To + (item.Cc.Length > 0 ? "   Bilgi: " + item.Cc : "");
        _date.Text = item.Date.ToLocalTime().ToString("d MMMM yyyy dddd HH:mm", System.Globalization.CultureInfo.GetCultureInfo("tr-TR"));
        _invite.Visibility = _imagesBar.Visibility = _error.Visibility = Visibility.Collapsed;
        _attachments.Children.Clear();
        _body.Visibility = Visibility.Hidden;
    }

    public void ShowError(string text)
    {
        _error.Text = text;
        _error.Visibility = Visibility.Visible;
        _body.Visibility = Visibility.Hidden;
    }

    public async Task ShowMessageAsync(MimeMessage message)
    {
        Message = message;
        _error.Visibility = Visibility.Collapsed;
        if (message.Cc.Count > 0 || message.To.Count > 0)
            _recipients.Text = "Kime: " + string.Join(", ", message.To.Select(MailHtml.Display))
                + (message.Cc.Count > 0 ? "   Bilgi: " + string.Join(", ", message.Cc.Select(MailHtml.Display)) : "");
        ShowAttachments(message);
        ShowInvite(message);
        _imagesBar.Visibility = !_allowRemote && (message.HtmlBody?.Contains("src=\"http", StringComparison.OrdinalIgnoreCase) ?? false)
            ? Visibility.Visible : Visibility.Collapsed;
        try
        {
            _body.Visibility = Visibility.Visible;
            await EnsureBrowserAsync();
            _body.CoreWebView2.NavigateToString(MailHtml.ForDisplay(message));
        }
        catch (Exception ex)
        {
            ShowError("İleti gösterilemedi: " + ex.Message);
        }
    }

    private async Task EnsureBrowserAsync()
    {
        if (_body.CoreWebView2 is not null) return;
        var profile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Zenmetix", "WebView2-Posta");
        await _body.EnsureCoreWebView2Async(await CoreWebView2Environment.CreateAsync(null, profile));
        var core = _body.CoreWebView2;
        core.Settings.AreDevToolsEnabled = false;
        core.Settings.IsScriptEnabled = false;
        core.Settings.AreDefaultContextMenusEnabled = true;
        // Remote images are refused unless allowed: they can tell the sender the mail was opened.
        core.AddWebResourceRequestedFilter("*", CoreWebView2WebResourceContext.Image);
        core.WebResourceRequested += (_, e) =>
        {
            if (!_allowRemote && e.Request.Uri.StartsWith("http", StringComparison.OrdinalIgnoreCase))
                e.Response = core.Environment.CreateWebResourceResponse(null, 403, "Engellendi", "");
        };
        // Links leave the reader: web addresses open in the browser, mailto in the compose window.
        core.NavigationStarting += (_, e) =>
        {
            if (e.Uri.StartsWith("mailto:", StringComparison.OrdinalIgnoreCase))
            {
                e.Cancel = true;
                ComposeRequested?.Invoke(this, Uri.UnescapeDataString(e.Uri[7..].Split('?')[0]));
            }
            else if (e.Uri.StartsWith("http", StringComparison.OrdinalIgnoreCase))
            {
                e.Cancel = true;
                Open(e.Uri);
            }
        };
        core.NewWindowRequested += (_, e) =>
        {
            e.Handled = true;
            if (e.Uri.StartsWith("http", StringComparison.OrdinalIgnoreCase)) Open(e.Uri);
        };
    }

    private static void Open(string target)
    {
        try { Process.Start(new ProcessStartInfo(target) { UseShellExecute = true }); }
        catch (Exception) { }
    }

    private void ShowAttachments(MimeMessage message)
    {
        _attachments.Children.Clear();
        foreach (var part in message.Attachments.OfType<MimePart>().Where(p => p.Content is not null))
        {
            var name = part.FileName ?? "ek";
            var button = new Button { Content = "\uE723  " + name, Padding = new Thickness(8, 3, 8, 3), Margin = new Thickness(0, 0, 6, 6), ToolTip = "Aç" };
            button.Click += (_, _) => OpenAttachment(part, name);
            _attachments.Children.Add(button);
        }
    }

    /// <summary>The attachment is written to a temp folder of its own and opened with its program.</summary>
    private static void OpenAttachment(MimePart part, string name)
    {
        try
        {
            var folder = Path.Combine(Path.GetTempPath(), "Zenmetix", "Ekler", Guid.NewGuid().ToString("N")[..8]);
            Directory.CreateDirectory(folder);
            var file = Path.Combine(folder, string.Concat(name.Split(Path.GetInvalidFileNameChars())));
            using (var stream = File.Create(file)) part.Content.DecodeTo(stream);
            Open(file);
        }
        catch (Exception ex)
        {
            MessageBox.Show("Ek açılamadı: " + ex.Message, "Zenmetix", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>Toplantı daveti kartı: istekte Kabul/Belki/Reddet, yanıt ve iptalde takvime işlenen sonuç.</summary>
    private void ShowInvite(MimeMessage message)
    {
        _invite.Visibility = Visibility.Collapsed;
        var invitation = ICalendar.FromMessage(message);
        if (invitation is null || _item is null) return;
        var e = invitation.Event;
        var text = new TextBlock { TextWrapping = TextWrapping.Wrap };
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 0) };
        var panel = new StackPanel { Children = { text, buttons } };
        var accountId = _item.AccountId;
        switch (invitation.Method)
        {
            case "REQUEST":
                var stored = CalendarService.Shared.FindByUid(e.Uid);
                text.Text = $"Toplantı daveti: {e.Title}\n{ICalendar.WhenText(e)}" + (e.Location.Length > 0 ? "\n" + e.Location : "")
                    + (stored?.MyResponse is { Length: > 0 } answer ? "\nYanıtınız: " + new Attendee { Status = answer }.StatusText : "");
                foreach (var (label, response) in new[] { ("Kabul et", "accepted"), ("Belki", "tentative"), ("Reddet", "declined") })
                {
                    var button = new Button { Content = label, Padding = new Thickness(12, 3, 12, 3), Margin = new Thickness(0, 0, 6, 0) };
                    button.Click += async (_, _) =>
                    {
                        try
                        {
                            await Invitations.RespondAsync(e, response, accountId);
                            var settings = MailService.Shared.Settings;
                            settings.LastMeetingAccountId = accountId;
                            MailStore.SaveSettings(settings);
                            text.Text = $"Toplantı daveti: {e.Title}\n{ICalendar.WhenText(e)}\nYanıtınız: " + new Attendee { Status = response }.StatusText;
                        }
                        catch (Exception ex)
                        {
                            MessageBox.Show(Window.GetWindow(this), "Yanıt gönderilemedi: " + AccountDialog.FriendlyError(ex), "Zenmetix", MessageBoxButton.OK, MessageBoxImage.Warning);
                        }
                    };
                    buttons.Children.Add(button);
                }
                break;
            case "REPLY":
            case "CANCEL":
                if (Invitations.ApplyIncoming(invitation) is not { Length: > 0 } result) return;
                text.Text = (invitation.Method == "REPLY" ? "Toplantı yanıtı: " : "Toplantı iptali: ") + e.Title + "\n" + result;
                break;
            default:
                return;
        }
        if (invitation.Method != "CANCEL" && MeetingLinks.Has(e))
        {
            var join = new Button { Content = "Katıl", Padding = new Thickness(12, 3, 12, 3) };
            join.Click += (_, _) => _ = MeetingLinks.JoinAsync(CalendarService.Shared.FindByUid(e.Uid) ?? e);
            buttons.Children.Add(join);
        }
        _invite.Child = panel;
        _invite.Visibility = Visibility.Visible;
    }
}
