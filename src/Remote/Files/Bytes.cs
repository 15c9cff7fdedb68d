namespace Zenmetix.App.Modules.Remote.Files;

/// <summary>Okunur boyut metni ("1,5 KB"); biçim PcHealth'teki HealthCollector.Size ile aynıdır.</summary>
public static class Bytes
{
    public static string Format(long bytes) => PcHealth.HealthCollector.Size(bytes);
}
