/*
 * Polls fan speed sensors through LibreHardwareMonitor every two seconds. The latest readings are
 * exposed as six nullable RPM properties, and a FanDataUpdated event is raised after each poll.
 * The constructor opens the Computer, sets the board flags, seeds five named fan entries and
 * starts a timer whose callback, UpdateFanData, also runs on RefreshFanData. Each cycle marks
 * every entry inactive, walks all hardware and sub-hardware, renames raw "Fan #n" sensors by the
 * detected board, and finds or adds a FanData entry by name. It then fills the properties from the
 * entries refreshed in that cycle, so the _fanData dictionary is the state shared by all of these
 * steps.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using LibreHardwareMonitor.Hardware;
using JALRELIX.V2;
using JALRELIX.V2.Extension;

namespace JALRELIX.V2.Services
{
    public sealed class FanMonitorService : IDisposable
    {
        /// <summary>
        /// Opened once in the constructor with CPU, GPU and motherboard sensors enabled, and closed
        /// only in Dispose.
        /// </summary>
        private readonly Computer _computer;
        private readonly Timer _timer;
        /// <summary>
        /// Set once by Dispose; UpdateFanData checks it so a tick that fires during teardown does
        /// nothing.
        /// </summary>
        private bool _isDisposed;
        /// <summary>
        /// ProcessFans and UpdateFanProperties test the X870A flag first, so if both flags were set
        /// the X870A mapping would win; with neither set the generic mapping is used.
        /// </summary>
        private bool _isSapphireB550M;
        private bool _isSapphireX870A;
        /// <summary>
        /// Keyed by fan name: either one of the five seeded English names or, for entries added by
        /// FindOrCreateFan, a sensor name after renaming. Polling never removes entries, it only
        /// marks them inactive; Dispose clears the dictionary.
        /// </summary>
        private readonly Dictionary<string, FanData> _fanData = new Dictionary<string, FanData>();

        /// <summary>
        /// Each property holds the truncated RPM of the first active entry with a positive speed
        /// whose name matches, or null when nothing matched in the latest cycle.
        /// </summary>
        public int? CpuFanRpm { get; private set; }
        public int? SysFan1Rpm { get; private set; }
        public int? SysFan2Rpm { get; private set; }
        public int? SysFan3Rpm { get; private set; }
        public int? PumpFanRpm { get; private set; }
        public int? GpuFanRpm { get; private set; }

        /// <summary>
        /// Raised after every cycle that finishes without an exception, on the timer's thread or on
        /// the thread that called RefreshFanData.
        /// </summary>
        public event EventHandler FanDataUpdated;

        public FanMonitorService()
        {
            _computer = new Computer
            {
                IsCpuEnabled = true,
                IsGpuEnabled = true,
                IsMotherboardEnabled = true
            };

            // Any failure while opening or probing is swallowed, so the timer is still started and
            // polling works with whatever hardware the Computer exposes.
            try
            {
                _computer.Open();
                
                DetectMotherboardType();
                
                InitializeFanData();
                
                GetAllFanSensors();
            }
            catch (Exception)
            {
            }

            // A due time of 0 runs the first poll right away, then one every 2000 ms.
            _timer = new Timer(UpdateFanData, null, 0, 2000);
        }

        private void DetectMotherboardType()
        {
            try
            {
                // A null result leaves both flags at their default false, and missing product or
                // manufacturer text becomes an empty string that matches nothing.
                var sysInfo = MainBoardSystemInfo.GetSystemInfo();
                if (sysInfo != null)
                {
                    var productName = sysInfo.HwProductName ?? "";
                    var manufacturer = sysInfo.HwManufacturer ?? "";
                    
                    // A board matches when the vendor text appears in either field and the model
                    // text appears in the product name, all compared case-insensitively.
                    _isSapphireB550M = (productName.Contains("SAPPHIRE", System.StringComparison.OrdinalIgnoreCase) || 
                                       manufacturer.Contains("SAPPHIRE", System.StringComparison.OrdinalIgnoreCase)) && 
                                      productName.Contains("B550M", System.StringComparison.OrdinalIgnoreCase);
                    _isSapphireX870A = (productName.Contains("SAPPHIRE", System.StringComparison.OrdinalIgnoreCase) || 
                                       manufacturer.Contains("SAPPHIRE", System.StringComparison.OrdinalIgnoreCase)) && 
                                      productName.Contains("X870A", System.StringComparison.OrdinalIgnoreCase);

                }
            }
            catch (Exception)
            {
                // On any failure the generic sensor mapping is used.
                _isSapphireB550M = false;
                _isSapphireX870A = false;
            }
        }

        private void InitializeFanData()
        {
            // Seeds fallback entries with starting MaxRPM ceilings; a sensor whose name contains
            // one of these keys, ignoring case, updates the seeded entry instead of getting its
            // own.
            var defaultFans = new Dictionary<string, (string DisplayName, float MaxRPM)>
            {
                {"CPU Fan", ("CPU风扇", 3000)},
                {"System Fan", ("系统风扇", 2000)},
                {"Chassis Fan", ("机箱风扇", 1500)},
                {"Pump", (AppResources.GetString("PumpFanSpeed"), 4000)},
                {"GPU Fan", ("GPU风扇", 3500)}
            };

            foreach (var kvp in defaultFans)
            {
                // Indexer assignment replaces any entry with the same key, so each seeded name
                // appears once.
                _fanData[kvp.Key] = new FanData
                {
                    Id = Guid.NewGuid().ToString(),
                    Name = kvp.Key,
                    DisplayName = kvp.Value.DisplayName,
                    MaxRPM = kvp.Value.MaxRPM
                };
            }
        }

        /// <summary>
        /// Runs one poll synchronously on the caller's thread, outside the timer schedule.
        /// </summary>
        public void RefreshFanData()
        {
            UpdateFanData(null);
        }

        private void UpdateFanData(object state)
        {
            if (_isDisposed) return;

            try
            {
                // Clearing IsActive first means an entry whose sensor is not reported this cycle
                // is skipped by FindFanRpm, so a vanished fan yields null instead of its last
                // speed.
                foreach (var fan in _fanData.Values)
                {
                    fan.IsActive = false;
                }

                ProcessAllHardware();

                UpdateFanProperties();

                // Reached only when both steps succeed; an exception anywhere suppresses the event
                // for that cycle.
                FanDataUpdated?.Invoke(this, EventArgs.Empty);
            }
            catch (Exception)
            {
            }
        }

        private void ProcessAllHardware()
        {
            var allHardware = _computer.Hardware.ToList();

            foreach (var hardware in allHardware)
            {
                // Each device and each sub-device has its own try block, so one failing sensor
                // source does not stop the others from being read.
                try
                {
                    hardware.Update();
                    ProcessFans(hardware);

                    var subHardware = hardware.SubHardware.ToList();
                    foreach (var sub in subHardware)
                    {
                        try
                        {
                            sub.Update();
                            ProcessFans(sub);
                        }
                        catch (Exception)
                        {
                        }
                    }
                }
                catch (Exception)
                {
                }
            }
        }

        private void ProcessFans(IHardware hardware)
        {
            foreach (var sensor in hardware.Sensors)
            {
                // Only fan-type sensors that have a reading this cycle are used.
                if (sensor.SensorType != SensorType.Fan)
                    continue;

                if (sensor.Value == null)
                    continue;

                var sensorName = sensor.Name;
                
                // Raw channel names are translated to the display names that UpdateFanProperties
                // looks up, with a different channel mapping per board. In the two board branches
                // the first matching pattern wins; for example, on X870A a sensor "Fan #3" becomes
                // "系统风扇2".
                if (_isSapphireX870A)
                {
                    if (sensorName.Contains("Fan #7"))
                        sensorName = sensorName.Replace("Fan #7", AppResources.GetString("PumpFanSpeed"));
                    else if (sensorName.Contains("Fan #2"))
                        sensorName = sensorName.Replace("Fan #2", "系统风扇3");
                    else if (sensorName.Contains("Fan #3"))
                        sensorName = sensorName.Replace("Fan #3", "系统风扇2");
                    else if (sensorName.Contains("Fan #1"))
                        sensorName = sensorName.Replace("Fan #1", "系统风扇1");
                    else if (sensorName.Contains("Fan #6"))
                        sensorName = sensorName.Replace("Fan #6", "CPU风扇");
                }
                else if (_isSapphireB550M)
                {
                    if (sensorName.Contains("Fan #3"))
                        sensorName = sensorName.Replace("Fan #3", AppResources.GetString("PumpFanSpeed"));
                    else if (sensorName.Contains("Fan #4"))
                        sensorName = sensorName.Replace("Fan #4", "系统风扇2");
                    else if (sensorName.Contains("Fan #1"))
                        sensorName = sensorName.Replace("Fan #1", "系统风扇1");
                    else if (sensorName.Contains("Fan #2"))
                        sensorName = sensorName.Replace("Fan #2", "CPU风扇");
                }
                else
                {
                    // The generic mapping uses separate if statements, so a name is checked
                    // against every pattern. Each replacement removes its "Fan #n" text, so a
                    // later pattern does not match the same channel again.
                    if (sensorName.Contains("Fan #2"))
                        sensorName = sensorName.Replace("Fan #2", "CPU风扇");
                    if (sensorName.Contains("Fan #7"))
                        sensorName = sensorName.Replace("Fan #7", AppResources.GetString("PumpFanSpeed"));
                    if (sensorName.Contains("Fan #1"))
                        sensorName = sensorName.Replace("Fan #1", "系统风扇1");
                    if (sensorName.Contains("Fan #3"))
                        sensorName = sensorName.Replace("Fan #3", "系统风扇3");
                    if (sensorName.Contains("Fan #6"))
                        sensorName = sensorName.Replace("Fan #6", "系统风扇2");
                }
                
                // Non-null here because of the check above.
                float rpm = sensor.Value.Value;
                
                // Example: the renamed "CPU风扇" contains none of the seeded English keys, so the
                // first cycle adds an entry keyed "CPU风扇", and later cycles find it again because
                // the name contains its own key.
                var fan = FindOrCreateFan(sensorName, rpm);
                fan.RPM = rpm;
                fan.IsActive = true;
                
                // MaxRPM only grows; the seeded CPU Fan ceiling of 3000 becomes 3200 after a 3200
                // RPM reading.
                if (rpm > fan.MaxRPM)
                {
                    fan.MaxRPM = rpm;
                }
            }
        }

        /// <summary>
        /// Returns the first entry, in dictionary enumeration order, whose Name is a
        /// case-insensitive substring of the sensor name, so a sensor "GPU Fan 1" would update the
        /// seeded "GPU Fan" entry. Otherwise it adds and returns a new entry keyed by the sensor
        /// name.
        /// </summary>
        private FanData FindOrCreateFan(string sensorName, float currentRPM)
        {
            foreach (var fan in _fanData.Values)
            {
                if (sensorName.Contains(fan.Name, StringComparison.OrdinalIgnoreCase))
                {
                    return fan;
                }
            }

            // A new entry is stored whether or not a keyword matches, and both paths fill it with
            // the same fields.
            var fanKeywords = new[] { "Fan", "Pump", "Blower", "Cooler" };
            foreach (var keyword in fanKeywords)
            {
                if (sensorName.Contains(keyword, StringComparison.OrdinalIgnoreCase))
                {
                    // The starting ceiling is 1.5 times the first reading but at least 3000: 1200
                    // RPM gives 3000, and 2400 RPM gives 3600.
                    var newFan = new FanData
                    {
                        Name = sensorName,
                        DisplayName = sensorName,
                        RPM = currentRPM,
                        MaxRPM = Math.Max(3000, currentRPM * 1.5f)
                    };
                    _fanData[sensorName] = newFan;
                    return newFan;
                }
            }

            var defaultFan = new FanData
            {
                Name = sensorName,
                DisplayName = sensorName,
                RPM = currentRPM,
                MaxRPM = Math.Max(3000, currentRPM * 1.5f)
            };
            _fanData[sensorName] = defaultFan;
            return defaultFan;
        }

        /// <summary>
        /// Each property is looked up by its translated name, an English alias and, where listed,
        /// the raw channel name; the raw channels are the same ones ProcessFans renames for that
        /// board.
        /// </summary>
        private void UpdateFanProperties()
        {
            if (_isSapphireX870A)
            {
                CpuFanRpm = FindFanRpm("CPU风扇", "CPU Fan", "Fan #6");
                SysFan1Rpm = FindFanRpm("系统风扇1", "SYS Fan 1", "Fan #1");
                SysFan2Rpm = FindFanRpm("系统风扇2", "SYS Fan 2", "Fan #3");
                SysFan3Rpm = FindFanRpm("系统风扇3", "SYS Fan 3", "Fan #2");
                PumpFanRpm = FindFanRpm(AppResources.GetString("PumpFanSpeed"), "Pump", "Fan #7");
                GpuFanRpm = FindFanRpm("GPU风扇", "GPU Fan");
            }
            else if (_isSapphireB550M)
            {
                CpuFanRpm = FindFanRpm("CPU风扇", "CPU Fan", "Fan #2");
                SysFan1Rpm = FindFanRpm("系统风扇1", "SYS Fan 1", "Fan #1");
                SysFan2Rpm = FindFanRpm("系统风扇2", "SYS Fan 2", "Fan #4");
                // This board has no raw channel alias for system fan 3, so the value is set only
                // when an active entry's name contains the translated or English name.
                SysFan3Rpm = FindFanRpm("系统风扇3", "SYS Fan 3");
                PumpFanRpm = FindFanRpm(AppResources.GetString("PumpFanSpeed"), "Pump", "Fan #3");
                GpuFanRpm = FindFanRpm("GPU风扇", "GPU Fan");
            }
            else
            {
                CpuFanRpm = FindFanRpm("CPU风扇", "CPU Fan", "Fan #2");
                SysFan1Rpm = FindFanRpm("系统风扇1", "SYS Fan 1", "Fan #1");
                SysFan2Rpm = FindFanRpm("系统风扇2", "SYS Fan 2", "Fan #6");
                SysFan3Rpm = FindFanRpm("系统风扇3", "SYS Fan 3");
                PumpFanRpm = FindFanRpm(AppResources.GetString("PumpFanSpeed"), "Pump", "Fan #7");
                GpuFanRpm = FindFanRpm("GPU风扇", "GPU Fan");
            }
        }

        /// <summary>
        /// Scans entries in enumeration order and returns the first active one with positive RPM
        /// whose Name or DisplayName contains any given name, ignoring case. The float is
        /// truncated, so 1234.7 becomes 1234. A seeded entry can match through its DisplayName,
        /// such as the "CPU Fan" entry whose DisplayName is the CPU fan text.
        /// </summary>
        private int? FindFanRpm(params string[] names)
        {
            foreach (var fan in _fanData.Values)
            {
                if (fan.IsActive && fan.RPM > 0)
                {
                    if (names.Any(name => 
                        fan.Name.Contains(name, StringComparison.OrdinalIgnoreCase) ||
                        fan.DisplayName.Contains(name, StringComparison.OrdinalIgnoreCase)))
                    {
                        return (int)fan.RPM;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Builds one text line per fan sensor on top-level hardware only, updating each device
        /// first; sub-hardware is not visited. A sensor without a reading prints an empty value
        /// before "RPM", and any exception ends the scan, returning the lines gathered so far.
        /// </summary>
        public List<string> GetAllFanSensors()
        {
            var result = new List<string>();

            try
            {
                foreach (var hardware in _computer.Hardware)
                {
                    hardware.Update();

                    foreach (var sensor in hardware.Sensors)
                    {
                        if (sensor.SensorType == SensorType.Fan)
                        {
                            var info = $"{hardware.Name} - {sensor.Name}: {sensor.Value} RPM (HardwareType: {hardware.HardwareType})";
                            result.Add(info);
                        }
                    }
                }
            }
            catch (Exception)
            {
            }

            return result;
        }

        /// <summary>
        /// Repeat calls return at once because the flag is set before teardown; any later timer
        /// tick also sees the flag and exits.
        /// </summary>
        public void Dispose()
        {
            if (_isDisposed)
                return;
            _isDisposed = true;

            try
            {
                // The handle is waited on only when Timer.Dispose reports success, since otherwise
                // it may never be signalled.
                using (var callbacksDone = new ManualResetEvent(false))
                {
                    // 等正在运行的定时回调结束，再关闭 Computer 并清空风扇数据
                    if (_timer != null && _timer.Dispose(callbacksDone))
                        callbacksDone.WaitOne();
                }
                
                if (_computer != null)
                {
                    try
                    {
                        _computer.Close();
                    }
                    catch (Exception)
                    {
                    }
                }

                _fanData?.Clear();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Mutable per-fan record shared by polling and lookups: RPM is the last reading, MaxRPM is
        /// a ceiling that only rises while polling, and IsActive tells whether the fan reported in
        /// the current cycle.
        /// </summary>
        public class FanData
        {
            public string Id { get; set; }
            public string Name { get; set; }
            public string DisplayName { get; set; }
            public float RPM { get; set; }
            public float MaxRPM { get; set; }
            public bool IsActive { get; set; }
            public double Top { get; set; } = -1;
        }
    }
}
