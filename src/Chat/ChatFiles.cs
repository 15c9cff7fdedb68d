using System;
using System.Collections.Generic;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json.Nodes;
using System.Windows.Media.Imaging;

namespace Zenmetix.App.Modules.Chat;

/// <summary>
/// Text messages travel through the chat hub. A file stays on the sender's computer
/// and is fetched from there on request, over a transfer connection of its own.
///
/// Before the bytes are sent the file's name and size are told to the receiver.
///
/// Only the sender of a message serves its file, and only to the peer it was sent to,
/// to the sender's own other sessions, or to members of the group it was sent to.
/// Anyone else is told the file is not there.
/// </summary>
public sealed class ChatFiles
{
    /// <summary>
    /// A size equal to the limit is accepted; only a file longer than 100 MB is refused, and the
    /// message text states that same limit.
    /// </summary>
    public const long MaxSize = 100L * 1024 * 1024;

    private static readonly string[] ImageExtensions =
        [".jpg", ".jpeg", ".png", ".gif", ".bmp", ".webp", ".tif", ".tiff"];

    private readonly ChatService _chat;
    private readonly ChatConnection _connection;
    private readonly Dictionary<string, TaskCompletionSource<string>> _failures = new();
    private readonly string _outbox;
    private readonly string _cache;

    public ChatFiles(ChatService chat, ChatConnection connection, string root)
    {
        _chat = chat;
        _connection = connection;
        _outbox = Path.Combine(root, "gonderilen");
        _cache = Path.Combine(root, "resimler");
        Directory.CreateDirectory(_outbox);
        Directory.CreateDirectory(_cache);
    }

