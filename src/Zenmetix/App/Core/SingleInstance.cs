using System.IO;
using System.IO.Pipes;
using System.Text;

namespace Zenmetix.App.Core;

/// <summary>
/// Kullanıcı başına tek Zenmetix örneği. İlk örnek adlı bir mutex'i sahiplenir ve adlı bir kanalı
/// dinler; sonraki başlatmalar dosyalarını bu kanaldan ilk örneğe verir ve kapanır.
/// İleti: dosya sayısı ve UTF-8 yollar (BinaryWriter); yanıt tek bayttır (1 = alındı).
/// </summary>
public static class SingleInstance
{
    private static readonly string Name = "Zenmetix-" + Environment.UserName;
    private static readonly object Gate = new();
    private static readonly List<IReadOnlyList<string>> Queue = [];
    private static Action<IReadOnlyList<string>>? _handler;
    private static Mutex? _mutex;
    private static bool _listening;

    /// <summary>Birincil örnek olmayı dener; wait kadar bekler.</summary>
    public static bool TryClaim(TimeSpan wait)
    {
        var mutex = _mutex ?? new Mutex(false, @"Local\" + Name);
        bool owned;
        try { owned = mutex.WaitOne(wait); }
        catch (AbandonedMutexException) { owned = true; }   // önceki örnek kapanmadan çöktü
        if (owned) _mutex = mutex;
        else if (_mutex is null) mutex.Dispose();
        return owned;
    }

    /// <summary>Dosyaları açık örneğe verir; boş liste de gönderilir ki pencere öne gelsin.
    /// Açık örnek aldığını bildirdiyse true döner.</summary>
    public static bool SendToExisting(string[] files)
    {
        try
        {
            using var pipe = new NamedPipeClientStream(".", Name, PipeDirection.InOut, PipeOptions.CurrentUserOnly);
            pipe.Connect(3000);
            using (var writer = new BinaryWriter(pipe, Encoding.UTF8, leaveOpen: true))
            {
                writer.Write(files.Length);
                foreach (var file in files) writer.Write(file);
                writer.Flush();
            }
            return pipe.ReadByte() == 1;
        }
        catch (Exception error) when (error is IOException or TimeoutException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>Sonraki örneklerden gelen istekleri arka planda dinler. İşleyici verilene dek
    /// gelenler sırayla bekletilir.</summary>
    public static void Listen()
    {
        lock (Gate)
        {
            if (_listening) return;
            _listening = true;
        }
        new Thread(Serve) { IsBackground = true, Name = "Zenmetix tek örnek" }.Start();
    }

    /// <summary>Gelen istekleri işleyiciye verir (arka plan iş parçacığında; işleyici kendi
    /// iş parçacığına geçer). Bekleyen istekler hemen verilir.</summary>
    public static void Deliver(Action<IReadOnlyList<string>> handler)
    {
        List<IReadOnlyList<string>> pending;
        lock (Gate)
        {
            _handler = handler;
            pending = [.. Queue];
            Queue.Clear();
        }
        foreach (var files in pending) handler(files);
    }

    private static void Serve()
    {
        while (true)
        {
            try
            {
                using var pipe = new NamedPipeServerStream(Name, PipeDirection.InOut, 1,
                    PipeTransmissionMode.Byte, PipeOptions.CurrentUserOnly);
                pipe.WaitForConnection();
                var files = new List<string>();
                using (var reader = new BinaryReader(pipe, Encoding.UTF8, leaveOpen: true))
                {
                    var count = reader.ReadInt32();
                    for (var i = 0; i < count; i++) files.Add(reader.ReadString());
                }
                pipe.WriteByte(1);
                pipe.Flush();

                Action<IReadOnlyList<string>>? handler;
                lock (Gate)
                {
                    handler = _handler;
                    if (handler is null) Queue.Add(files);
                }
                handler?.Invoke(files);
            }
            catch (Exception error) when (error is IOException or EndOfStreamException or UnauthorizedAccessException)
            {
                // bozuk ya da yarıda kalan istek: sıradakini bekle
            }
        }
    }
}
