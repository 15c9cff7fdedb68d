/*
 * A WPF window that adds a mail account or edits the server and password settings of an existing
 * one. The provider radio buttons drive the computed Auth and NeedsSignIn properties, and those
 * decide which panels are shown and which credentials are collected. Connect_Click validates the
 * input and builds a MailAccount. If needed, it runs a browser OAuth sign-in, then tests the
 * connection through MailConnection. Account, InitialToken and DialogResult are set only after
 * that test succeeds. The editing constructor runs the basic constructor first and then overrides
 * its defaults, so the order of its steps matters.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using System.Windows.Navigation;
using Zenmetix.App.Modules.Mail;
namespace Zenmetix.App.Modules.Mail;
/// <summary>
/// Hesap ekleme ve mevcut bir hesabın sunucu/şifre ayarlarını düzenleme ekranı.
/// "Dene ve kaydet": önce bağlantı denenir, başarılıysa hesap kaydedilir.
/// </summary>
public partial class AccountDialog : Window
{
    /// <summary>
    /// The order here must match the numeric values of SecurityMode, because ApplyServers uses the
    /// enum value as SelectedIndex and Connect_Click casts the index back.
    /// </summary>
    private static readonly string[] SecurityNames = { "SSL/TLS", "STARTTLS", "Yok" };
    private readonly MailSettings _settings;
    private readonly MailCache _cache;
    /// <summary>
    /// A new source is created for each connect attempt; the Closing handler cancels the latest
    /// one, so a pending sign-in or test stops when the window closes.
    /// </summary>
    private CancellationTokenSource? _cancellation;
    /// <summary>
    /// Stays null for a new account; only the editing constructor sets it, after the basic
    /// constructor has already run.
    /// </summary>
    private readonly MailAccount? _existing;
    /// <summary>Onaylandığında oluşan (veya düzenlenmiş) hesap.</summary>
    public MailAccount? Account { get; private set; }
    /// <summary>Bu pencerede alınmış bir OAuth oturumu varsa (sonraki yenilemeler için).</summary>
    public OAuthFlow.TokenResult? InitialToken { get; private set; }
    public AccountDialog(MailSettings settings, MailCache cache)
    {
        InitializeComponent();
        _settings = settings;
        _cache = cache;
        ImapSecurityBox.ItemsSource = SecurityNames;
        SmtpSecurityBox.ItemsSource = SecurityNames;
        // Takes the ports and security modes of the fallback preset for an empty address, but the
        // with expression blanks both host names.
        ApplyServers(MailPresets.For("").Servers with { ImapHost = "", SmtpHost = "" });
        // Called directly to apply the initial panel visibility; the IsInitialized guard skips the
        // checked events raised while the XAML is still loading.
        Provider_Checked(this, new RoutedEventArgs());
        Closing += (_, _) => _cancellation?.Cancel();
        Loaded += (_, _) => NameBox.Focus();
    }
    /// <summary>Mevcut hesabı düzenlemek için kurulan pencere (sağlayıcı ve e-posta değiştirilemez).</summary>
    public AccountDialog(MailSettings settings, MailCache cache, MailAccount existing)
        : this(settings, cache)
    {
        // Set only after the chained constructor, so the UpdatePasswordPanel call made there saw
        // no existing account; that is why it is called again at the end.
        _existing = existing;
        Title = "E-posta hesabı ayarları — " + existing.Email;
        // Hesap türü değiştirilemez: seçenekler kilitlenir.
        (existing.Provider == MailProvider.Gmail ? GmailButton
            : existing.Provider == MailProvider.Microsoft ? MicrosoftButton
            : OtherButton).IsChecked = true;
        // Anything other than Google OAuth counts as app-password mode here, including accounts
        // stored with password auth.
        GmailOAuth.IsChecked = existing.Auth == AuthMethod.OAuthGoogle;
        GmailAppPassword.IsChecked = existing.Auth != AuthMethod.OAuthGoogle;
        // The buttons are disabled after checking, so the provider and auth method stay fixed
        // while editing.
        GmailButton.IsEnabled = MicrosoftButton.IsEnabled = OtherButton.IsEnabled = false;
        NameBox.Text = existing.DisplayName;
        EmailBox.Text = existing.Email;
        EmailBox.IsReadOnly = true;
        // Detached so leaving the read-only address box never replaces the stored servers with
        // guessed presets.
        EmailBox.LostFocus -= EmailBox_LostFocus;
        UserBox.Text = existing.UserName;
        // Must come after the provider button is checked, because that fires Provider_Checked,
        // which loads the Gmail or Microsoft presets into the same boxes.
        ApplyServers(new MailPresets.Servers(existing.ImapHost, existing.ImapPort, existing.ImapSecurity,
            existing.SmtpHost, existing.SmtpPort, existing.SmtpSecurity));
        ServerExpander.IsExpanded = existing.Provider == MailProvider.Other;
        ConnectButton.Content = "Dene ve kaydet";
        UpdatePasswordPanel();
    }
    // ---------------------------------------------------------------- panel işleyicileri

    private MailProvider Provider => GmailButton.IsChecked == true ? MailProvider.Gmail
        : MicrosoftButton.IsChecked == true ? MailProvider.Microsoft : MailProvider.Other;

    /// <summary>
    /// Microsoft always uses OAuth, Gmail uses OAuth only when that option is ticked, and every
    /// other case uses a password.
    /// </summary>
    private AuthMethod Auth => Provider == MailProvider.Gmail && GmailOAuth.IsChecked == true ? AuthMethod.OAuthGoogle
        : Provider == MailProvider.Microsoft ? AuthMethod.OAuthMicrosoft : AuthMethod.Password;

    /// <summary>
    /// True only when editing an account that was stored with a protected password and password
    /// auth is still selected; this lets the password box be left empty.
    /// </summary>
    private bool HasSavedPassword => _existing is { Auth: AuthMethod.Password, ProtectedPassword: not null } && Auth == AuthMethod.Password;
    /// <summary>Bu kayıtta tarayıcı girişi gerekecek mi? (Yeni hesap veya türü değişen/isteyen hesap.)</summary>
    private bool NeedsSignIn => Auth != AuthMethod.Password
        && (_existing is null || _existing.Auth != Auth || _existing.ProtectedRefreshToken is null || ReauthBox.IsChecked == true);

    /// <summary>
    /// Shared by all three provider buttons. Switching to Other keeps whatever server values are
    /// already in the boxes.
    /// </summary>
    private void Provider_Checked(object sender, RoutedEventArgs e)
    {
        if (!IsInitialized) return;
        GmailPanel.Visibility = Provider == MailProvider.Gmail ? Visibility.Visible : Visibility.Collapsed;
        MicrosoftPanel.Visibility = Provider == MailProvider.Microsoft ? Visibility.Visible : Visibility.Collapsed;
        ServerExpander.Visibility = Provider == MailProvider.Other ? Visibility.Visible : Visibility.Collapsed;
        if (Provider == MailProvider.Gmail) ApplyServers(MailPresets.Gmail);
        if (Provider == MailProvider.Microsoft) ApplyServers(MailPresets.Microsoft);
        UpdatePasswordPanel();
    }

    private void GmailAuth_Checked(object sender, RoutedEventArgs e)
    {
        if (IsInitialized) UpdatePasswordPanel();
    }

    private void UpdatePasswordPanel()
    {
        PasswordPanel.Visibility = Auth == AuthMethod.Password ? Visibility.Visible : Visibility.Collapsed;
        PasswordLabel.Text = Provider == MailProvider.Gmail ? "Uygulama şifresi (16 hane)" : "Şifre";
        PasswordHint.Visibility = HasSavedPassword ? Visibility.Visible : Visibility.Collapsed;
        // Re-sign-in is offered only when editing an OAuth account whose method is unchanged; in
        // the other OAuth cases NeedsSignIn already demands a browser sign-in.
        ReauthBox.Visibility = _existing is not null && Auth != AuthMethod.Password && _existing.Auth == Auth
            ? Visibility.Visible : Visibility.Collapsed;
    }

    private void EmailBox_LostFocus(object sender, RoutedEventArgs e)
    {
        var address = EmailBox.Text.Trim();
        if (!address.Contains('@')) return;
        // known is false when the servers are only a guess derived from the address.
        var (servers, known) = MailPresets.For(address);
        // Gmail/Microsoft adresi herkes için (hangi yolla eklerse eklesin) ilgili ayara geçer.
        if (servers == MailPresets.Gmail && Provider != MailProvider.Gmail)
        {
            // Returning here is enough, because the checked event redoes the panels and the
            // servers.
            GmailButton.IsChecked = true; // Bu sağlayıcının ayarlarını da uygular.
            return;
        }
        if (servers == MailPresets.Microsoft && Provider != MailProvider.Microsoft)
        {
            MicrosoftButton.IsChecked = true;
            return;
        }
        // Gmail and Microsoft keep their fixed presets; only Other takes servers guessed from the
        // address.
        if (Provider == MailProvider.Other)
        {
            ApplyServers(servers);
            // The expander is opened for guessed settings so the user can check them.
            ServerExpander.IsExpanded = !known;
            if (!known) StatusText.Text = "Sunucu ayarları tahmin edildi; e-posta sağlayıcınızın verdiği bilgilerle karşılaştırın.";
        }
    }

    private void ApplyServers(MailPresets.Servers servers)
    {
        ImapHostBox.Text = servers.ImapHost;
        ImapPortBox.Text = servers.ImapPort.ToString();
        // Relies on SecurityNames being in the same order as SecurityMode.
        ImapSecurityBox.SelectedIndex = (int)servers.ImapSecurity;
        SmtpHostBox.Text = servers.SmtpHost;
        SmtpPortBox.Text = servers.SmtpPort.ToString();
        SmtpSecurityBox.SelectedIndex = (int)servers.SmtpSecurity;
    }

    private void Link_RequestNavigate(object sender, RequestNavigateEventArgs e)
    {
        // Opens the link in the default browser through the shell; Handled stops the Hyperlink
        // from also navigating itself.
        Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
        e.Handled = true;
    }

    private async void Connect_Click(object sender, RoutedEventArgs e)
    {
        var address = EmailBox.Text.Trim();
        // A loose check: "a@b" passes, while "@b", "a@" and "ab" are rejected.
        if (!address.Contains('@') || address.StartsWith('@') || address.EndsWith('@'))
        {
            StatusText.Text = "Geçerli bir e-posta adresi yazın.";
            EmailBox.Focus();
            return;
        }
        if (!int.TryParse(ImapPortBox.Text, out var imapPort) || !int.TryParse(SmtpPortBox.Text, out var smtpPort))
        {
            StatusText.Text = "Port numaraları sayı olmalıdır.";
            return;
        }
        if (Auth == AuthMethod.OAuthMicrosoft && string.IsNullOrWhiteSpace(_settings.MicrosoftClientId))
        {
            StatusText.Text = "Microsoft ile oturum açmak için önce E-posta Ayarları → Oturum açma sekmesinde Microsoft uygulama kimliğini girin.";
            return;
        }
        if (Auth == AuthMethod.OAuthGoogle
            && (string.IsNullOrWhiteSpace(_settings.GoogleClientId) || string.IsNullOrWhiteSpace(_settings.GoogleClientSecret)))
        {
            StatusText.Text = "Google ile oturum açmak için önce E-posta Ayarları → Oturum açma sekmesinde Google uygulama kimliğini girin. Ya da uygulama şifresini kullanın.";
            return;
        }
        // An empty password box is accepted only when a saved password can be reused.
        if (Auth == AuthMethod.Password && PasswordBox.SecurePassword.Length == 0 && !HasSavedPassword)
        {
            StatusText.Text = "Şifreyi yazın.";
            PasswordBox.Focus();
            return;
        }

        // Editing keeps the old Id so the stored account is replaced; a new account gets a
        // 32-digit hex GUID in "N" format.
        var account = new MailAccount
        {
            Id = _existing?.Id ?? Guid.NewGuid().ToString("N"),
            DisplayName = NameBox.Text.Trim(),
            Email = address,
            Provider = Provider,
            Auth = Auth,
            UserName = UserBox.Text.Trim(),
            ImapHost = ImapHostBox.Text.Trim(),
            ImapPort = imapPort,
            ImapSecurity = (SecurityMode)Math.Max(0, ImapSecurityBox.SelectedIndex),
            SmtpHost = SmtpHostBox.Text.Trim(),
            SmtpPort = smtpPort,
            SmtpSecurity = (SecurityMode)Math.Max(0, SmtpSecurityBox.SelectedIndex),
            Signature = _existing?.Signature ?? ""
        };
        // Şifre yeni yazıldıysa kullan; yazılmadıysa önceki kaydı koru (değiştirilmemiş hesap).
        if (Auth == AuthMethod.Password)
        {
            // For Gmail, spaces are removed: "abcd efgh ijkl mnop" becomes the 16-character app
            // password. The else branch can dereference _existing because the check above let an
            // empty box through only with HasSavedPassword.
            if (PasswordBox.SecurePassword.Length > 0)
                account.Password = Provider == MailProvider.Gmail ? PasswordBox.Password.Replace(" ", "") : PasswordBox.Password;
            else account.ProtectedPassword = _existing!.ProtectedPassword;
        }
        // OAuth: tarayıcı girişi gerekmiyorsa önceki oturum anahtarı korunur.
        else if (!NeedsSignIn) account.ProtectedRefreshToken = _existing!.ProtectedRefreshToken;

        // The OAuth branch without a new sign-in, just above, reuses the old refresh token.
        _cancellation = new CancellationTokenSource();
        var token = _cancellation.Token;
        // Disabling the button blocks a second click during the awaits; the outer finally always
        // re-enables it, including after the early return on a wrong account.
        SetBusy(true);
        try
        {
            OAuthFlow.TokenResult? freshToken = null;
            if (NeedsSignIn)
            {
                StatusText.Text = "Tarayıcıda giriş sayfası açıldı. Giriş yaptıktan sonra buraya dönün…";
                var provider = Auth == AuthMethod.OAuthMicrosoft ? OAuthFlow.Microsoft(_settings.MicrosoftClientId)
                    : OAuthFlow.Google(_settings.GoogleClientId, _settings.GoogleClientSecret ?? "");
                freshToken = await OAuthFlow.SignInAsync(provider, address, token);
                // A missing refresh token throws, and the catch below shows this message through
                // FriendlyError's default branch.
                account.RefreshToken = freshToken.RefreshToken
                    ?? throw new InvalidOperationException("Sağlayıcı kalıcı oturum anahtarı vermedi; tekrar deneyin.");
                // When editing, the signed-in address must match the stored one, ignoring case; on
                // a mismatch nothing is saved.
                if (_existing is not null && !string.IsNullOrEmpty(freshToken.Email)
                    && !freshToken.Email.Equals(_existing.Email, StringComparison.OrdinalIgnoreCase))
                {
                    StatusText.Text = $"Tarayıcıda başka bir hesapla ({freshToken.Email}) giriş yapıldı. {_existing.Email} ile giriş yapın.";
                    return;
                }
                // A new account takes the address reported by the provider, which may differ from
                // what was typed.
                if (!string.IsNullOrEmpty(freshToken.Email)) account.Email = freshToken.Email;
            }

            StatusText.Text = "Sunucuya bağlanılıyor…";
            var connection = new MailConnection(account, _settings, _cache);
            try
            {
                // An access token from this sign-in is given to the connection, together with its
                // expiry, before the test runs.
                if (freshToken is not null) connection.UseAccessToken(freshToken.AccessToken, freshToken.ExpiresAt);
                await connection.TestAsync(token);
                // These are set only after TestAsync succeeds; setting DialogResult then closes
                // the dialog.
                Account = account;
                InitialToken = freshToken;
                DialogResult = true;
            }
            finally { await connection.DisposeAsync(); }
        }
        catch (OperationCanceledException) { StatusText.Text = "İşlem iptal edildi veya süre doldu."; }
        catch (Exception ex) { StatusText.Text = "Bağlanılamadı: " + FriendlyError(ex); }
        finally { SetBusy(false); }
    }

    /// <summary>Bağlantı hatasını düz dile çevirir (teknik ayrıntı yerine).</summary>
    internal static string FriendlyError(Exception ex) => ex switch
    {
        MailKit.Security.AuthenticationException => "Kullanıcı adı veya şifre kabul edilmedi. Gmail'de uygulama şifresi, diğerlerinde e-posta şifrenizi kullandığınızdan emin olun.",
        System.Net.Sockets.SocketException => "Sunucuya ulaşılamadı. Sunucu adını, portu ve internet bağlantınızı kontrol edin.",
        MailKit.Security.SslHandshakeException => "Güvenli bağlantı kurulamadı. Güvenlik ayarını (SSL/TLS veya STARTTLS) kontrol edin.",
        _ => ex.Message
    };

    /// <summary>
    /// Mouse.OverrideCursor affects the whole application; null restores normal cursor handling.
    /// </summary>
    private void SetBusy(bool busy)
    {
        ConnectButton.IsEnabled = !busy;
        Mouse.OverrideCursor = busy ? Cursors.AppStarting : null;
    }
}