    public static string DownloadFolder
        => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
            "Downloads", "Zenmetix Sohbet");

    public static bool IsImage(string path)
        => Array.IndexOf(ImageExtensions, Path.GetExtension(path).ToLowerInvariant()) >= 0;

    public async Task<ChatAttachment> PrepareAsync(string path)
    {
        var info = new FileInfo(path);
        if (!info.Exists) throw new InvalidOperationException("Dosya bulunamadı.");
        if (info.Length > MaxSize)
            throw new InvalidOperationException($"{info.Name} çok büyük ({Size(info.Length)}). " +
                                                "En fazla 100 MB gönderilebilir.");

        // The local copy is what gets served to the receiver, so it stays in the app's
        // own folder and does not depend on the original still being there.
        var id = Guid.NewGuid().ToString("N");
        var copy = Path.Combine(_outbox, id + info.Extension.ToLowerInvariant());
        await Task.Run(() => File.Copy(path, copy, overwrite: true));
        _chat.History.SetFilePath(id, copy);

        // Images are read from the copy, not the original path.
        if (IsImage(path) && await Task.Run(() => Thumbnail(copy)) is var (base64, width, height))
            return new ChatAttachment("resim", id, info.Name, info.Length, base64, width, height);

        return new ChatAttachment("dosya", id, info.Name, info.Length, null, 0, 0);
    }

    private static (string Base64, int Width, int Height)? Thumbnail(string path)
    {
        try
        {
            using var stream = File.OpenRead(path);
            var decoder = BitmapDecoder.Create(stream,
                BitmapCreateOptions.IgnoreColorProfile, BitmapCacheOption.OnLoad);
            var frame = decoder.Frames[0];

            // Only a picture larger than the preview is scaled down.
            var scale = Math.Min(1.0, 360d / Math.Max(frame.PixelWidth, frame.PixelHeight));
            BitmapSource small = scale < 1
                ? new TransformedBitmap(frame, new System.Windows.Media.ScaleTransform(scale, scale))
                : frame;

            var encoder = new JpegBitmapEncoder { QualityLevel = 72 };
            encoder.Frames.Add(BitmapFrame.Create(small));
            using var memory = new MemoryStream();
            encoder.Save(memory);
            return (Convert.ToBase64String(memory.ToArray()), frame.PixelWidth, frame.PixelHeight);
        }
        catch (Exception ex) when (ex is NotSupportedException or FileFormatException
                                      or IOException or ArgumentException or InvalidOperationException)
        {
            // A picture that cannot be decoded is still sent, as a plain file without preview.
            return null;
        }
    }

    /// <summary>Sender side of a transfer. Called for each <c>dosya-iste</c> the hub relays.</summary>
    public async Task ServeAsync(long requester, string attachmentId, string request)
    {
        var path = _chat.History.FilePath(attachmentId);
        var owner = _chat.History.AttachmentOwner(attachmentId);
        // Item2 of the owner is the message's sender and Item1 its peer; a negative peer is a
        // group, and only then is group membership checked. The requester may also be this same
        // user on another session.
        var allowed = path is not null && owner is { } o && o.Item2 == _chat.Me.Id
                      && (requester == o.Item1 || requester == _chat.Me.Id
                                               || (o.Item1 < 0 && _chat.IsGroupMember(o.Item1, requester)));

        // a refusal looks the same whether the file is missing or not allowed
        if (path is null || !allowed)
        {
            await _connection.SendAsync(new JsonObject
            {
                ["t"] = "dosya-yok",
                ["istek"] = request,
            });
            return;
        }

        try
        {
            using var socket = await _connection.OpenTransferAsync(request, true, CancellationToken.None);

            // Nothing is sent until the other side signals that it is ready.
            var signal = new byte[256];
            using (var wait = new CancellationTokenSource(TimeSpan.FromSeconds(60)))
            {
                var result = await socket.ReceiveAsync(signal, wait.Token);
                // Any non-text signal, such as a close, ends the serve without sending anything.
                if (result.MessageType != WebSocketMessageType.Text) return;
            }

            var info = new FileInfo(path);
            var header = new JsonObject { ["ad"] = Path.GetFileName(path), ["boyut"] = info.Length }
                .ToJsonString();
            await socket.SendAsync(Encoding.UTF8.GetBytes(header),
                WebSocketMessageType.Text, true, CancellationToken.None);

            var buffer = new byte[64 * 1024];
            await using (var stream = File.OpenRead(path))
            {
                int read;
                // Frames are sent with endOfMessage false, so the whole file is one binary
                // message; the empty frame after the loop closes it.
                while ((read = await stream.ReadAsync(buffer)) > 0 && socket.State == WebSocketState.Open)
                    await socket.SendAsync(buffer.AsMemory(0, read), WebSocketMessageType.Binary, false, CancellationToken.None);

                if (socket.State == WebSocketState.Open)
                {
                    await socket.SendAsync(Array.Empty<byte>(), WebSocketMessageType.Binary, true, CancellationToken.None);
                    await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);

                    // the close handshake ends only when the receiver has read everything
                    using var wait = new CancellationTokenSource(TimeSpan.FromSeconds(60));
                    // With a 60 second limit; reading on lets the receiver's close frame arrive so
                    // the socket reaches Closed.
                    while (socket.State == WebSocketState.CloseSent)
                        await socket.ReceiveAsync(signal, wait.Token);
                }
            }
        }
        catch (Exception ex) when (ex is WebSocketException or IOException
                                      or AccountException or OperationCanceledException)
        { }
    }

    /// <summary>
    /// Returns where the file of a message is stored, fetching it first if it is not
    /// here yet. Only the sender of the message is asked.
    /// </summary>
    public async Task<string> GetAsync(ChatMessage message, IProgress<double>? progress,
        CancellationToken ct = default)
    {
        var attachment = message.Attachment ?? throw new InvalidOperationException("Mesajda dosya yok.");
        var local = _chat.History.FilePath(attachment.Id);
        if (local is not null) return local;

        var request = Guid.NewGuid().ToString("N");

        // If nobody can send it, say so at once rather than waiting out every second.
        // Registered before the request leaves, so a refusal that arrives first is seen.
        var failure = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Keyed by request id; the finally block removes it, so a refusal arriving after GetAsync
        // returns finds no entry and is dropped.
        lock (_failures) _failures[request] = failure;

        try
        {
            await _connection.SendAsync(new JsonObject
            {
                ["t"] = "dosya-iste",
                ["sahip"] = message.From,
                ["dosya"] = attachment.Id,
                ["istek"] = request,
            });

            // A refusal arrives quickly; without one the transfer goes ahead.
            var refused = await Task.WhenAny(failure.Task, Task.Delay(700, ct));
            if (refused == failure.Task) throw new InvalidOperationException(await failure.Task);

            var target = attachment.IsImage
                ? Path.Combine(_cache, attachment.Id + Path.GetExtension(attachment.Name).ToLowerInvariant())
                : UniquePath(DownloadFolder, attachment.Name);
            // The image id comes from the message and becomes part of the path, so an id holding
            // separators or dots could place the file outside the cache; this keeps it directly
            // inside.
            if (attachment.IsImage && !IsInFolder(_cache, target, attachment.Id))
                throw new InvalidOperationException("Dosya alınamadı: dosya kimliği geçersiz.");
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            // Bytes go to a side file first, so a broken download never sits under the final name
            // where FilePath would later return it.
            var temp = target + ".indiriliyor";

            using var socket = await _connection.OpenTransferAsync(request, false, ct);
            var buffer = new byte[64 * 1024];
            var size = attachment.Size;
            long received = 0;
            var header = true;

            await using (var output = File.Create(temp))
                while (socket.State == WebSocketState.Open)
                {
                    var frame = await socket.ReceiveAsync(buffer, ct);
                    if (frame.MessageType == WebSocketMessageType.Close) break;
                    if (frame.MessageType == WebSocketMessageType.Text)
                    {
                        // The first text frame is the sender's name and size header and is
                        // skipped; any later text frame ends the transfer.
                        if (header) { header = false; continue; }
                        await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, null, ct);
                        break;
                    }
                    await output.WriteAsync(buffer.AsMemory(0, frame.Count), ct);
                    received += frame.Count;
                    if (size > 0) progress?.Report(Math.Min(1, (double)received / size));
                }

            // A file that stopped halfway is not a file.
            if (received == 0 || size > 0 && received != size)
            {
                File.Delete(temp);
                // A refusal relayed through Failed wins over the socket's close reason; the
                // generic "no reply" reason is swapped for a longer hint to retry while the sender
                // is online.
                var why = failure.Task.IsCompleted ? await failure.Task : socket.CloseStatusDescription ?? "";
                throw new InvalidOperationException(why.Length > 0 && why != "Gönderen yanıt vermedi"
                    ? why
                    : "Dosya alınamadı: gönderenin bilgisayarında dosya yok ya da bağlantı koptu. " +
                      "Gönderen çevrimiçiyken yeniden deneyin.");
            }

            File.Move(temp, target, overwrite: true);
            _chat.History.SetFilePath(attachment.Id, target);
            return target;
        }
        catch (WebSocketException)
        {
            throw new InvalidOperationException("Dosya alınamadı: bağlantı koptu. Yeniden deneyin.");
        }
        finally
        {
            lock (_failures) _failures.Remove(request);
        }
    }

    public void Failed(string request, string message)
    {
        lock (_failures)
            if (_failures.TryGetValue(request, out var waiting))
                waiting.TrySetResult(message);
    }

    public static string Size(long bytes)
        => bytes >= 1024 * 1024 ? $"{bytes / 1024d / 1024:0.#} MB"
         : bytes >= 1024 ? $"{bytes / 1024d:0.#} KB"
         : $"{bytes} B";

    private static bool IsInFolder(string folder, string path, string id)
    {
        // An empty id, one with characters not allowed in a file name, or "." and ".." is refused
        // before the path is compared.
        if (id.Length == 0 || id.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || id is "." or "..")
            return false;
        var parent = Path.GetDirectoryName(Path.GetFullPath(path));
        return parent is not null && string.Equals(
            Path.TrimEndingDirectorySeparator(parent),
            Path.TrimEndingDirectorySeparator(Path.GetFullPath(folder)),
            StringComparison.OrdinalIgnoreCase);
    }

    private static string UniquePath(string folder, string name)
    {
        // Invalid characters are removed, not replaced; a name made only of them falls back to
        // "dosya".
        name = string.Concat(name.Split(Path.GetInvalidFileNameChars()));
        if (name.Length == 0) name = "dosya";
        var path = Path.Combine(folder, name);
        // Numbering starts at 2, e.g. "a.txt" then "a (2).txt", "a (3).txt". Another process can
        // still create the name after this check.
        for (var n = 2; File.Exists(path); n++)
            path = Path.Combine(folder, $"{Path.GetFileNameWithoutExtension(name)} ({n}){Path.GetExtension(name)}");
        return path;
    }
}
