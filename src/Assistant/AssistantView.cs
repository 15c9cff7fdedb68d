/*
 * Hosts a WebView2 page served from the app's "Asistan" folder under a virtual host and links it
 * to the store and the chat client through JSON web messages. OnMessage dispatches page messages
 * by their "t" property, and replies go back through Post on the dispatcher. A send adds and saves
 * the user turn; then AnswerAsync streams the client's events, posting text and tool pieces and
 * saving the assistant turn at the end. `_running`, `_streaming` and `_partial` describe the
 * single reply in progress: a second one cannot start, and a conversation reopened meanwhile still
 * shows its partial text. If the view stays hidden and idle for ReleaseAfter, the browser control
 * is disposed and replaced, and StartAsync runs again when the view becomes visible.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace Zenmetix.App.Modules.Assistant;

/// <summary>
/// Asistan ekranını WebView2 ile gösterir: konuşma balonları, araç satırları ve yanıt sırasında
/// canlı eklenen metin.
/// </summary>
public sealed partial class AssistantView : Grid
{
    private const string VirtualHost = "asistan.zenmetix";
    /// <summary>
    /// Model id that needs stored consent. Send and Regenerate replace it with an empty id when
    /// consent is missing.
    /// </summary>
    private const string ClaudeModel = "claude";

    /// <summary>
    /// Ekran bu süre boyunca görünmez kalırsa WebView2 kapatılıp yeniden kurulur.
    /// Sunucudan gelen yanıt devam ediyorsa beklenir.
    /// </summary>
    private static readonly TimeSpan ReleaseAfter = TimeSpan.FromMinutes(10);

    private readonly AssistantStore _store;
    private readonly AssistantClient _client;
    /// <summary>
    /// Started when the view is hidden and stopped when it is shown again; its Tick calls
    /// ReleaseBrowser.
    /// </summary>
    private readonly DispatcherTimer _releaseTimer = new() { Interval = ReleaseAfter };
    private WebView2 _web = NewWeb();
    /// <summary>
    /// Text received so far for the reply in progress. SendConversation passes it to a page that
    /// reopens the conversation, and at the end it becomes the assistant turn.
    /// </summary>
    private readonly StringBuilder _partial = new();
    /// <summary>
    /// Set by StartAsync before its first await and cleared only by ReleaseBrowser. This way the
    /// Loaded and visibility handlers run setup once per browser control.
    /// </summary>
    private bool _started;
    /// <summary>
    /// Conversation open in the page. It is sent again on "hazir", so a page that is loaded again
    /// shows it.
    /// </summary>
    private string? _openId;
    /// <summary>
    /// Non-null only while AnswerAsync runs. It blocks a second Send or Regenerate, lets Stop
    /// cancel, and delays ReleaseBrowser.
    /// </summary>
    private CancellationTokenSource? _running;
    /// <summary>
    /// The object being answered. SendConversation shows it instead of the stored copy, which lacks
    /// the partial reply.
    /// </summary>
    private Conversation? _streaming;

    public AssistantView(AssistantStore? store = null)
    {
        _store = store ?? new AssistantStore();
        // Reading the device id can create and write the id file at construction time.
        _client = new AssistantClient(_store.DeviceId());
        Children.Add(_web);

        Loaded += async (_, _) => await StartAsync();

        // Çalışırken WebView2 sil/kur yapılmaz; cevap yarım kalırdı.
        _releaseTimer.Tick += (_, _) => ReleaseBrowser();

        // Gizlenince bırakma zamanlayıcısı başlar; yeniden görününce durur ve gerekirse tarayıcı kurulur.
        IsVisibleChanged += async (_, _) =>
        {
            if (IsVisible)
            {
                _releaseTimer.Stop();
                // Setup runs again here only after a release cleared _started. Before the first
                // load, IsLoaded is false and the Loaded handler does the first start.
                if (!_started && IsLoaded) await StartAsync();
            }
            else if (_started)
            {
                // A release countdown is only started for a browser that was set up.
                _releaseTimer.Start();
            }
        };
    }

    private static WebView2 NewWeb() => new() { DefaultBackgroundColor = System.Drawing.Color.White };

    /// <summary>
    /// Görünmez ve boştaysa WebView2'yi kapatıp yenisini kurar; yanıt sürüyorsa bir süre daha bekler.
    /// </summary>
    private void ReleaseBrowser()
    {
        // Stopped first, so each countdown ticks once. It is restarted below while a reply is
        // still running.
        _releaseTimer.Stop();
        // A view that became visible again or was never started keeps its browser.
        if (IsVisible || !_started) return;
        if (IsBusy)
        {
            _releaseTimer.Start();
            return;
        }

        // The new control is not set up yet. Clearing _started lets the next show call StartAsync,
        // which loads the page again; the page then sends "hazir" and the list and open
        // conversation are resent.
        Children.Remove(_web);
        _web.Dispose();
        _web = NewWeb();
        Children.Add(_web);
        _started = false;
    }

    /// <summary>Tarayıcının kurulu olup olmadığı.</summary>
    internal bool BrowserStarted => _started;

    public WebView2 Web => _web;

    public bool IsBusy => _running is not null;

    /// <summary>Sağ üstteki "Bugün kaldı: …" etiketi için; ağ sorunlarında çağrılmaz.</summary>
    public event EventHandler<string>? SummaryChanged;

    /// <summary>Arayüzü açar. Tarayıcı kurulu değilse bir kez çalışır.</summary>
    public async Task StartAsync()
    {
        if (_started) return;
        // Set before any await, so a second call during setup returns at once.
        _started = true;

        var uiFolder = Path.Combine(AppContext.BaseDirectory, "Asistan");
        if (!File.Exists(Path.Combine(uiFolder, "asistan.html")))
        {
            // Only asistan.html is checked, as the sign that the page files are present.
            throw new FileNotFoundException("Asistan ekranı dosyaları bulunamadı; Zenmetix'yu yeniden kurun.", uiFolder);
        }

        var root = Environment.GetEnvironmentVariable("ZENMETIX_ASSISTANT_ROOT");
        // Uses the same variable as the store, so a test root also gets its own browser profile
        // folder.
        var userData = root is { Length: > 0 }
            ? Path.Combine(root, "WebView2")
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Zenmetix", "WebView2-Asistan");

        var environment = await CoreWebView2Environment.CreateAsync(null, userData);
        await _web.EnsureCoreWebView2Async(environment);

        var core = _web.CoreWebView2;
        core.Settings.AreDevToolsEnabled = false;
        core.Settings.IsStatusBarEnabled = false;
        core.Settings.IsZoomControlEnabled = true;
        core.Settings.AreBrowserAcceleratorKeysEnabled = false;
        // Requests from other origins are denied access to the mapped folder; the page under the
        // virtual host can still load its own files.
        core.SetVirtualHostNameToFolderMapping(VirtualHost, uiFolder, CoreWebView2HostResourceAccessKind.Deny);

        core.NewWindowRequested += (_, e) =>
        {
            // New windows are never opened in the control; their address is handed to OpenLink.
            e.Handled = true;
            OpenLink(e.Uri);
        };

        core.NavigationStarting += (_, e) =>
        {
            if (!e.Uri.StartsWith("https://" + VirtualHost + "/", StringComparison.OrdinalIgnoreCase))
            {
                e.Cancel = true;
                OpenLink(e.Uri);
            }
        };

        core.WebMessageReceived += (_, e) =>
        {
            try
            {
                // The document is disposed when OnMessage returns, so OnMessage must not keep
                // JsonElement values beyond that call.
                using var message = JsonDocument.Parse(e.WebMessageAsJson);
                OnMessage(message.RootElement);
            }
            catch (JsonException)
            {
                // Kendi sayfamız şemayı bozmaz; yine de bir şey çökmesin.
            }
        };

        core.Navigate("https://" + VirtualHost + "/asistan.html");
    }

    private void Post(object message)
    {
        // Serialized on the calling thread and posted through the dispatcher, so code on any
        // thread can call this. The null check skips posting while the control has no core.
        var json = JsonSerializer.Serialize(message);
        Dispatcher.BeginInvoke(() => _web.CoreWebView2?.PostWebMessageAsJson(json));
    }

    private static string Str(JsonElement m, string name) =>
        m.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";

    private void OnMessage(JsonElement m)
    {
        // Unknown message types are ignored.
        switch (Str(m, "t"))
        {
            case "hazir":
                SendList();
                if (_openId is not null) SendConversation(_openId);
                // The status refresh runs without being awaited, so listing is not delayed by the
                // network.
                _ = RefreshStatusAsync();
                break;

            case "ac":
                _openId = Str(m, "id");
                SendConversation(_openId);
                break;

            case "gonder":
                // An empty id makes Send start a new conversation.
                Send(Str(m, "id"), Str(m, "metin"), Str(m, "model"));
                break;

            case "yeniden":
                Regenerate(Str(m, "id"), Str(m, "model"));
                break;

            case "durdur":
                _running?.Cancel();
                break;

            case "yeniden-adlandir":
                _store.Rename(Str(m, "id"), Str(m, "baslik"));
                SendList();
                break;

            case "sil":
                var deleted = Str(m, "id");
                // A reply still streaming for this conversation is cancelled before its file and
                // index entry are removed.
                if (_streaming?.Id == deleted) _running?.Cancel();
                _store.Delete(deleted);
                if (_openId == deleted) _openId = null;
                SendList();
                break;

            case "kopyala":
                // COMException means the clipboard is held elsewhere; the copy is dropped.
                try { Clipboard.SetText(Str(m, "d")); } catch (COMException) { /* pano meşgul; boş geç */ }
                break;

            case "durum":
                _ = RefreshStatusAsync();
                break;

            case "claude-onay":
                // Only a JSON true gives consent. Any other value, or no "evet" property,
                // withdraws it.
                _store.ClaudeConsent = m.TryGetProperty("evet", out var onay) && onay.ValueKind == JsonValueKind.True;
                _ = RefreshStatusAsync();
                break;
        }
    }

    private void SendList() => Post(new
    {
        t = "liste",
        liste = _store.All().Select(c => new { id = c.Id, baslik = c.Title, t = c.Updated.ToUnixTimeMilliseconds() })
    });

    private void SendConversation(string id)
    {
        // Yanıt sürerken bellekteki konuşma ve o ana kadar gelen yarım metin gönderilir.
        var inFlight = _streaming?.Id == id;
        // While streaming, the in-memory object already holds the new user turn, and the stored
        // copy is not read.
        var conversation = inFlight ? _streaming : _store.Get(id);
        if (conversation is null) return;
        Post(new
        {
            t = "konusma",
            id = conversation.Id,
            baslik = conversation.Title,
            mesajlar = conversation.Messages.Select(x => new { role = x.Role, content = x.Content }),
            uretiliyor = inFlight,
            yarim = inFlight ? _partial.ToString() : ""
        });
    }

    private async Task RefreshStatusAsync()
    {
        try
        {
            var s = await _client.StatusAsync();
            Post(new
            {
                t = "durum",
                acik = s.Acik,
                kalan = s.Kalan,
                gunluk = s.Gunluk,
                enUzun = s.EnUzunMesaj,
                modeller = s.Modeller.Select(x => new { id = x.Id, ad = x.Ad }),
                claude = s.Claude is null ? null : new
                {
                    id = s.Claude.Id,
                    ad = s.Claude.Ad,
                    acik = s.Claude.Acik,
                    gunluk = s.Claude.Gunluk,
                    kalan = s.Claude.Kalan,
                    neden = s.Claude.Neden ?? ""
                },
                onay = _store.ClaudeConsent
            });

            // Raised only when the status call succeeds; a server error sends an error status to
            // the page instead.
            SummaryChanged?.Invoke(this, s.Acik
                ? $"Asistan: bugün {s.Kalan} mesaj hakkınız kaldı"
                : "Asistan şu an kullanılamıyor");
        }
        catch (AssistantServerException e)
        {
            Post(new { t = "durum", hata = e.Message });
        }
    }

    private void Send(string id, string text, string model)
    {
        text = text.Trim();
        // Onay verilmemişse Claude yerine varsayılan model kullanılır.
        if (model == ClaudeModel && !_store.ClaudeConsent) model = "";
        // Empty text and sends during a running reply are dropped without any message to the page.
        if (text.Length == 0 || _running is not null) return;

        // An empty or unknown id creates a new conversation titled from the text and tells the
        // page with "olustu".
        var conversation = id.Length > 0 ? _store.Get(id) : null;
        if (conversation is null)
        {
            conversation = _store.Create(text);
            _openId = conversation.Id;
            Post(new { t = "olustu", id = conversation.Id, baslik = conversation.Title });
        }

        conversation.Messages.Add(new ChatTurn { Role = "user", Content = text });
        // The user turn is saved before answering, so it stays even if the reply fails or is
        // cancelled.
        _store.Save(conversation);
        SendList();
        // Not awaited. AnswerAsync sets _running before its first await, so a send that arrives
        // right after sees the view as busy.
        _ = AnswerAsync(conversation, model);
    }

    private void Regenerate(string id, string model)
    {
        // Onay verilmemişse Claude yerine varsayılan model kullanılır.
        if (model == ClaudeModel && !_store.ClaudeConsent) model = "";
        if (_running is not null || _store.Get(id) is not { } conversation) return;

        // Sondaki asistan yanıtları silinir, ardından yanıt yeniden üretilir.
        while (conversation.Messages.Count > 0 && conversation.Messages[^1].Role == "assistant")
            conversation.Messages.RemoveAt(conversation.Messages.Count - 1);
        // A conversation holding only assistant turns ends up empty and is not answered.
        if (conversation.Messages.Count == 0) return;

        _store.Save(conversation);
        _ = AnswerAsync(conversation, model);
    }

    private async Task AnswerAsync(Conversation conversation, string model)
    {
        // A new token source for each reply. Stop, "durdur" and deleting the conversation cancel
        // it.
        _running = new CancellationTokenSource();
        _streaming = conversation;
        _partial.Clear();
        Post(new { t = "yanit-basladi", id = conversation.Id });

        string? error = null;
        bool cancelled = false;

        try
        {
            // The token goes both to ChatAsync and to the enumerator, so cancellation reaches
            // either side.
            var events = _client.ChatAsync(conversation.Messages, model, _running.Token);
            var e = events.GetAsyncEnumerator(_running.Token);
            try
            {
                while (await e.MoveNextAsync())
                {
                    var ev = e.Current;
                    // Events carrying an AssistantMessage are skipped; only the Kind of the other
                    // events drives the page.
                    if (ev.AssistantMessage is not null) continue;

                    if (ev.Kind == AssistantEventKind.Text)
                    {
                        _partial.Append(ev.Text);
                        Post(new { t = "metin", id = conversation.Id, d = ev.Text });
                    }
                    else if (ev.Kind == AssistantEventKind.Tool)
                    {
                        Post(new { t = "arac", id = conversation.Id, ad = ev.Tool, d = ev.Text });
                    }
                    else if (ev.Kind == AssistantEventKind.End)
                    {
                        // The assistant turn is added and saved only on End. A cancelled or failed
                        // reply leaves just the user turn saved earlier.
                        conversation.Messages.Add(new ChatTurn { Role = "assistant", Content = _partial.ToString() });
                        _store.Save(conversation);
                        SendList();
                    }
                }
            }
            catch (AssistantServerException server) when (server.Why == AssistantError.Quota)
            {
                // Quota, unauthorized and offline cases set neither error nor cancelled. After
                // their own message, the page still gets "tamam"; for example, a quota stop sends
                // "kota" and then "tamam".
                Post(new { t = "kota", mesaj = server.UpgradeUrl });
            }
            catch (AssistantServerException server) when (server.Why == AssistantError.Unauthorized)
            {
                Post(new { t = "yetkisiz" });
            }
            catch (AssistantOffline)
            {
                Post(new { t = "cevrimdisi" });
            }
            catch (OperationCanceledException)
            {
                cancelled = true;
            }
            catch (AssistantServerException server)
            {
                // Other server errors show the server's text; any other exception gets the fixed
                // text below.
                error = server.Message;
            }
            catch (Exception)
            {
                error = "Aklınızdaki soruya da bakalım, ilk aşama hizmeti iyileştiriyorduk."
                        + " Bir iki dakika sonra tekrar deneyin.";
            }
            finally
            {
                // The enumerator is disposed on every path, including cancellation.
                await e.DisposeAsync();
            }
        }
        finally
        {
            // The outer finally clears the busy state even if disposal throws, so IsBusy turns
            // false and a new send or a release can go ahead.
            _running.Dispose();
            _running = null;
            _streaming = null;
        }

        // The outcome is posted after the busy state is cleared, so the page can send again as
        // soon as it arrives.
        if (cancelled) Post(new { t = "iptal", id = conversation.Id });
        else if (error is not null) Post(new { t = "hata", id = conversation.Id, mesaj = error });
        else Post(new { t = "tamam", id = conversation.Id });
    }

    /// <summary>Çalışan yanıtı keser.</summary>
    public void Stop() => _running?.Cancel();
}
