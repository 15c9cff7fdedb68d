namespace Zenmetix.App.Modules.PcHealth;

/// <summary>Bulgunun ağırlığı; sıra önemli (en ağırı sonda, sıralama ve eşik karşılaştırmaları buna dayanır).</summary>
public enum Severity
{
    Good,
    Info,
    Warning,
    Danger,
}
