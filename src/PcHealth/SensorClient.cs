using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Windows.Threading;

namespace Zenmetix.App.Modules.PcHealth;

// Uygulama donanımı kendisi okumaz; yükseltilmiş tek bir çocuk süreç tutar ve
// onun yazdığı anlık görüntüleri yayımlar.
public sealed class SensorClient : IDisposable
{
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(2) };
    private Process? _process;
    private DateTime _lastWrite;

    // Her başlatma için yeni, tahmin edilemeyen bir dosya adı.
    private static string NewFile() => Path.Combine(Path.GetTempPath(),
        $"zenmetix-algilayici-{Environment.ProcessId}-{Guid.NewGuid():N}.json");
    private string _file = NewFile();

    public event EventHandler<SensorFile>? Updated;
    public SensorFile? Latest { get; private set; }
    public bool IsRunning => _process is { HasExited: false };

    public SensorClient() => _timer.Tick += (_, _) => Poll();

    // False: kullanıcı yükseltme penceresini iptal etti.
    public bool Start()
    {
        if (IsRunning) return true;
        var executable = Environment.ProcessPath
            ?? throw new InvalidOperationException("Zenmetix'nun yolu bulunamadı.");
        try
        {
            // The marker must exist before the helper starts, because the helper exits as soon as
            // it finds no marker.
            File.WriteAllText(_file + ".okundu", "");
            _process = Process.Start(new ProcessStartInfo(
                executable, $"{SensorHost.Argument} \"{_file}\" {Environment.ProcessId}")
            { UseShellExecute = true, Verb = "runas", WindowStyle = ProcessWindowStyle.Hidden });
        }
        catch (Win32Exception exception) when (exception.NativeErrorCode == 1223)
        {
            return false;
        }

        _timer.Start();
        return _process is not null;
    }

    private void Poll()
    {
        try
        {
            // İşaret dosyasının zaman damgası algılayıcıya okuyanın hâlâ
            // canlı olduğunu söyler.
            File.SetLastWriteTime(_file + ".okundu", DateTime.Now);
            // Comparing timestamps skips files that were already parsed, so Updated fires only for
            // new snapshots.
            if (!File.Exists(_file) || File.GetLastWriteTime(_file) == _lastWrite)
                return;
            _lastWrite = File.GetLastWriteTime(_file);
            // A JSON null parses to null here and is skipped without replacing Latest.
            if (JsonSerializer.Deserialize<SensorFile>(File.ReadAllText(_file)) is not { } data)
                return;
            Latest = data;
            Updated?.Invoke(this, data);
        }
        catch (Exception exception)
            when (exception is IOException or JsonException or UnauthorizedAccessException)
        {
            // Tamamlanmayan yazmalar zamanlayıcıyı öldürmez.
        }
    }

    public bool Restart()
    {
        Stop();
        Latest = null;
        _lastWrite = default;
        // A fresh file name keeps the new helper away from files the old one may still be writing
        // or deleting.
        _file = NewFile();
        return Start();
    }

    private void Stop()
    {
        _timer.Stop();
        try
        {
            // Removing the marker tells a running helper to exit on its next loop.
            File.Delete(_file + ".okundu");
            File.Delete(_file);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }

        _process?.Dispose();
        _process = null;
    }

    // Sadece bu sayfadayken okuma.
    public void Pause() => _timer.Stop();

    public bool Resume()
    {
        if (IsRunning)
        {
            Poll();
            _timer.Start();
            return true;
        }

        // Çocuk dışarıdan bittiyse bayat dosyayı bırakır ve çağırana
        // yeniden başlatması gerektiğini söyler.
        if (_process is null) return true;
        Stop();
        Latest = null;
        _lastWrite = default;
        _file = NewFile();
        return false;
    }

    public void Dispose()
    {
        // Bekleyen Tick, süreç ölürken Latest alanlarına yazma yarışı açmasın.
        _timer.Stop();
        try
        {
            File.Delete(_file + ".okundu");
            if (_process is not null && !_process.HasExited)
                _process.Kill();
        }
        catch (Exception)
        {
            // Oturum bizden önce çıkmış olabilir.
        }
        _process?.Dispose();
        _process = null;

        // Bu sürecin PID'ini taşıyan tüm algılayıcı dosyalarını süpürür.
        try
        {
            // Snapshots left behind by earlier Restart calls carry the same PID prefix, so they
            // are removed here too.
            foreach (var path in Directory.EnumerateFiles(
                Path.GetTempPath(), $"zenmetix-algilayici-{Environment.ProcessId}-*"))
            {
                try { File.Delete(path); }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }
}
