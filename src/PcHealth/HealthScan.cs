/*
 * Immutable records carry the results of a PC health scan: findings with advice, logged events,
 * disks with their volumes, and battery readings; they only hold data and compute nothing.
 */
using System.Management;

namespace Zenmetix.App.Modules.PcHealth;

public sealed record Finding(Severity Severity, string Area, string Text, string Advice);

public sealed record HealthEvent(DateTime Time, string Kind, string Source, int Id, string Message);

public sealed record DiskInfo(int Number, string Model, string Kind, string Bus, long Size, string Health,
    string Operational, string Serial, string Firmware, IReadOnlyList<VolumeInfo> Volumes);

public sealed record VolumeInfo(string Letter, string Label, string Format, long Size, long Free);

/// <summary>
/// Each battery number is nullable, so any single reading can be absent while the others are set.
/// </summary>
public sealed record BatteryInfo(int? DesignMilliwattHours, int? FullMilliwattHours, int? CycleCount,
    int? ChargePercent, string Status, string Chemistry, string Name);
