/*
 * Samples CPU, GPU, memory and disk readings once a second and exposes them as properties that
 * other code polls. The constructor opens a LibreHardwareMonitor Computer, reads the device names
 * once, and starts a timer whose callback refreshes every hardware node. The callback then runs
 * the CPU, memory, GPU and disk readers in that order, and each reader overwrites its properties.
 * Memory figures come from sensors when both total and used are present; otherwise they come from
 * WMI queries. Memory clock is read from the raw SMBIOS table first, with WMI speed fields as the
 * next source. Dispose stops the timer and closes the Computer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Management;
using LibreHardwareMonitor.Hardware;

namespace JALRELIX.V2.Services
{
    /// <summary>
    /// The properties are written on timer threads and read from other threads, so a caller sees
    /// whichever values the last tick left behind. A failed lookup keeps the earlier value or
    /// resets it to 0, depending on the reader.
    /// </summary>
    public sealed class HardwareMonitorService : IDisposable
    {
        /// <summary>
        /// Opened in the constructor and closed only in Dispose, so it stays open for the whole
        /// life of the service.
        /// </summary>
        private readonly Computer _computer;
        private readonly Timer _timer;
        /// <summary>
        /// Set by Dispose and checked at the start of each timer callback, so ticks that fire after
        /// disposal return without touching the closed Computer.
        /// </summary>
        private bool _isDisposed;
        /// <summary>
        /// Latches after the first CPU update, so the power-sensor enumeration block in
        /// UpdateCpuData runs only once per instance.
        /// </summary>
        private bool _loggedPowerSensors;

        /// <summary>
        /// Hands callers the same open Computer instance, so they can read hardware nodes that this
        /// class does not summarise. It becomes closed once Dispose runs.
        /// </summary>
        public Computer Computer => _computer;
        public float CpuUsage { get; private set; }
        public float CpuTemp { get; private set; }
        public float CpuPower { get; private set; }
        public float CpuClock { get; private set; }
        public float MemoryUsage { get; private set; }
        public float MemoryClock { get; private set; }
        public string CpuName { get; private set; } = "Unknown CPU";
        public string MemoryInfo { get; private set; } = "Unknown Memory";
        /// <summary>
        /// MemoryTotal, MemoryUse and MemoryCanUse hold bare numbers such as "15.9" after the first
        /// update, with no unit, although the initial values and the disk strings carry " GB".
        /// </summary>
        public string MemoryTotal { get; private set; } = "0 GB";
        public string MemoryUse { get; private set; } = "0 GB";
        public string MemoryCanUse { get; private set; } = "0 GB";
        public string GpuName { get; private set; } = "Unknown GPU";
        public float GpuUsage { get; private set; }
        public float GpuTemp { get; private set; }
        public float GpuPower { get; private set; }
        public float GpuClock { get; private set; }
        /// <summary>
        /// Replaced by a fresh list on each tick rather than edited in place, so a reader that
        /// holds the old reference never sees it half filled.
        /// </summary>
        public List<Views.DiskInfo> Disks { get; private set; } = new List<Views.DiskInfo>();

        public HardwareMonitorService()
        {
            // Only these five hardware groups are enabled, so every lookup below can find only
            // CPU, GPU, memory, storage or motherboard nodes.
            _computer = new Computer
            {
                IsCpuEnabled = true,
                IsGpuEnabled = true,
                IsMemoryEnabled = true,
                IsStorageEnabled = true,
                IsMotherboardEnabled = true
            };

            // Open must come before InitializeHardware, because the Hardware collection is filled
            // only after the Computer is opened.
            _computer.Open();
            InitializeHardware();
            // A due time of 0 makes the first refresh start at once on a thread-pool thread, with
            // further ticks every 1000 ms. Ticks can overlap if one refresh takes longer than a
            // second.
            _timer = new Timer(UpdateHardware, null, 0, 1000);
        }

        /// <summary>
        /// Runs once, so the names are fixed at construction and are not re-read when the timer
        /// refreshes. Any exception leaves the defaults in place.
        /// </summary>
        private void InitializeHardware()
        {
            try
            {
                var cpu = _computer.Hardware.FirstOrDefault(h => h.HardwareType == HardwareType.Cpu);
                CpuName = cpu?.Name ?? "Unknown CPU";

                // Takes the first GPU of any of the three vendor types in Hardware order, matching
                // the choice made later in UpdateGpuData.
                var gpu = _computer.Hardware.FirstOrDefault(h =>
                    h.HardwareType == HardwareType.GpuNvidia ||
                    h.HardwareType == HardwareType.GpuAmd ||
                    h.HardwareType == HardwareType.GpuIntel);
                GpuName = gpu?.Name ?? "Unknown GPU";

                var memory = _computer.Hardware.FirstOrDefault(h => h.HardwareType == HardwareType.Memory);
                // If the memory node or its "Total Memory" sensor is missing, the null-conditional
                // chain yields null, and null + " GB" concatenates to just " GB". With a reading
                // of 15.94 the result is "15.9 GB".
                MemoryInfo = memory?.Sensors.FirstOrDefault(s => s.SensorType == SensorType.Data && s.Name == "Total Memory")?.Value?.ToString("F1") + " GB";
            }
            catch (Exception ex)
            {
                // Silently handle hardware initialization errors
            }
        }

        /// <summary>
        /// This is the timer callback; its state argument is unused. One try block wraps the whole
        /// sequence, so an exception in the CPU or GPU reader skips the readers after it for that
        /// tick only.
        /// </summary>
        private void UpdateHardware(object? state)
        {
            if (_isDisposed) return;

            try
            {
                // Each node must be updated before the readers run, because sensor Value fields
                // hold the reading from the last Update call.
                foreach (var hardware in _computer.Hardware)
                {
                    hardware.Update();
                }

                UpdateCpuData();
                UpdateMemoryData();
                UpdateGpuData();
                UpdateDiskData();
            }
            catch (Exception ex)
            {
                // Silently handle hardware update errors
            }
        }

        /// <summary>
        /// Returns early when there is no CPU node, which leaves the CPU properties at their last
        /// values.
        /// </summary>
        private void UpdateCpuData()
        {
            var cpu = _computer.Hardware.FirstOrDefault(h => h.HardwareType == HardwareType.Cpu);
            if (cpu == null) return;

            // Only the sensor named exactly "CPU Total" is used. If it is absent, usage becomes 0
            // rather than keeping the old value.
            CpuUsage = cpu.Sensors.FirstOrDefault(s => s.SensorType == SensorType.Load && s.Name == "CPU Total")?.Value ?? 0;
            // Takes the first temperature sensor whose name contains "Core", in sensor order;
            // names without that substring are ignored.
            CpuTemp = cpu.Sensors.FirstOrDefault(s => s.SensorType == SensorType.Temperature && s.Name.Contains("Core"))?.Value ?? 0;

            if (!_loggedPowerSensors)
            {
                var allPowerSensors = cpu.Sensors.Where(s => s.SensorType == SensorType.Power).ToList();
                foreach (var sensor in allPowerSensors)
                {
                }
                _loggedPowerSensors = true;
            }

            // Try to find CPU power sensor with different naming patterns
            var cpuPowerSensor = cpu.Sensors.FirstOrDefault(s => s.SensorType == SensorType.Power && s.Name.Contains("Package"));
            // Runs only when no power sensor name contains "Package"; the next step falls back to
            // names containing "CPU" or "Processor".
            if (cpuPowerSensor == null)
            {
                // Try other common names
                cpuPowerSensor = cpu.Sensors.FirstOrDefault(s => s.SensorType == SensorType.Power &&
                    (s.Name.Contains("CPU") || s.Name.Contains("Processor")));
            }
            // As a last resort, any CPU power sensor is used. If the CPU exposes none, CpuPower
            // becomes 0.
            if (cpuPowerSensor == null)
            {
                // Fallback to any power sensor on CPU
                cpuPowerSensor = cpu.Sensors.FirstOrDefault(s => s.SensorType == SensorType.Power);
            }

            CpuPower = cpuPowerSensor?.Value ?? 0;
            // Prefers "Core #0", then any name containing "Core", then any clock sensor at all.
            // The value is one core's clock, not an average.
            var cpuClockSensor = cpu.Sensors.FirstOrDefault(s => s.SensorType == SensorType.Clock && s.Name.Contains("Core #0")) ??
                                cpu.Sensors.FirstOrDefault(s => s.SensorType == SensorType.Clock && s.Name.Contains("Core")) ??
                                cpu.Sensors.FirstOrDefault(s => s.SensorType == SensorType.Clock);
            CpuClock = cpuClockSensor?.Value ?? 0;
        }

        /// <summary>
        /// Prefers sensor data, taking physical capacity from WMI, and hands the whole update to
        /// GetMemoryInfoByWMI when the sensors are incomplete or anything throws.
        /// </summary>
        private void UpdateMemoryData()
        {
            try
            {
                var memory = _computer.Hardware.FirstOrDefault(h => h.HardwareType == HardwareType.Memory);
                if (memory == null) return;

                // Try to get memory data from LibreHardwareMonitor first
                var totalMemory = memory.Sensors.FirstOrDefault(s => s.SensorType == SensorType.Data && (s.Name == "Memory" || s.Name == "Total Memory"));
                // Exact names are tried first; the Contains lookups that follow are broader and
                // run only when the exact match fails.
                var usedMemory = memory.Sensors.FirstOrDefault(s => s.SensorType == SensorType.Data && (s.Name == "Used Memory" || s.Name == "Memory Used"));

                // Try alternative memory sensor names if the specific ones aren't found
                if (totalMemory == null)
                {
                    totalMemory = memory.Sensors.FirstOrDefault(s => s.SensorType == SensorType.Data && s.Name.Contains("Total"));
                }
                if (usedMemory == null)
                {
                    usedMemory = memory.Sensors.FirstOrDefault(s => s.SensorType == SensorType.Data && s.Name.Contains("Used"));
                }

                // If LibreHardwareMonitor doesn't provide memory data or returns invalid values, use WMI fallback
                if (totalMemory?.Value == null || usedMemory?.Value == null)
                {
                    // Returns right after the fallback because GetMemoryInfoByWMI also sets
                    // MemoryClock, so the clock logic below must not run again.
                    GetMemoryInfoByWMI();
                    return;
                }

                // Get physical memory capacity from WMI since LibreHardwareMonitor might report logical memory
                var physicalMemoryGB = GetPhysicalMemoryTotalGB();
                if (physicalMemoryGB <= 0)
                {
                    // GetPhysicalMemoryTotalGB returns 0 on error or when no modules are listed,
                    // so the sensor total is used as the denominator instead.
                    physicalMemoryGB = totalMemory.Value.Value;
                }

                var usedValue = usedMemory.Value.Value;

                // Calculate memory information using physical memory total
                var freeValue = physicalMemoryGB - usedValue;

                MemoryUsage = (usedValue / physicalMemoryGB) * 100;
                MemoryTotal = $"{physicalMemoryGB:F1}";
                MemoryUse = $"{usedValue:F1}";
                MemoryCanUse = $"{freeValue:F1}";

                // Try to get memory clock from SMBIOS first (most reliable)
                ushort smbiosSpeed = GetSMBIOSConfiguredMemorySpeed();
                // SMBIOS is read again on every tick. A result of 0 means no table was found or no
                // Type 17 entry had a configured speed.
                if (smbiosSpeed > 0)
                {
                    MemoryClock = smbiosSpeed;
                }
                else
                {
                    GetRealTimeMemoryFrequency();
                }
            }
            catch (Exception ex)
            {
                GetMemoryInfoByWMI();
            }
        }

        /// <summary>
        /// Takes the highest value across all modules, trying ConfiguredClockSpeed first and then
        /// Speed. It leaves MemoryClock unchanged if both are missing or zero, or if a query
        /// throws.
        /// </summary>
        private void GetRealTimeMemoryFrequency()
        {
            try
            {
                // First, try to get the configured (actual) memory speed
                using (var searcher = new ManagementObjectSearcher("SELECT ConfiguredClockSpeed FROM Win32_PhysicalMemory"))
                using (var results = searcher.Get())
                {
                    float maxConfiguredSpeed = 0;

                    foreach (ManagementObject obj in results)
                    {
                        // Disposes each ManagementObject at the end of its loop iteration, so COM
                        // wrappers are released one by one instead of all at the end.
                        using var release = obj;
                        if (obj["ConfiguredClockSpeed"] != null)
                        {
                            // The direct cast expects a boxed uint. A different boxed type would
                            // throw InvalidCastException, which the outer catch swallows, leaving
                            // MemoryClock as it was.
                            uint clockSpeed = (uint)obj["ConfiguredClockSpeed"];
                            if (clockSpeed > maxConfiguredSpeed)
                            {
                                maxConfiguredSpeed = clockSpeed;
                            }
                        }
                    }

                    if (maxConfiguredSpeed > 0)
                    {
                        // Configured speed is already the effective rate (MT/s), as the SMBIOS value above
                        MemoryClock = maxConfiguredSpeed;
                        return;
                    }
                }

                // Fallback to nominal speed if configured speed is not available
                using (var searcher = new ManagementObjectSearcher("SELECT Speed FROM Win32_PhysicalMemory"))
                using (var results = searcher.Get())
                {
                    float maxSpeed = 0;

                    foreach (ManagementObject obj in results)
                    {
                        using var release = obj;
                        if (obj["Speed"] != null)
                        {
                            uint speed = (uint)obj["Speed"];
                            if (speed > maxSpeed)
                            {
                                maxSpeed = speed;
                            }
                        }
                    }

                    // Values under 2000 are doubled and larger ones kept as they are. For example,
                    // a Speed of 1600 becomes 3200, while 3200 stays 3200.
                    if (maxSpeed > 0)
                    {
                        // Check if this is a clock speed or effective speed
                        if (maxSpeed < 2000) // Likely clock speed
                        {
                            MemoryClock = maxSpeed * 2;
                        }
                        else // Likely effective speed (e.g., 3200, 4266)
                        {
                            MemoryClock = maxSpeed;
                        }
                        return;
                    }
                }
            }
            catch (Exception ex)
            {
                // Silently handle memory frequency query errors
            }
        }

        /// <summary>
        /// Returns 0 when there is no raw table or the parser finds no usable speed. Callers treat
        /// 0 as the signal to use WMI speeds instead.
        /// </summary>
        private ushort GetSMBIOSConfiguredMemorySpeed()
        {
            try
            {
                byte[] rawData = GetSMBIOSData();
                if (rawData == null || rawData.Length == 0)
                {
                    return 0;
                }

                return ParseType17ConfiguredSpeed(rawData);
            }
            catch (Exception ex)
            {
                // Silently handle SMBIOS parsing errors
                return 0;
            }
        }

        /// <summary>
        /// Reads the MSSmBios_RawSMBiosTables class in the root\WMI namespace and returns the
        /// SMBiosData byte array of the first instance. It returns null when there is no instance
        /// or any step throws.
        /// </summary>
        private byte[] GetSMBIOSData()
        {
            try
            {
                ManagementScope scope = new ManagementScope(@"root\WMI");
                scope.Connect();
                ObjectQuery query = new ObjectQuery("SELECT * FROM MSSmBios_RawSMBiosTables");

                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope, query))
                using (var results = searcher.Get())
                {
                    foreach (ManagementBaseObject mbo in results)
                    {
                        using var release = mbo;
                        return (byte[])mbo["SMBiosData"];
                    }
                }
            }
            catch (Exception ex)
            {
                // Silently handle SMBIOS data retrieval errors
            }

            return null;
        }

        /// <summary>
        /// Walks SMBIOS structures in order and returns the first nonzero configured speed found in
        /// a Type 17 entry, so a machine with several modules reports the first populated one.
        /// </summary>
        private ushort ParseType17ConfiguredSpeed(byte[] data)
        {
            try
            {
                // The raw WMI buffer starts with an 8-byte header (calling method, version bytes
                // and a 4-byte table length), so the first structure begins at index 8.
                int dataStartIndex = 8; // Standard SMBIOS header offset
                int type17Count = 0;

                // Each structure begins with a type byte and a length byte, and the length covers
                // only the formatted part, not the strings after it. The bound of data.Length - 4
                // keeps the header reads inside the array.
                for (int i = dataStartIndex; i < data.Length - 4;)
                {
                    byte type = data[i];
                    byte length = data[i + 1];

                    if (type == 127) // End-of-table marker
                    {
                        break;
                    }

                    if (type == 17) // Type 17 - Memory Device
                    {
                        type17Count++;

                        // Configured Memory Speed is at offset 0x20-0x21 in Type 17 structure
                        if (length >= 0x22 && i + 0x21 < data.Length)
                        {
                            // BitConverter reads the two bytes in machine order; SMBIOS stores
                            // words little-endian, which matches on little-endian hosts. A stored
                            // value of 0 means unknown, so the walk continues to the next module.
                            ushort configuredSpeed = BitConverter.ToUInt16(data, i + 0x20);
                            if (configuredSpeed != 0)
                            {
                                return configuredSpeed;
                            }
                        }
                    }

                    // Move to next structure
                    i += length;

                    // Skip string table at end of structure
                    while (i < data.Length - 1)
                    {
                        // The string set after each structure ends with two consecutive zero
                        // bytes. Stepping past both puts i on the next structure's type byte.
                        if (data[i] == 0 && data[i + 1] == 0)
                        {
                            i += 2;
                            break;
                        }
                        i++;
                    }
                }
            }
            catch (Exception ex)
            {
                // Silently handle parsing errors
            }

            return 0;
        }

        // Get physical memory total from WMI (more accurate than LibreHardwareMonitor)
        private float GetPhysicalMemoryTotalGB()
        {
            // Sums Capacity, in bytes, over every module and divides by 2^30. For example, two
            // modules of 17179869184 bytes give 32.0.
            try
            {
                long totalCapacity = 0;

                using (var searcher = new ManagementObjectSearcher("SELECT Capacity FROM Win32_PhysicalMemory"))
                using (var results = searcher.Get())
                {
                    foreach (ManagementObject obj in results)
                    {
                        using var release = obj;
                        if (obj["Capacity"] != null)
                        {
                            // Convert.ToInt64 accepts whatever type WMI boxes the value as, unlike
                            // the direct uint casts used for the speed fields.
                            totalCapacity += Convert.ToInt64(obj["Capacity"]);
                        }
                    }
                }

                return (float)(totalCapacity / (1024.0 * 1024.0 * 1024.0)); // Convert to GB
            }
            catch (Exception ex)
            {
                // Silently handle physical memory query errors
                return 0;
            }
        }

        /// <summary>
        /// The full WMI route: clock from SMBIOS, total from module capacities, free memory from
        /// the operating system, and nominal speed only when SMBIOS gave nothing.
        /// </summary>
        private void GetMemoryInfoByWMI()
        {
            try
            {
                // Get configured memory clock from SMBIOS (most reliable)
                ushort smbiosSpeed = GetSMBIOSConfiguredMemorySpeed();
                if (smbiosSpeed > 0)
                {
                    MemoryClock = smbiosSpeed;
                }

                // Get total physical memory from WMI
                long totalCapacity = 0;
                using (var searcher = new ManagementObjectSearcher("SELECT Capacity FROM Win32_PhysicalMemory"))
                using (var results = searcher.Get())
                {
                    foreach (ManagementObject obj in results)
                    {
                        using var release = obj;
                        if (obj["Capacity"] != null)
                        {
                            totalCapacity += Convert.ToInt64(obj["Capacity"]);
                        }
                    }
                }

                // Get available memory from WMI
                ulong availableMemory = 0;
                using (var searcher = new ManagementObjectSearcher("SELECT FreePhysicalMemory FROM Win32_OperatingSystem"))
                using (var results = searcher.Get())
                {
                    foreach (ManagementObject obj in results)
                    {
                        using var release = obj;
                        if (obj["FreePhysicalMemory"] != null)
                        {
                            // FreePhysicalMemory is reported in kilobytes, which is why it is
                            // later divided by 1024*1024 rather than 2^30. Only the first instance
                            // that has a value is used.
                            availableMemory = Convert.ToUInt64(obj["FreePhysicalMemory"]);
                            break;
                        }
                    }
                }

                // Convert to GB and calculate memory usage
                double totalMemoryGB = totalCapacity / (1024.0 * 1024.0 * 1024.0);
                // For example, 8388608 KB free gives 8.0 GB. With 32.0 GB installed, used is 24.0
                // and usage is 75%.
                double availableMemoryGB = availableMemory / (1024.0 * 1024.0);
                double usedMemoryGB = totalMemoryGB - availableMemoryGB;

                MemoryTotal = $"{totalMemoryGB:F1}";
                MemoryUse = $"{usedMemoryGB:F1}";
                MemoryCanUse = $"{availableMemoryGB:F1}";

                // With no capacity rows the total is 0, so MemoryUsage keeps its previous value,
                // while the three strings are still rewritten as "0.0" or negative figures.
                if (totalMemoryGB > 0)
                {
                    MemoryUsage = (float)((usedMemoryGB / totalMemoryGB) * 100);
                }

                // Only use nominal speed if we don't have actual configured speed
                if (smbiosSpeed == 0)
                {
                    // Get the nominal memory speed
                    using (var searcher = new ManagementObjectSearcher("SELECT Speed FROM Win32_PhysicalMemory"))
                    using (var results = searcher.Get())
                    {
                        float maxSpeed = 0;

                        foreach (ManagementObject obj in results)
                        {
                            using var release = obj;
                            if (obj["Speed"] != null)
                            {
                                uint speed = (uint)obj["Speed"];
                                if (speed > maxSpeed)
                                {
                                    maxSpeed = speed;
                                }
                            }
                        }

                        if (maxSpeed > 0)
                        {
                            // Check if this is a clock speed or effective speed
                            if (maxSpeed < 2000) // Likely clock speed
                            {
                                MemoryClock = maxSpeed * 2; // DDR doubles the clock speed
                            }
                            else // Likely effective speed (e.g., 7500, 8000, 10666)
                            {
                                MemoryClock = maxSpeed; // Already effective frequency
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Silently handle WMI memory fallback errors
            }
        }

        /// <summary>
        /// Uses the first GPU of any vendor type. When none is found it logs to the console and
        /// returns, leaving every GPU property unchanged.
        /// </summary>
        private void UpdateGpuData()
        {
            var gpu = _computer.Hardware.FirstOrDefault(h =>
                h.HardwareType == HardwareType.GpuNvidia ||
                h.HardwareType == HardwareType.GpuAmd ||
                h.HardwareType == HardwareType.GpuIntel);

            if (gpu == null)
            {
                Console.WriteLine("No GPU hardware found");
                return;
            }

            // Try multiple GPU usage sensor patterns
            GpuUsage = gpu.Sensors.FirstOrDefault(s => s.SensorType == SensorType.Load &&
                (s.Name.Contains("Core") || s.Name.Contains("GPU Core") || s.Name.Contains("GPU") || s.Name.Contains("3D")))?.Value ?? 0;

            // Try multiple GPU temperature sensor patterns
            GpuTemp = gpu.Sensors.FirstOrDefault(s => s.SensorType == SensorType.Temperature &&
                (s.Name.Contains("Hot Spot") || s.Name.Contains("GPU Hot Spot") || s.Name.Contains("Tdie")))?.Value ??
                      gpu.Sensors.FirstOrDefault(s => s.SensorType == SensorType.Temperature &&
                (s.Name.Contains("Core") || s.Name.Contains("GPU Core") || s.Name.Contains("GPU") || s.Name.Contains("Temperature")))?.Value ?? 0;

            GpuClock = gpu.Sensors.FirstOrDefault(s => s.SensorType == SensorType.Clock &&
                (s.Name.Contains("Core") || s.Name.Contains("GPU Core") || s.Name.Contains("GPU") || s.Name.Contains("Graphics")))?.Value ?? 0;

            float gpuPower = 0;
            // Sensors without a current value are dropped, so the .Value.Value reads below cannot
            // hit a null.
            var powerSensors = gpu.Sensors.Where(s => s.SensorType == SensorType.Power && s.Value.HasValue).ToList();

            Console.WriteLine($"Found {powerSensors.Count} power-related sensors for {gpu.HardwareType}:");
            foreach (var sensor in powerSensors)
            {
                Console.WriteLine($"  - {sensor.Name}: {sensor.Value}W (Type: {sensor.SensorType})");
            }

            // Each vendor branch picks the first sensor matching its own list of name fragments,
            // and falls back to the first listed power sensor when none matches. With no power
            // sensors at all, GpuPower becomes 0.
            if (powerSensors.Any())
            {
                // Prefer specific sensor types based on GPU manufacturer
                if (gpu.HardwareType == HardwareType.GpuNvidia)
                {
                    // NVIDIA GPUs
                    var powerSensor = powerSensors.FirstOrDefault(s => s.Name.Contains("Board") || s.Name.Contains("GPU") || s.Name.Contains("Power") ||
                                                                     s.Name.Contains("Total") || s.Name.Contains("Package"));
                    if (powerSensor != null)
                    {
                        gpuPower = powerSensor.Value.Value;
                        Console.WriteLine($"NVIDIA GPU Power: {gpuPower}W from {powerSensor.Name}");
                    }
                    else
                    {
                        gpuPower = powerSensors[0].Value.Value; // Fallback to first power sensor
                        Console.WriteLine($"NVIDIA GPU Power (fallback): {gpuPower}W from {powerSensors[0].Name}");
                    }
                }
                else if (gpu.HardwareType == HardwareType.GpuAmd)
                {
                    // AMD GPUs
                    var powerSensor = powerSensors.FirstOrDefault(s => s.Name.Contains("GPU") || s.Name.Contains("Board") || s.Name.Contains("Power") ||
                                                                     s.Name.Contains("Total") || s.Name.Contains("Package") || s.Name.Contains("Core"));
                    if (powerSensor != null)
                    {
                        gpuPower = powerSensor.Value.Value;
                        Console.WriteLine($"AMD GPU Power: {gpuPower}W from {powerSensor.Name}");
                    }
                    else
                    {
                        gpuPower = powerSensors[0].Value.Value;
                        Console.WriteLine($"AMD GPU Power (fallback): {gpuPower}W from {powerSensors[0].Name}");
                    }
                }
                else
                {
                    // Intel GPUs
                    var powerSensor = powerSensors.FirstOrDefault(s => s.Name.Contains("GPU") || s.Name.Contains("Board") || s.Name.Contains("Power"));
                    if (powerSensor != null)
                    {
                        gpuPower = powerSensor.Value.Value;
                        Console.WriteLine($"Intel GPU Power: {gpuPower}W from {powerSensor.Name}");
                    }
                    else
                    {
                        gpuPower = powerSensors[0].Value.Value;
                        Console.WriteLine($"Intel GPU Power (fallback): {gpuPower}W from {powerSensors[0].Name}");
                    }
                }
            }
            else
            {
                Console.WriteLine("No power sensors found for GPU");
            }

            GpuPower = gpuPower;
            Console.WriteLine($"Final GPU Power: {GpuPower}W");
        }

        /// <summary>
        /// Builds a new list from ready volumes on each tick. The storage hardware list is
        /// collected but not used in building the entries.
        /// </summary>
        private void UpdateDiskData()
        {
            var disks = new List<Views.DiskInfo>();

            var hardwareDisks = _computer.Hardware.Where(h => h.HardwareType == HardwareType.Storage).ToList();
            // Drives that are not ready, such as an empty optical drive, are left out, because
            // reading their sizes would throw.
            var drives = System.IO.DriveInfo.GetDrives().Where(d => d.IsReady).ToList();

            foreach (var drive in drives)
            {
                // The try block around each drive means one volume that fails to report does not
                // drop the others from the list.
                try
                {
                    var totalSpaceGB = (double)drive.TotalSize / (1024 * 1024 * 1024);
                    var freeSpaceGB = (double)drive.TotalFreeSpace / (1024 * 1024 * 1024);
                    var usedSpaceGB = totalSpaceGB - freeSpaceGB;
                    // Truncates toward zero. For example, 500 GB total with 125 GB free gives 375
                    // used and 75; 99.9% would show as 99.
                    int usagePercentage = (int)((usedSpaceGB / totalSpaceGB) * 100);


                    System.Console.WriteLine($"Disk percentage: {usagePercentage}");

                    disks.Add(new Views.DiskInfo
                    {
                        Name = drive.Name + " (" + drive.VolumeLabel + ")",
                        Percentage = usagePercentage,
                        TotalSpace = $"{totalSpaceGB:F1} GB",
                        UsedSpace = $"{usedSpaceGB:F1} GB",
                        FreeSpace = $"{freeSpaceGB:F1} GB"
                    });
                }
                catch (Exception ex)
                {
                    // Silently handle disk information processing errors
                }
            }

            // A single reference assignment publishes the whole list at once. A drive that
            // appeared or vanished shows up in, or leaves, the next tick's list.
            Disks = disks;
        }

        /// <summary>
        /// Repeated calls return early. The timer is disposed before the Computer is closed, so no
        /// new ticks are scheduled against a closed Computer. The flag also makes any tick that
        /// starts after this call return at once.
        /// </summary>
        public void Dispose()
        {
            if (_isDisposed)
                return;

            _timer?.Dispose();
            _computer?.Close();
            _isDisposed = true;
        }
    }
}
