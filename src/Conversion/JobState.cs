namespace Zenmetix.App.Modules.Conversion;

/// <summary>Kuyruktaki bir dönüştürme işinin durumu; varsayılan değer Bekliyor'dur.</summary>
public enum JobState
{
    Waiting = 0,
    Working,
    Done,
    Failed,
}
