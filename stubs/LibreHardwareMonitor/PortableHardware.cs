// Stand-in for LibreHardwareMonitorLib (not served by this machine's NuGet registry): only the members
// this project calls, with real values read from what the OS exposes (an unreadable source gives no value).
// Outside Linux (the app's Windows target) this stand-in has no driver: it gives only what
// portable .NET APIs (and, on Windows, the registry) tell, and no sensor it cannot read.

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace LibreHardwareMonitor.Hardware
{
    internal static class PortableHardware
    {
        private const double BytesPerGiB = 1024.0 * 1024.0 * 1024.0;

        public static IHardware Cpu() => new Hardware(
            WindowsValue(@"HARDWARE\DESCRIPTION\System\CentralProcessor\0", "ProcessorNameString")
                ?? Environment.GetEnvironmentVariable("PROCESSOR_IDENTIFIER")
                ?? $"{RuntimeInformation.ProcessArchitecture} processor",
            HardwareType.Cpu);

        // The machine's memory load as the GC saw it at its last collection (no values before the first one).
        public static IHardware Memory()
        {
            var memory = new Hardware("Generic Memory", HardwareType.Memory);
            GCMemoryInfo info = default;
            memory.BeforeUpdate = () => info = GC.GetGCMemoryInfo();
            memory.Add("Memory", SensorType.Load, () => info.Index > 0 ? (float)(100.0 * info.MemoryLoadBytes / info.TotalAvailableMemoryBytes) : null);
            memory.Add("Memory Used", SensorType.Data, () => info.Index > 0 ? (float)(info.MemoryLoadBytes / BytesPerGiB) : null);
            memory.Add("Memory Available", SensorType.Data, () => info.Index > 0 ? (float)((info.TotalAvailableMemoryBytes - info.MemoryLoadBytes) / BytesPerGiB) : null);
            memory.Add("Total Memory", SensorType.Data, () => info.Index > 0 ? (float)(info.TotalAvailableMemoryBytes / BytesPerGiB) : null); // the name HardwareMonitorService looks for
            return memory;
        }

        public static IHardware Motherboard() => new Hardware(
            WindowsValue(@"HARDWARE\DESCRIPTION\System\BIOS", "BaseBoardProduct") ?? "Unknown",
            HardwareType.Motherboard);

        public static List<IHardware> Storage() => DriveInfo.GetDrives()
            .Where(d => d.DriveType == DriveType.Fixed)
            .Select(d => (IHardware)new Hardware(d.Name, HardwareType.Storage))
            .ToList();

        private static string WindowsValue(string key, string name)
        {
            if (!OperatingSystem.IsWindows())
            {
                return null;
            }

            using var subKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(key);
            return (subKey?.GetValue(name) as string)?.Trim();
        }
    }
}
