/*
 * Holds one upload or download: its two paths, its size and its live progress. Each settable
 * progress property goes through Set, which also announces the computed texts that depend on it,
 * so bound views refresh together. Name and Target are picked by direction: the file name comes
 * from the source side, and Target is the destination path.
 */
using System.ComponentModel;
using System.IO;

namespace Zenmetix.App.Modules.Remote.Files;

/// <summary>
/// One upload or download.
/// </summary>
public sealed class TransferItem : INotifyPropertyChanged
{
    private long _transferred;
    private double _speed;
    private TransferState _state;
    private string _message;

    /// <summary>
    /// Per-item cancellation source, exposed internally for whoever runs the transfer; it is not
    /// created here.
    /// </summary>
    internal CancellationTokenSource? Cancel;

    public TransferItem(TransferDirection direction, string localPath, string remotePath, long size)
    {
        Direction = direction;
        LocalPath = localPath;
        RemotePath = remotePath;
        Size = size;
        _message = "";
    }

    public TransferDirection Direction { get; }
    public string LocalPath { get; set; }
    public string RemotePath { get; set; }
    public long Size { get; set; }

    public string Name => Direction == TransferDirection.Upload ? Path.GetFileName(LocalPath) : Files.RemotePath.Name(RemotePath);
    public string DirectionText => Direction == TransferDirection.Upload ? "↑" : "↓";
    public string Target => Direction == TransferDirection.Upload ? RemotePath : LocalPath;

    public long Transferred { get => _transferred; set => Set(ref _transferred, value, nameof(Transferred), nameof(ProgressText), nameof(Percent)); }
    public double Speed { get => _speed; set => Set(ref _speed, value, nameof(Speed), nameof(ProgressText)); }
    public TransferState State { get => _state; set => Set(ref _state, value, nameof(State), nameof(StateText), nameof(ProgressText), nameof(Percent)); }
    public string Message { get => _message; set => Set(ref _message, value, nameof(Message), nameof(StateText)); }

    /// <summary>
    /// For example, with Size 200 and Transferred 50 the value is 25, and it is capped at 100. A
    /// zero-size item shows 100 only once Done.
    /// </summary>
    public double Percent => Size > 0 ? Math.Min(100d, Transferred * 100d / Size) : State == TransferState.Done ? 100 : 0;

    public string ProgressText => State switch
    {
        TransferState.Running => Bytes.Format(Transferred) + " / " + Bytes.Format(Size)
            + (Speed > 0 ? "  ·  " + Bytes.Format((long)Speed) + "/sn" + (Speed > 1 && Size > Transferred ? "  ·  " + Remaining(TimeSpan.FromSeconds((Size - Transferred) / Speed)) : "") : ""),
        TransferState.Done => Bytes.Format(Size),
        _ => Size > 0 ? Bytes.Format(Size) : ""
    };

    /// <summary>
    /// For example, 3725 seconds gives TotalHours of about 1.03 and shows "1 sa 2 dk". Anything
    /// under a second still shows 1.
    /// </summary>
    private static string Remaining(TimeSpan t) => t.TotalHours >= 1 ? $"{(int)t.TotalHours} sa {t.Minutes} dk kaldı"
        : t.TotalMinutes >= 1 ? $"{(int)t.TotalMinutes} dk {t.Seconds} sn kaldı" : $"{Math.Max(1, t.Seconds)} sn kaldı";

    public string StateText => State switch
    {
        TransferState.Waiting => "Bekliyor",
        TransferState.Running => "Aktarılıyor",
        TransferState.Done => "Tamam",
        TransferState.Failed => "Hata: " + Message,
        TransferState.Cancelled => "İptal edildi",
        _ => Message.Length > 0 ? Message : "Atlandı"
    };

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Equal values return early, so no event fires. Otherwise the named property is raised first,
    /// followed by each dependent computed property.
    /// </summary>
    private void Set<T>(ref T field, T value, string name, params string[] also)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
            return;
        field = value;
        PropertyChanged?.Invoke(this, new(name));
        foreach (string other in also)
            PropertyChanged?.Invoke(this, new(other));
    }
}
