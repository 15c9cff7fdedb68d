using System.Windows;
using System.Windows.Input;
using Zenmetix.App.Core;
using Zenmetix.App.Modules.Mail;
using Zenmetix.App.Modules.Meeting;

namespace Zenmetix.App.Modules.Chat;

/// <summary>
/// Sohbet modülü: Zenmetix hesabıyla kişiler, gruplar ve şirketlerle mesajlaşma. Sohbet servisi
/// burada tutulur; okunmamış sayısı rozet olarak, yeni mesajlar bildirim olarak, toplantı
/// davetleri gelen arama penceresiyle gösterilir.
/// </summary>
public sealed class ChatModule : IModule
{
    private IModuleHost? _host;
    private AccountClient? _client;
    private ChatView? _view;
    private ChatService? _service;

    public string Name => "Sohbet";
    public string Description => "Zenmetix hesabınızla kişilerinizle, gruplarınızla ve şirketinizle mesajlaşın; dosya gönderin, görüntülü toplantı başlatın.";
    public string IconGlyph => "\uE8F2";   // Message
    public FrameworkElement View => _view!;
    public IEnumerable<KeyBinding> Shortcuts => Array.Empty<KeyBinding>();

    public void Initialize(IModuleHost host)
    {
        _host = host;
        _client = new AccountClient();
        _view = new ChatView(_client, StartChatAsync, StopChatAsync);
        host.Window.Closed += async (_, _) => await StopChatAsync();
        // Oturum açıksa servis program açılırken başlar: rozet, bildirimler ve gelen aramalar
        // Sohbet sekmesi açılmadan çalışır. Hatalar sekme açılınca görünümde gösterilir.
        if (_client.HasSession) _ = StartStoredSessionAsync();
    }

    private async Task StartStoredSessionAsync()
    {
        try { if (await _client!.RefreshAsync() is { } me) await StartChatAsync(me); }
        catch (AccountException) { }
    }

    public bool CanClose() => true;

    /// <summary>Oturum açan hesabın servisi: aynı hesap için çalışan servis yeniden kullanılır.</summary>
    private async Task<ChatService> StartChatAsync(AccountInfo me)
    {
        if (_service is { } running && running.Me.Id == me.Id) return running;
        await StopChatAsync();
        var service = new ChatService(_client!, me);
        _service = service;
        var dispatcher = _host!.Window.Dispatcher;
        service.Changed += (_, _) => dispatcher.BeginInvoke(() => UpdateBadge(service));
        service.IncomingMessage += message => dispatcher.BeginInvoke(() => OnIncoming(service, message));
        MeetingClient.ChatEmail = me.Email;
        await service.StartAsync();
        UpdateBadge(service);
        return service;
    }

    private async Task StopChatAsync()
    {
        var service = _service;
        if (service is null) return;
        _service = null;
        MeetingClient.ChatEmail = null;
        _host?.SetBadge(this, 0);
        await service.DisposeAsync();
    }

    private void UpdateBadge(ChatService service)
    {
        // A service that was stopped meanwhile has a closed history.
        if (ReferenceEquals(service, _service)) _host!.SetBadge(this, service.History.TotalUnread());
    }

    private void OnIncoming(ChatService service, IncomingChatMessage message)
    {
        if (!ReferenceEquals(service, _service)) return;
        var host = _host!;
        var silent = service.IsMuted(message.Conversation) && !message.Mentioned;

        // Taze bir toplantı daveti gelen arama olarak çalar.
        if (ChatService.MeetingUrlIn(message.Text) is { } url && DateTimeOffset.UtcNow - message.Time < ChatService.RingTime)
        {
            var key = message.Conversation;
            var id = message.Id;
            IncomingCallWindow.Show(message.Title, "Görüntülü arama", ring: !silent && !NotificationSettings.Muted, ChatService.RingTime,
                onAnswer: () =>
                {
                    service.SetCallState(key, id, "cevaplandi");
                    if (service.History.Message(id) is { } invite) _ = service.JoinMeetingAsync(invite, url);
                },
                onDecline: () => _ = service.DeclineCallAsync(key, id),
                onMissed: () => service.SetCallState(key, id, "cevapsiz"));
            return;
        }

        if (silent) return;
        // Açık ve önde duran sohbet için bildirim gösterilmez.
        if (host.Window.IsActive && _view!.IsVisible && _view.Panel is not null) return;
        MailToast.ShowMessage(message.Title, message.Text, "Sohbet · " + message.Time.LocalDateTime.ToString("HH:mm"), () =>
        {
            host.ShowModule(this);
            _view!.Panel?.Open(message.Conversation);
        });
    }
}
