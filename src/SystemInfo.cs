using System.Runtime.InteropServices;
using Microsoft.VisualBasic.Devices;
using Microsoft.Win32;

namespace CyroVio;

/// <summary>
/// What the device reports about itself; RamBytes and ActiveRamBytes are 0 when unknown.
/// </summary>
internal sealed record SystemInfo(
    string OsVersion,
    string Architecture,
    string DeviceName,
    string CpuModel,
    ulong RamBytes,
    string Gpu,
    ulong ActiveRamBytes);

internal static class SystemInfoCollector
{
    private const string Unknown = "unknown";

    /// <summary>
    /// Never throws: a source the host lacks falls back to "unknown", or 0 for memory.
    /// </summary>
    public static SystemInfo Collect()
    {
        var total = Read(() => new ComputerInfo().TotalPhysicalMemory, 0UL);
        var available = Read(() => new ComputerInfo().AvailablePhysicalMemory, 0UL);
        return new SystemInfo(
            Read(() => Environment.OSVersion.VersionString, Unknown),
            Read(() => RuntimeInformation.OSArchitecture.ToString().ToLowerInvariant(), Unknown),
            Read(() => Environment.MachineName, Unknown),
            Read(() => Registry.GetValue(@"HKEY_LOCAL_MACHINE\HARDWARE\DESCRIPTION\System\CentralProcessor\0", "ProcessorNameString", null) as string, Unknown),
            total,
            Read(() => Registry.GetValue(@"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Control\Class\{4d36e968-e325-11ce-bfc1-08002be10318}\0000", "DriverDesc", null) as string, Unknown),
            total > available ? total - available : 0);
    }

    private static T Read<T>(Func<T?> source, T fallback)
    {
        try
        {
            var value = source();
            return value is null || value is string { Length: 0 } ? fallback : value;
        }
        catch
        {
            return fallback;
        }
    }
}
