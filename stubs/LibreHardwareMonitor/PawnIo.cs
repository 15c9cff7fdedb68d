// Stand-in for LibreHardwareMonitorLib's PawnIO driver check (the library's NuGet package is not
// served here): the driver counts as installed when its uninstall entry names a version.
using Microsoft.Win32;

namespace LibreHardwareMonitor.PawnIo;

public static class PawnIo
{
    public static bool IsInstalled
    {
        get
        {
            if (!OperatingSystem.IsWindows()) return false;
            using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\PawnIO");
            return Version.TryParse(key?.GetValue("DisplayVersion") as string, out _);
        }
    }
}
