/*
 * Holds one point-in-time picture of a PC: identity, OS, firmware, CPU, GPUs, memory, disks,
 * network adapters, battery and events, plus a list of error strings. Every property is init-only,
 * so values are fixed once the object initializer finishes. String and list properties default to
 * empty strings and empty arrays, so readers can enumerate or print them without null checks;
 * nullable members stay null when unset.
 */
namespace Zenmetix.App.Modules.PcHealth
{
    public sealed class HealthSnapshot
    {
        /// <summary>
        /// Defaults to local time at construction unless the initializer supplies a value.
        /// </summary>
        public System.DateTime Taken { get; init; } = System.DateTime.Now;
        public string ComputerName { get; init; } = System.Environment.MachineName;
        public string Manufacturer { get; init; } = "";
        public string Model { get; init; } = "";
        public string Windows { get; init; } = "";
        public string Bios { get; init; } = "";
        public System.DateTime? LastBoot { get; init; }
        public System.DateTime? InstallDate { get; init; }
        public System.Collections.Generic.IReadOnlyList<DiskInfo> Disks { get; init; } = System.Array.Empty<DiskInfo>();
        public string Motherboard { get; init; } = "";
        public string Cpu { get; init; } = "";
        public int Cores { get; init; }
        public int Threads { get; init; }
        public int MaxClockMhz { get; init; }
        public System.DateTime? BiosDate { get; init; }
        public string CpuCache { get; init; } = "";
        /// <summary>
        /// Three-state: null when not set, otherwise true or false.
        /// </summary>
        public System.Nullable<bool> Virtualization { get; init; }
        // GPU: Name, VRAM, driver version, driver date, display mode
        public System.Collections.Generic.IReadOnlyList<(string Name, long VramBytes, string DriverVersion, System.DateTime? Date, string Mode)> Gpus { get; init; } =
            System.Array.Empty<(string, long, string, System.DateTime?, string)>();
        // RAM modules: Slot, Size, Speed MHz, Type, Manufacturer, PartNumber
        public System.Collections.Generic.IReadOnlyList<(string Slot, long Size, int SpeedMhz, string Type, string Manufacturer, string PartNumber)> MemoryModules { get; init; } =
            System.Array.Empty<(string, long, int, string, string, string)>();
        // Network: Adapter (connection name), Name (description), Type, Speed, MAC, IP
        public System.Collections.Generic.IReadOnlyList<(string Adapter, string Name, string Type, long Speed, string Mac, string Ip)> Networks { get; init; } =
            System.Array.Empty<(string, string, string, long, string, string)>();
        public long TotalMemory { get; init; }
        public long AvailableMemory { get; init; }
        public int MemorySlots { get; init; }
        public double? BatteryHealth
        {
            get
            {
                var _b = Battery;
                // Lifted comparison `null > 0` is false, so a null capacity also returns null
                // here, before `.Value` can throw.
                if (_b is null || !(_b.DesignMilliwattHours > 0) || !(_b.FullMilliwattHours > 0)) return null;
                // Full capacity as a percentage of design, capped at 100 and rounded to a whole
                // number: design 50000, full 42500 gives 85; full 52000 gives 104, capped to 100.
                return System.Math.Round(System.Math.Min(100d, 100d * _b.FullMilliwattHours.Value / _b.DesignMilliwattHours.Value));
            }
        }
        public BatteryInfo? Battery { get; init; }
        public System.Collections.Generic.IReadOnlyList<HealthEvent> Events { get; init; } = System.Array.Empty<HealthEvent>();
        public System.Collections.Generic.IReadOnlyList<string> Errors { get; init; } = System.Array.Empty<string>();
    }
}
