// Stand-in for LibreHardwareMonitorLib (not served by this machine's NuGet registry): only the members
// this project calls, with real values read from what the OS exposes (an unreadable source gives no value).
// Linux: hardware and sensors from /proc and /sys, named as LHM names them.
// A file that is absent or unreadable when Open() runs gives no sensor.

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace LibreHardwareMonitor.Hardware
{
    internal static class LinuxHardware
    {
        private const double KiBPerGiB = 1024.0 * 1024.0;
        private static readonly string[] CpuChips = { "coretemp", "k10temp", "zenpower" };
        private static readonly string[] OtherChips = { "amdgpu", "nvme", "drivetemp" };
        private static readonly string[] SuperIoPrefixes = { "nct", "it8", "f71", "w83" };
        private static readonly Dictionary<string, string> RaplNames = new Dictionary<string, string>
        {
            ["package-0"] = "CPU Package", ["core"] = "CPU Cores", ["uncore"] = "CPU Graphics", ["dram"] = "CPU Memory"
        };

        public static IHardware Cpu()
        {
            var cpuInfo = CpuInfo();
            var name = Field(cpuInfo.Values, "model name") ?? Field(cpuInfo.Values, "Hardware")
                ?? $"{RuntimeInformation.ProcessArchitecture} processor";
            var cpu = new Hardware(name, HardwareType.Cpu);

            // Load: busy share of /proc/stat time since the last Update (the first one: since boot).
            var previous = new Dictionary<string, (double Idle, double Total)>();
            var loads = new Dictionary<string, float>();
            var megahertz = new Dictionary<int, float>();
            var clocksFromCpuInfo = false;
            cpu.BeforeUpdate = () =>
            {
                ReadLoads(previous, loads);
                if (clocksFromCpuInfo)
                {
                    megahertz.Clear();
                    foreach (var (index, fields) in CpuInfo())
                    {
                        if (fields.TryGetValue("cpu MHz", out var text) && float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var mhz))
                        {
                            megahertz[index] = mhz;
                        }
                    }
                }
            };

            ReadLoads(new Dictionary<string, (double, double)>(), loads);
            var cores = loads.Keys.Where(k => k != "cpu").Select(k => int.Parse(k.Substring(3), CultureInfo.InvariantCulture)).OrderBy(n => n).ToList();
            if (loads.ContainsKey("cpu"))
            {
                cpu.Add("CPU Total", SensorType.Load, () => loads.TryGetValue("cpu", out var v) ? v : null);
            }

            foreach (var n in cores)
            {
                cpu.Add($"CPU Core #{n + 1}", SensorType.Load, () => loads.TryGetValue("cpu" + n, out var v) ? v : null);
            }

            foreach (var n in cores)
            {
                var freq = $"/sys/devices/system/cpu/cpu{n}/cpufreq/scaling_cur_freq";
                if (SysFs.Number(freq) != null)
                {
                    cpu.Add($"CPU Core #{n + 1}", SensorType.Clock, SysFs.Reader(freq, 0.001));
                }
                else if (cpuInfo.TryGetValue(n, out var fields) && fields.ContainsKey("cpu MHz"))
                {
                    clocksFromCpuInfo = true;
                    cpu.Add($"CPU Core #{n + 1}", SensorType.Clock, () => megahertz.TryGetValue(n, out var v) ? v : null);
                }
            }

            foreach (var dir in SysFs.Dirs("/sys/class/hwmon", "hwmon*").Where(d => CpuChips.Contains(ChipName(d))))
            {
                foreach (var i in SysFs.Indexes(dir, "temp", "_input"))
                {
                    var label = SysFs.Text(Path.Combine(dir, $"temp{i}_label"));
                    AddIfReadable(cpu, CpuTemperatureName(ChipName(dir), label, i), SensorType.Temperature, Path.Combine(dir, $"temp{i}_input"), 0.001);
                }
            }

            if (!cpu.Sensors.Any(s => s.SensorType == SensorType.Temperature))
            {
                var zone = SysFs.Dirs("/sys/class/thermal", "thermal_zone*").FirstOrDefault(z => SysFs.Text(Path.Combine(z, "type")) is string type
                    && (type == "x86_pkg_temp" || type.Contains("cpu", StringComparison.OrdinalIgnoreCase)));
                if (zone != null)
                {
                    AddIfReadable(cpu, "CPU Package", SensorType.Temperature, Path.Combine(zone, "temp"), 0.001);
                }
            }

            // Power from RAPL energy counters (usually readable by root only).
            foreach (var zone in SysFs.Dirs("/sys/class/powercap", "intel-rapl:*"))
            {
                if (RaplNames.TryGetValue(SysFs.Text(Path.Combine(zone, "name")) ?? "", out var sensorName) && SysFs.Number(Path.Combine(zone, "energy_uj")) != null)
                {
                    cpu.Add(sensorName, SensorType.Power, EnergyReader(zone));
                }
            }

            return cpu;
        }

        /// <summary>
        /// Only physical memory sensors are added here, unlike LibreHardwareMonitor's Generic
        /// Memory, which also reports virtual memory used, available and load.
        /// </summary>
        public static IHardware Memory()
        {
            var memory = new Hardware("Generic Memory", HardwareType.Memory);
            double? total = null, available = null;
            memory.BeforeUpdate = () =>
            {
                var info = MemInfo();
                total = info.TryGetValue("MemTotal", out var t) ? t / KiBPerGiB : null;
                available = info.TryGetValue("MemAvailable", out var a) ? a / KiBPerGiB : null;
            };

            var now = MemInfo();
            if (now.ContainsKey("MemTotal") && now.ContainsKey("MemAvailable"))
            {
                memory.Add("Memory", SensorType.Load, () => (float?)(100 * (total - available) / total));
                memory.Add("Memory Used", SensorType.Data, () => (float?)(total - available));
                memory.Add("Memory Available", SensorType.Data, () => (float?)available);
                memory.Add("Total Memory", SensorType.Data, () => (float?)total); // the name HardwareMonitorService looks for
            }

            return memory;
        }

        // The board, with one SuperIO sub-hardware per hwmon chip that has fans (or is a Super I/O chip).
        public static IHardware Motherboard()
        {
            var board = new Hardware(SysFs.Text("/sys/class/dmi/id/board_name") ?? "Unknown", HardwareType.Motherboard);
            var subs = new List<IHardware>();
            foreach (var dir in SysFs.Dirs("/sys/class/hwmon", "hwmon*"))
            {
                var chip = ChipName(dir);
                var fans = SysFs.Indexes(dir, "fan", "_input");
                if (CpuChips.Contains(chip) || OtherChips.Contains(chip) || (fans.Count == 0 && !SuperIoPrefixes.Any(chip.StartsWith)))
                {
                    continue;
                }

                var sub = new Hardware(chip, HardwareType.SuperIO);
                foreach (var i in fans)
                {
                    AddIfReadable(sub, $"Fan #{i}", SensorType.Fan, Path.Combine(dir, $"fan{i}_input"), 1);
                }

                foreach (var i in SysFs.Indexes(dir, "temp", "_input"))
                {
                    var label = SysFs.Text(Path.Combine(dir, $"temp{i}_label"));
                    AddIfReadable(sub, string.IsNullOrEmpty(label) ? $"Temperature #{i}" : label, SensorType.Temperature, Path.Combine(dir, $"temp{i}_input"), 0.001);
                }

                if (sub.Sensors.Length > 0)
                {
                    subs.Add(sub);
                }
            }

            board.SubHardware = subs.ToArray();
            return board;
        }

        // AMD GPUs through amdgpu's sysfs and hwmon files (other GPUs expose no readable sensors here).
        public static List<IHardware> Gpus()
        {
            var gpus = new List<IHardware>();
            foreach (var card in SysFs.Dirs("/sys/class/drm", "card*").Where(c => !Path.GetFileName(c).Contains('-')))
            {
                var device = Path.Combine(card, "device");
                var hwmon = SysFs.Dirs(Path.Combine(device, "hwmon"), "hwmon*").FirstOrDefault();
                if (SysFs.Text(Path.Combine(device, "vendor")) != "0x1002" || hwmon == null)
                {
                    continue;
                }

                var name = SysFs.Text(Path.Combine(device, "product_name")) ?? $"AMD Radeon {SysFs.Text(Path.Combine(device, "device"))}";
                var gpu = new Hardware(name, HardwareType.GpuAmd);
                foreach (var i in SysFs.Indexes(hwmon, "temp", "_input"))
                {
                    var label = SysFs.Text(Path.Combine(hwmon, $"temp{i}_label"));
                    var sensorName = label == "edge" ? "GPU Core" : label == "junction" ? "GPU Hot Spot" : label == "mem" ? "GPU Memory" : $"GPU Temperature #{i}";
                    AddIfReadable(gpu, sensorName, SensorType.Temperature, Path.Combine(hwmon, $"temp{i}_input"), 0.001);
                }

                AddIfReadable(gpu, "GPU Core", SensorType.Load, Path.Combine(device, "gpu_busy_percent"), 1);
                var vramUsed = Path.Combine(device, "mem_info_vram_used");
                var vramTotal = Path.Combine(device, "mem_info_vram_total");
                if (SysFs.Number(vramUsed) != null && SysFs.Number(vramTotal) > 0)
                {
                    gpu.Add("GPU Memory", SensorType.Load, () => (float?)(100 * SysFs.Number(vramUsed) / SysFs.Number(vramTotal)));
                }

                AddIfReadable(gpu, "GPU Core", SensorType.Clock, Path.Combine(hwmon, "freq1_input"), 1e-6);
                AddIfReadable(gpu, "GPU Memory", SensorType.Clock, Path.Combine(hwmon, "freq2_input"), 1e-6);
                var power = Path.Combine(hwmon, "power1_average");
                AddIfReadable(gpu, "GPU Package", SensorType.Power, SysFs.Number(power) != null ? power : Path.Combine(hwmon, "power1_input"), 1e-6);
                AddIfReadable(gpu, "GPU Fan", SensorType.Fan, Path.Combine(hwmon, "fan1_input"), 1);
                gpus.Add(gpu);
            }

            return gpus;
        }

        // One drive per /sys/block device with a device link (not loop, ram or zram), temperature from its hwmon.
        public static List<IHardware> Storage()
        {
            // Only temperature sensors are added per drive, unlike LibreHardwareMonitor's storage
            // hardware, which also reports a "Used Space" load and read/write activity.
            var disks = new List<IHardware>();
            foreach (var block in SysFs.Dirs("/sys/block", "*"))
            {
                var id = Path.GetFileName(block);
                var device = Path.Combine(block, "device");
                if (id.StartsWith("loop") || id.StartsWith("ram") || id.StartsWith("zram") || !Directory.Exists(device))
                {
                    continue;
                }

                var disk = new Hardware(SysFs.Text(Path.Combine(device, "model")) ?? id, HardwareType.Storage);
                var hwmon = SysFs.Dirs(device, "hwmon*").Concat(SysFs.Dirs(Path.Combine(device, "hwmon"), "hwmon*"))
                    .FirstOrDefault(d => SysFs.Indexes(d, "temp", "_input").Count > 0);
                foreach (var i in hwmon == null ? new List<int>() : SysFs.Indexes(hwmon, "temp", "_input"))
                {
                    AddIfReadable(disk, i == 1 ? "Temperature" : $"Temperature {i - 1}", SensorType.Temperature, Path.Combine(hwmon, $"temp{i}_input"), 0.001);
                }

                disks.Add(disk);
            }

            return disks;
        }

        private static void AddIfReadable(Hardware hardware, string name, SensorType type, string path, double factor)
        {
            if (SysFs.Number(path) != null)
            {
                hardware.Add(name, type, SysFs.Reader(path, factor));
            }
        }

        private static string ChipName(string hwmonDir) => SysFs.Text(Path.Combine(hwmonDir, "name")) ?? Path.GetFileName(hwmonDir);

        // LHM's names: Intel "CPU Package" / "CPU Core #n" (1-based), AMD "Core (Tctl/Tdie)" / "CCDn (Tdie)".
        private static string CpuTemperatureName(string chip, string label, int index) => label switch
        {
            null => index == 1 ? (chip == "coretemp" ? "CPU Package" : "Core (Tctl/Tdie)") : $"Temperature #{index}",
            "Package id 0" => "CPU Package",
            "Tctl" => "Core (Tctl/Tdie)",
            "Tdie" => "Core (Tdie)",
            _ when label.StartsWith("Core ") && int.TryParse(label.Substring(5), out var core) => $"CPU Core #{core + 1}",
            _ when label.StartsWith("Tccd") => $"CCD{label.Substring(4)} (Tdie)",
            _ => label
        };

        // Watts from a RAPL zone's energy counter: the first call only takes the starting point.
        private static Func<float?> EnergyReader(string zone)
        {
            var range = SysFs.Number(Path.Combine(zone, "max_energy_range_uj"));
            double? lastEnergy = null;
            long lastTime = 0;
            float? watts = null;
            return () =>
            {
                var energy = SysFs.Number(Path.Combine(zone, "energy_uj"));
                var seconds = (Stopwatch.GetTimestamp() - lastTime) / (double)Stopwatch.Frequency;
                if (energy == null || (lastEnergy != null && seconds < 0.05))
                {
                    return energy == null ? null : watts;
                }

                if (lastEnergy != null)
                {
                    var delta = energy.Value - lastEnergy.Value;
                    watts = (float)((delta < 0 && range != null ? delta + range.Value : delta) / 1e6 / seconds);
                }

                lastEnergy = energy;
                lastTime = Stopwatch.GetTimestamp();
                return watts;
            };
        }

        // Each "cpu"/"cpuN" line of /proc/stat gives the busy percentage since its previous reading.
        private static void ReadLoads(Dictionary<string, (double Idle, double Total)> previous, Dictionary<string, float> loads)
        {
            loads.Clear();
            foreach (var line in (SysFs.Text("/proc/stat") ?? "").Split('\n').Where(l => l.StartsWith("cpu")))
            {
                // user nice system idle iowait irq softirq steal (guest time is already inside user)
                var parts = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                var times = parts.Skip(1).Take(8).Select(t => double.TryParse(t, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : 0).ToArray();
                if (times.Length < 5)
                {
                    continue;
                }

                double idle = times[3] + times[4], total = times.Sum();
                previous.TryGetValue(parts[0], out var last);
                if (total > last.Total)
                {
                    loads[parts[0]] = (float)(100 * (1 - (idle - last.Idle) / (total - last.Total)));
                }

                previous[parts[0]] = (idle, total);
            }
        }

        // /proc/cpuinfo blocks by "processor" number (a block without one, e.g. ARM's "Hardware", is -1).
        private static Dictionary<int, Dictionary<string, string>> CpuInfo()
        {
            var result = new Dictionary<int, Dictionary<string, string>>();
            foreach (var block in (SysFs.Text("/proc/cpuinfo") ?? "").Split("\n\n"))
            {
                var fields = new Dictionary<string, string>();
                foreach (var line in block.Split('\n').Where(l => l.Contains(':')))
                {
                    var colon = line.IndexOf(':');
                    fields[line.Substring(0, colon).Trim()] = line.Substring(colon + 1).Trim();
                }

                var index = fields.TryGetValue("processor", out var p) && int.TryParse(p, out var n) ? n : -1;
                result[index] = fields;
            }

            return result;
        }

        private static string Field(IEnumerable<Dictionary<string, string>> blocks, string key) =>
            blocks.Select(b => b.TryGetValue(key, out var v) ? v : null).FirstOrDefault(v => !string.IsNullOrEmpty(v));

        // /proc/meminfo values in KiB.
        private static Dictionary<string, double> MemInfo()
        {
            var result = new Dictionary<string, double>();
            foreach (var line in (SysFs.Text("/proc/meminfo") ?? "").Split('\n'))
            {
                var parts = line.Split(new[] { ':', ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length >= 2 && double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var kib))
                {
                    result[parts[0]] = kib;
                }
            }

            return result;
        }
    }
}
