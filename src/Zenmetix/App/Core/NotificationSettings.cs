using System.IO;

namespace Zenmetix.App.Core;

/// <summary>
/// Bildirimlerin sessize alınıp alınmadığı; seçim <see cref="Env.Root"/> altındaki bir dosyada
/// kalıcıdır. Changed, değer her değiştiğinde ayarlayan iş parçacığında çağrılır.
/// </summary>
public static class NotificationSettings
{
    private static readonly object Gate = new();

    private static string MarkerFile => Path.Combine(Env.Root, "bildirimler-kapali");

    public static event EventHandler? Changed;

    public static bool Muted
    {
        get
        {
            try { return File.Exists(MarkerFile); }
            catch (Exception) { return false; }
        }
        set
        {
            lock (Gate)
            {
                if (value == Muted) return;
                try
                {
                    if (value)
                    {
                        Directory.CreateDirectory(Env.Root);
                        File.WriteAllText(MarkerFile, "Bildirimler kapalı.");
                    }
                    else File.Delete(MarkerFile);
                }
                catch (Exception error) when (error is IOException or UnauthorizedAccessException) { return; }
            }
            Changed?.Invoke(null, EventArgs.Empty);
        }
    }
}
