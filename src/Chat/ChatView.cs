/*
 * Runs the account flow of the chat tab (sign-in, registration, email verification, password reset
 * and an account page with devices, profile picture, rename and password change), then hosts the
 * chat panel once an account is present. Every screen is built in code and swapped into the single
 * `_host` slot. Each action runs through `RunAsync`, which locks its button and shows
 * `AccountException` messages under the form. `_pendingEmail` carries the address from the login,
 * register and forgot screens to the verify and reset screens. `_panel` and `_panelChat` keep one
 * chat panel alive across visits to the account page.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Microsoft.Win32;

namespace Zenmetix.App.Modules.Chat;

// Sohbet modülü görünümü: hesap bu sekmeden açılır (e-posta + şifre, doğrulama, şifre
// sıfırlama). Giriş yapılmışsa sohbet paneli gösterilir; sohbet servisi dışarıdan başlatılır.
public sealed class ChatView : UserControl
{
    /// <summary>
    /// Holds the session and current account; every server call on these screens goes through it.
    /// </summary>
    private readonly AccountClient _client;
    /// <summary>
    /// Called with the signed-in account each time the chat is entered; if it returns the same
    /// service instance as before, the cached panel is reused.
    /// </summary>
    private readonly Func<AccountInfo, Task<ChatService>> _startChat;
    /// <summary>
    /// Awaited on logout before the panel is detached and the session is ended.
    /// </summary>
    private readonly Func<Task> _stopChat;
    /// <summary>
    /// The one content slot; every Show method replaces its content, so only one screen exists at a
    /// time.
    /// </summary>
    private readonly ContentControl _host = new();

    /// <summary>
    /// Guards `StartAsync` so that later Loaded events do nothing; the retry button clears it to
    /// run the check again.
    /// </summary>
    private bool _started;
    /// <summary>
    /// `_panel` was built for `_panelChat`; the pair is replaced together in `EnterChatAsync` and
    /// cleared together on logout.
    /// </summary>
    private ChatPanel? _panel;
    private ChatService? _panelChat;

    // Doğrulama ve şifre sıfırlama adımlarında kullanılan, en son yazılan e-posta.
    private string _pendingEmail = "";

    public ChatView(
        AccountClient client,
        Func<AccountInfo, Task<ChatService>> startChat,
        Func<Task> stopChat)
    {
        _client = client;
        _startChat = startChat;
        _stopChat = stopChat;

        // The brush is frozen by `Frozen`, so it can be shared and never changes.
        Background = Frozen(245, 247, 255);
        Content = _host;

        // Loaded can fire again when the control is re-added to a window; `_started` makes only
        // the first run do work.
        Loaded += async (_, _) => await StartAsync();
    }

    /// <summary>Aktif sohbet paneli; hesap ekranındayken boştur.</summary>
    public ChatPanel? Panel { get; private set; }

    // -------------------------------------------------------------- Giriş ve açılış

    private async Task EnterChatAsync()
    {
        // Without an account there is nothing to start the chat with, so the login screen is shown
        // instead.
        var account = _client.Account;
        if (account is null)
        {
            ShowLogin();
            return;
        }

        // The delegate may hand back the service it returned last time; the reference check below
        // relies on that to keep the panel.
        var chat = await _startChat(account);

        // A new panel is built only when none exists or the service changed, and the old one is
        // detached first. The `me` callback prefers the client's current account and falls back to
        // the service's own user when the client has none.
        if (_panel is null || !ReferenceEquals(_panelChat, chat))
        {
            _panel?.Detach();
            _panel = new ChatPanel(chat, onAccount: () => _ = ShowAccountAsync(), me: () => _client.Account ?? chat.Me);
            _panelChat = chat;
        }
        // Runs for a reused panel too, so a name or picture changed on the account page shows up
        // when returning to the chat.
        _panel.RefreshMe();
        // `Panel` is public and is set only here, after the panel is in place; the account page
        // clears it.
        Panel = _panel;
        _host.Content = _panel;
    }

    private async Task StartAsync()
    {
        if (_started) return;
        _started = true;

        // With no stored session, the login screen is shown without any request.
        if (!_client.HasSession)
        {
            ShowLogin();
            return;
        }

        // A placeholder card stays up while the session refresh is awaited.
        _host.Content = Card("Zenmetix Hesabı", "Oturum denetleniyor…", Array.Empty<UIElement>());
        try
        {
            // A null result from the refresh falls through to the login screen, the same as an
            // expired session.
            if (await _client.RefreshAsync() is not null)
            {
                await EnterChatAsync();
                return;
            }
        }
        catch (AccountException ex) when (ex.Status == 0)
        {
            // A status of 0 is handled apart from other account errors: the session is kept and a
            // retry card is shown. Its button clears `_started` so that `StartAsync` runs the
            // whole check again.
            _host.Content = Card("Zenmetix Hesabı", ex.Message, new[]
            {
                Button("Yeniden dene", async () => { _started = false; await StartAsync(); }, primary: true),
            });
            return;
        }
        catch (AccountException)
        {
            // Oturum artık geçersiz: giriş ekranı.
        }
        // Reached when the refresh returned null or failed with a status other than 0.
        ShowLogin();
    }

    // -------------------------------------------------------------- Ekranlar

    private void ShowLogin(string? email = null, string? info = null)
    {
        // An email passed in wins; otherwise the last address typed on any screen is prefilled.
        var emailBox = Input(email ?? _pendingEmail);
        var password = new PasswordBox { Padding = new Thickness(8, 6, 8, 6), FontSize = 14 };
        var error = ErrorText();
        if (info is not null) error.Text = info;
        // An info message, such as the one shown after logout, uses the muted colour instead of
        // the error red.
        error.Foreground = info is null ? ErrorBrush : Muted;

        // Declared before assignment so the click lambda can pass its own button to `RunAsync`;
        // the lambda only runs on click, after `login` is set.
        Button? login = null;
        login = Button("Giriş yap", async () => await RunAsync(login!, error, async () =>
        {
            // Stored before the call, so the verify screen has the address if the server reports
            // that verification is needed.
            _pendingEmail = emailBox.Text.Trim();
            try
            {
                await _client.LoginAsync(_pendingEmail, password.Password);
                await EnterChatAsync();
            }
            catch (AccountException ex) when (ex.State == "dogrulama_gerekli")
            {
                // Only the `dogrulama_gerekli` state leads to the verify screen; any other account
                // error is shown by `RunAsync` under the form.
                ShowVerify("E-posta adresiniz henüz doğrulanmamış. Size yeni bir kod gönderdik.");
            }
        }), primary: true);

        // Enter in the password box raises the button's Click, and it is ignored while a login
        // call is running and the button is disabled.
        password.KeyDown += (_, e) => { if (e.Key == Key.Enter && login.IsEnabled) login.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent)); };

        _host.Content = Card("Zenmetix Hesabı", "Sohbet için Zenmetix hesabınızla giriş yapın. Aynı hesap ileride Zenmetix'nun mobil uygulamasında da geçerli olacak.",
        [
            Label("E-posta"), emailBox,
            Label("Şifre"), password,
            error,
            login,
            Links(("Şifremi unuttum", () => ShowForgot(emailBox.Text.Trim())),
                  ("Hesabınız yok mu? Kayıt olun", () => ShowRegister(emailBox.Text.Trim()))),
        ]);

        // Focuses the password box when an email is already filled in, for example after "Geri"
        // from the verify screen.
        FocusLater(emailBox.Text.Length == 0 ? emailBox : password);
    }

    private void ShowRegister(string email = "")
    {
        var name = Input("");
        var emailBox = Input(email);
        var password = new PasswordBox { Padding = new Thickness(8, 6, 8, 6), FontSize = 14 };
        var repeat = new PasswordBox { Padding = new Thickness(8, 6, 8, 6), FontSize = 14 };
        var error = ErrorText();

        Button? register = null;
        register = Button("Kayıt ol", async () => await RunAsync(register!, error, async () =>
        {
            // A mismatch is thrown as an `AccountException`, so `RunAsync` shows it like a server
            // error and no request is sent.
            if (password.Password != repeat.Password)
                throw new AccountException("Şifreler birbirini tutmuyor.", HttpStatusCode.BadRequest, null);
            _pendingEmail = emailBox.Text.Trim();
            await _client.RegisterAsync(name.Text.Trim(), _pendingEmail, password.Password);
            // No note here, because the registration itself has just sent the code.
            ShowVerify();
        }), primary: true);

        _host.Content = Card("Zenmetix Hesabı oluşturun", "Ücretsizdir. E-posta adresinize bir doğrulama kodu göndereceğiz.",
        [
            Label("Ad soyad"), name,
            Label("E-posta"), emailBox,
            Label("Şifre"), password,
            Hint("En az 8 karakter; harf ve rakam içermeli."),
            Label("Şifre (tekrar)"), repeat,
            error,
            register,
            Links(("Zaten hesabınız var mı? Giriş yapın", () => ShowLogin(emailBox.Text.Trim()))),
        ]);
        FocusLater(name);
    }

    private void ShowVerify(string? note = null)
    {
        var code = Input("");
        code.FontSize = 22;
        // Caps typing at six characters, matching the six-character auto-submit check below.
        code.MaxLength = 6;
        code.HorizontalContentAlignment = HorizontalAlignment.Center;
        var error = ErrorText();

        Button? verify = null;
        verify = Button("Doğrula", async () => await RunAsync(verify!, error, async () =>
        {
            // Uses the shared `_pendingEmail`, set by whichever screen led here, not a field on
            // this form.
            await _client.VerifyAsync(_pendingEmail, code.Text.Trim());
            await EnterChatAsync();
        }), primary: true);

        // Submits automatically once six trimmed characters are typed, unless a call is still
        // running; each later edit that leaves six characters submits again.
        code.TextChanged += (_, _) => { if (code.Text.Trim().Length == 6 && verify.IsEnabled) verify.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent)); };

        Button? resend = null;
        resend = Button("Kodu yeniden gönder", async () => await RunAsync(resend!, error, async () =>
        {
            // On success the message uses the muted colour; `RunAsync` set the colour to red at
            // its start.
            await _client.SendCodeAsync(_pendingEmail, "verify");
            error.Foreground = Muted;
            error.Text = "Yeni kod gönderildi.";
        }), primary: false);

        // A note, when given, is placed before the standard text with a separating space.
        _host.Content = Card("E-postanızı doğrulayın", (note is null ? "" : note + " ") + $"{_pendingEmail} adresine 6 haneli bir kod gönderdik. Kodu aşağıya yazın (gelmediyse Spam klasörüne bakın).",
        [
            Label("Doğrulama kodu"), code,
            error,
            verify, resend,
            Links(("Geri", () => ShowLogin(_pendingEmail))),
        ]);
        FocusLater(code);
    }

    private void ShowForgot(string email)
    {
        var emailBox = Input(email);
        var error = ErrorText();

        Button? send = null;
        send = Button("Kod gönder", async () => await RunAsync(send!, error, async () =>
        {
            // Stored before the request so the reset screen can use and show the address.
            _pendingEmail = emailBox.Text.Trim();
            await _client.SendCodeAsync(_pendingEmail, "reset");
            ShowReset();
        }), primary: true);

        _host.Content = Card("Şifremi unuttum", "Hesabınızın e-posta adresini yazın; şifrenizi sıfırlamanız için bir kod gönderelim.",
        [
            Label("E-posta"), emailBox,
            error,
            send,
            Links(("Geri", () => ShowLogin(emailBox.Text.Trim()))),
        ]);
        FocusLater(emailBox);
    }

    /// <summary>
    /// Unlike the verify screen, this code box does not submit by itself; both the code and the new
    /// password are sent only on click.
    /// </summary>
    private void ShowReset()
    {
        var code = Input("");
        code.MaxLength = 6;
        var password = new PasswordBox { Padding = new Thickness(8, 6, 8, 6), FontSize = 14 };
        var error = ErrorText();

        Button? reset = null;
        reset = Button("Şifreyi değiştir", async () => await RunAsync(reset!, error, async () =>
        {
            await _client.ResetPasswordAsync(_pendingEmail, code.Text.Trim(), password.Password);
            // A successful reset leaves the user signed in, so the chat opens directly.
            await EnterChatAsync();
        }), primary: true);

        _host.Content = Card("Yeni şifre belirleyin", $"Hesabınız varsa {_pendingEmail} adresine bir kod gönderdik. Kodu ve yeni şifrenizi yazın. Şifre değişince diğer cihazlardaki oturumlar kapanır.",
        [
            Label("Kod"), code,
            Label("Yeni şifre"), password,
            Hint("En az 8 karakter; harf ve rakam içermeli."),
            error,
            reset,
            Links(("Geri", () => ShowLogin(_pendingEmail))),
        ]);
        FocusLater(code);
    }

    /// <summary>
    /// Builds the account page from `_client.Account`; the device list fills in after the card is
    /// already shown.
    /// </summary>
    private async Task ShowAccountAsync()
    {
        var account = _client.Account;
        if (account is null)
        {
            ShowLogin();
            return;
        }

        var devices = new StackPanel();
        var error = ErrorText();
        // `EnterChatAsync` returns a Task but links take an Action, so the task is discarded and
        // errors from it are not shown here.
        var back = Links(("← Sohbete dön", () => EnterChatAsync()));
        Panel = null; // Bu sekme sohbet görünümünden çıktı.

        Button? logout = null;
        logout = Button("Çıkış yap", async () => await RunAsync(logout!, error, async () =>
        {
            // Order: stop the chat service, detach and drop the cached panel so the next login
            // builds a fresh one, end the session, then show the login screen with the old email
            // and an info line.
            await _stopChat();
            _panel?.Detach();
            _panel = null;
            _panelChat = null;
            await _client.LogoutAsync();
            ShowLogin(account.Email, "Çıkış yapıldı.");
        }));

        // Profil resmi: resim yoksa baş/omuz simgesi gösterilir.
        var avatar = new Border
        {
            Width = 72,
            Height = 72,
            CornerRadius = new CornerRadius(36),
            Background = Frozen(232, 238, 255),
            Margin = new Thickness(0, 0, 14, 0),
        };
        var picture = account.Picture;
        // Only a non-empty absolute URI is loaded as an image; anything else leaves the icon in
        // place.
        if (picture is not null && picture.Length > 0 && Uri.TryCreate(picture, UriKind.Absolute, out var pictureUri))
        {
            avatar.Background = new ImageBrush(new BitmapImage(pictureUri)) { Stretch = Stretch.UniformToFill };
        }
        else
        {
            avatar.Child = new TextBlock
            {
                Text = "\uE77B",
                FontFamily = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"),
                FontSize = 30,
                Foreground = Muted,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            };
        }

        // Each handler receives the page's error line so that failures appear under the form.
        var links = Links(("Profil resmi seç…", () => PickPictureAsync(error)),
                          ("Resmi kaldır", () => RemovePictureAsync(error)));
        // The wrap panel's default top margin is removed so the links line up beside the avatar.
        links.Margin = new Thickness(0);
        links.VerticalAlignment = VerticalAlignment.Center;

        var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 4) };
        row.Children.Add(avatar);
        row.Children.Add(links);

        _host.Content = Card($"Merhaba {account.Name}", account.Email,
        [
            back,
            row,
            Label("Oturum açık cihazlarım"), devices,
            error,
            Links(("Adımı değiştir", ShowRename), ("Şifremi değiştir", ShowChangePassword)),
            logout,
        ]);

        // The card is already on screen at this point, so the list first shows its loading hint.
        await LoadDevicesAsync(devices, error);
    }

    /// <summary>
    /// Does not use `RunAsync`, because decoding a local file can fail in more ways than an account
    /// call can.
    /// </summary>
    private async Task PickPictureAsync(TextBlock error)
    {
        var dialog = new OpenFileDialog
        {
            Title = "Profil resmi",
            Filter = "Resimler|*.jpg;*.jpeg;*.jfif;*.png;*.gif;*.bmp;*.webp;*.heic;*.tif;*.tiff|Tüm dosyalar|*.*",
        };
        // A cancelled dialog ends the method with nothing changed.
        if (dialog.ShowDialog(Window.GetWindow(this)) != true) return;

        try
        {
            // Büyük fotoğrafı gönderimden önce küçültüp JPEG'e çevir.
            var small = await Task.Run(() => ShrinkPicture(dialog.FileName));
            try
            {
                await _client.UploadPictureAsync(small);
            }
            finally
            {
                // The temp file is removed whether the upload succeeded or failed.
                System.IO.File.Delete(small);
            }
            // The account page is rebuilt so that it reads the new picture from the account.
            await ShowAccountAsync();
        }
        catch (Exception ex) when (ex is AccountException or System.IO.IOException or NotSupportedException or System.IO.FileFormatException or ArgumentException or InvalidOperationException)
        {
            // Server errors keep their own message; file and decoding errors get one generic hint.
            // The message appears both under the form and in a dialog.
            var message = ex is AccountException ? ex.Message : "Bu resim açılamadı. JPG ya da PNG bir resim seçin.";
            error.Text = message;
            MessageBox.Show(Window.GetWindow(this), $"Profil resmi yüklenemedi.\n\n{message}", "Zenmetix", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    // Fotoğrafı kısa kenarı en çok 512 piksel olacak şekilde JPEG olarak küçültür (çağıran dosyayı siler).
    internal static string ShrinkPicture(string path)
    {
        using var stream = System.IO.File.OpenRead(path);
        // Only the first frame is used; `OnLoad` reads the whole image before the stream is
        // closed.
        var frame = BitmapDecoder.Create(stream, BitmapCreateOptions.IgnoreColorProfile, BitmapCacheOption.OnLoad).Frames[0];
        // The short side is scaled to 512 and images are never enlarged. For 4000×3000, 512/3000 ≈
        // 0.171, giving about 683×512; for 300×200, 512/200 = 2.56 is capped at 1.0 and the frame
        // is kept.
        var ratio = Math.Min(1.0, 512.0 / Math.Min(frame.PixelWidth, frame.PixelHeight));
        BitmapSource source = ratio < 1
            ? new TransformedBitmap(frame, new ScaleTransform(ratio, ratio))
            : frame;

        // Saydamlık atılır; avatarda saydamlığa gerek yok.
        var opaque = new FormatConvertedBitmap(source, PixelFormats.Bgr24, null, 0);
        // Quality is on the encoder's 1–100 scale.
        var encoder = new JpegBitmapEncoder { QualityLevel = 88 };
        encoder.Frames.Add(BitmapFrame.Create(opaque));

        // A fresh GUID keeps names unique in the temp folder; the caller owns the file and deletes
        // it.
        var output = System.IO.Path.Combine(System.IO.Path.GetTempPath(), $"zenmetix-profil-{Guid.NewGuid():N}.jpg");
        using (var target = System.IO.File.Create(output))
        {
            encoder.Save(target);
        }
        return output;
    }

    /// <summary>
    /// Only account errors are caught; on success the page is rebuilt without the picture.
    /// </summary>
    private async Task RemovePictureAsync(TextBlock error)
    {
        try
        {
            await _client.DeletePictureAsync();
            await ShowAccountAsync();
        }
        catch (AccountException ex)
        {
            error.Text = ex.Message;
        }
    }

    /// <summary>
    /// Rebuilds the list from the server each time, including after a session is revoked.
    /// </summary>
    private async Task LoadDevicesAsync(StackPanel panel, TextBlock error)
    {
        panel.Children.Clear();
        panel.Children.Add(Hint("Yükleniyor…"));
        try
        {
            var devices = await _client.DevicesAsync();
            panel.Children.Clear();
            foreach (var device in devices)
            {
                var row = new DockPanel { Margin = new Thickness(0, 4, 0, 4) };

                // The current device gets no close button.
                if (!device.IsThisDevice)
                {
                    Button? close = null;
                    close = Button("Oturumu kapat", async () => await RunAsync(close!, error, async () =>
                    {
                        // After a revoke, the list is reloaded from the server rather than the row
                        // being removed locally.
                        await _client.RevokeDeviceAsync(device.Id);
                        await LoadDevicesAsync(panel, error);
                    }));
                    // NaN width lets the button size to its text.
                    close.Width = double.NaN;
                    close.Margin = new Thickness(8, 0, 0, 0);
                    // Added before the text so that the DockPanel's last child, the text, fills
                    // what is left.
                    DockPanel.SetDock(close, Dock.Right);
                    row.Children.Add(close);
                }

                var text = new StackPanel();
                text.Children.Add(new TextBlock { Text = device.Name + (device.IsThisDevice ? "  (bu bilgisayar)" : ""), FontWeight = FontWeights.SemiBold });
                // An unknown platform maps to an empty string, which the filter below drops.
                var platform = device.Platform switch
                {
                    "windows" => "Windows",
                    "android" => "Android",
                    "ios" => "iPhone",
                    "web" => "Web",
                    _ => "",
                };
                // Shown in local time as day.month.year hours:minutes, or omitted when the server
                // gave no time.
                var time = device.LastUsed is { } last ? $"son kullanım {last.LocalDateTime:dd.MM.yyyy HH:mm}" : "";
                text.Children.Add(new TextBlock
                {
                    Text = string.Join(" · ", new[] { platform, device.Version is { Length: > 0 } v ? "Zenmetix " + v : "", time }.Where(s => s.Length > 0)),
                    Foreground = Muted,
                    FontSize = 12,
                });
                row.Children.Add(text);

                panel.Children.Add(row);
            }
        }
        catch (AccountException ex)
        {
            panel.Children.Clear();
            error.Text = ex.Message;
            // An unauthorized reply means the session has ended, so the login screen opens with
            // the message as info.
            if (ex.Status == HttpStatusCode.Unauthorized) ShowLogin(info: ex.Message);
        }
    }

    private void ShowRename()
    {
        // Prefilled with the current name, or empty when there is no account.
        var name = Input(_client.Account?.Name ?? "");
        var error = ErrorText();

        Button? save = null;
        save = Button("Kaydet", async () => await RunAsync(save!, error, async () =>
        {
            await _client.RenameAsync(name.Text.Trim());
            // The account page is rebuilt from `_client.Account`, so it shows the new name.
            await ShowAccountAsync();
        }), primary: true);

        _host.Content = Card("Adımı değiştir", "Sohbette diğer kişilere görünen adınız.",
        [
            Label("Ad soyad"), name,
            error,
            save,
            Links(("Vazgeç", () => _ = ShowAccountAsync())),
        ]);
        FocusLater(name);
    }

    private void ShowChangePassword()
    {
        var old = new PasswordBox { Padding = new Thickness(8, 6, 8, 6), FontSize = 14 };
        var fresh = new PasswordBox { Padding = new Thickness(8, 6, 8, 6), FontSize = 14 };
        var error = ErrorText();

        Button? save = null;
        save = Button("Şifreyi değiştir", async () => await RunAsync(save!, error, async () =>
        {
            // Only the two password fields are sent; there is no repeat field on this form.
            await _client.ChangePasswordAsync(old.Password, fresh.Password);
            await ShowAccountAsync();
        }), primary: true);

        _host.Content = Card("Şifremi değiştir", "Şifre değişince diğer cihazlardaki oturumlar kapanır; bu bilgisayar açık kalır.",
        [
            Label("Mevcut şifre"), old,
            Label("Yeni şifre"), fresh,
            Hint("En az 8 karakter; harf ve rakam içermeli."),
            error,
            save,
            Links(("Vazgeç", () => _ = ShowAccountAsync())),
        ]);
        FocusLater(old);
    }

    // -------------------------------------------------------------- Biçimlendirme

    private static readonly Brush Accent = Frozen(79, 70, 229);
    private static readonly Brush Muted = Frozen(100, 116, 139);
    private static readonly Brush ErrorBrush = Frozen(220, 38, 38);
    private static readonly Brush CardBorder = Frozen(226, 232, 240);

    /// <summary>
    /// Shared wrapper for every form action. It disables the button for the duration, resets the
    /// error line to empty red text, shows only `AccountException` messages, and lets other
    /// exceptions propagate to the click handler.
    /// </summary>
    private static async Task RunAsync(Button button, TextBlock error, Func<Task> action)
    {
        button.IsEnabled = false;
        // Resets to red, so a muted info message from an earlier success does not colour the next
        // error.
        error.Foreground = ErrorBrush;
        error.Text = "";
        try
        {
            await action();
        }
        catch (AccountException ex)
        {
            error.Foreground = ErrorBrush;
            error.Text = ex.Message;
        }
        finally
        {
            // Runs even when the action has already replaced the screen and the button is no
            // longer shown.
            button.IsEnabled = true;
        }
    }

    /// <summary>
    /// Stacks the logo, title, subtitle and the given controls in a card at most 460 wide, inside a
    /// ScrollViewer so that long forms scroll.
    /// </summary>
    private static FrameworkElement Card(string title, string subtitle, IEnumerable<UIElement> children)
    {
        var stack = new StackPanel();
        // `FindResource` throws if the application has no resource with this key.
        stack.Children.Add(new Image
        {
            Source = (ImageSource)Application.Current.FindResource("ZenmetixLogo"),
            Width = 48,
            Height = 48,
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(0, 0, 0, 12),
        });
        stack.Children.Add(new TextBlock { Text = title, FontSize = 22, FontWeight = FontWeights.SemiBold, Foreground = Frozen(15, 23, 42), TextWrapping = TextWrapping.Wrap });
        stack.Children.Add(new TextBlock { Text = subtitle, Foreground = Muted, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 16) });
        foreach (var child in children) stack.Children.Add(child);

        var border = new Border
        {
            Background = Brushes.White,
            BorderBrush = CardBorder,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(14),
            Padding = new Thickness(28, 26, 28, 26),
            Margin = new Thickness(24, 40, 24, 40),
            MaxWidth = 460,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Top,
            Child = stack,
        };
        var scroll = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        scroll.Content = border;
        return scroll;
    }

    private static TextBox Input(string text) => new() { Text = text, Padding = new Thickness(8, 6, 8, 6), FontSize = 14 };

    private static TextBlock Label(string text) => new() { Text = text, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 10, 0, 4) };

    private static TextBlock Hint(string text) => new() { Text = text, Foreground = Muted, FontSize = 12, Margin = new Thickness(0, 4, 0, 0), TextWrapping = TextWrapping.Wrap };

    private static TextBlock ErrorText() => new() { Foreground = ErrorBrush, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 10, 0, 0) };

    /// <summary>
    /// A primary button is also the window's default button, so Enter activates it.
    /// </summary>
    private static Button Button(string text, Func<Task> onClick, bool primary = false)
    {
        var button = new Button
        {
            Content = text,
            Padding = new Thickness(14, 8, 14, 8),
            Margin = new Thickness(0, 12, 0, 0),
            FontSize = 14,
            Cursor = Cursors.Hand,
        };
        if (primary)
        {
            button.Background = Accent;
            button.Foreground = Brushes.White;
            button.BorderBrush = Accent;
            button.FontWeight = FontWeights.SemiBold;
            button.IsDefault = true;
        }
        // The task is awaited inside an async void handler, so exceptions that escape `onClick`
        // are not caught here.
        button.Click += async (_, _) => await onClick();
        return button;
    }

    /// <summary>
    /// A Hyperlink is an inline element, so each one is wrapped in its own TextBlock before it is
    /// added to the wrap panel.
    /// </summary>
    private static WrapPanel Links(params (string Text, Action Action)[] links)
    {
        var panel = new WrapPanel { Margin = new Thickness(0, 14, 0, 0) };
        foreach (var (text, action) in links)
        {
            var link = new Hyperlink(new Run(text)) { Foreground = Accent };
            link.Click += (_, _) => action();
            panel.Children.Add(new TextBlock(link) { Margin = new Thickness(0, 0, 18, 4) });
        }
        return panel;
    }

    /// <summary>
    /// Focus is queued at Input priority, so it runs after the new screen has been placed in
    /// `_host`.
    /// </summary>
    private static void FocusLater(Control control) =>
        control.Dispatcher.BeginInvoke(() => control.Focus(), DispatcherPriority.Input);

    /// <summary>
    /// A frozen brush cannot be changed afterwards, which lets the static brushes be shared safely
    /// by every screen.
    /// </summary>
    private static SolidColorBrush Frozen(byte r, byte g, byte b)
    {
        var brush = new SolidColorBrush(Color.FromRgb(r, g, b));
        brush.Freeze();
        return brush;
    }
}
