/*
 * Collects live CPU, memory, GPU, disk and display readings for a diagnosis page and exposes them
 * as bindable properties. The constructor copies the service's disk list and starts
 * InitializeAsync. That method reads the CPU's rated clock through WMI and opens a PDH query on a
 * worker thread, then reads the screen settings and starts a one-second DispatcherTimer. Each tick
 * runs UpdateValues, which copies most readings from HardwareMonitorService, computes the current
 * CPU clock from PDH and package power from LibreHardwareMonitor sensors, and refreshes screen
 * data every fifth tick. Navigation reloads the temperature unit, and Dispose stops the timer and
 * releases the service and the PDH query.
 */
using Prism.Mvvm;
using Prism.Regions;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Threading;
using JALRELIX.V2.Config;
using JALRELIX.V2.Services;
using JALRELIX.V2.Views; // 確保這個命名空間包含 DiskInfo

namespace JALRELIX.V2.ViewModels
{
    /// <summary>
    /// IsNavigationTarget always returns true, so Prism reuses this instance when the view is shown
    /// again and calls OnNavigatedTo on it each time.
    /// </summary>
    public class SystemDiagnosisViewModel : BindableBase, IDisposable, INavigationAware
    {
        // Windows API 結構和方法定義
        private struct DEVMODE
        {
            /// <summary>
            /// Passed by ref to EnumDisplaySettings, so fields must keep this order and size;
            /// reordering or resizing one shifts every later offset. Only dmPelsWidth,
            /// dmPelsHeight, dmBitsPerPel and dmDisplayFrequency are read, and dmSize is set before
            /// every call.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
            public string dmDeviceName;
            public short dmSpecVersion;
            public short dmDriverVersion;
            public short dmSize;
            public short dmDriverExtra;
            public int dmFields;
            public int dmPositionX;
            public int dmPositionY;
            public int dmDisplayOrientation;
            public int dmDisplayFixedOutput;
            public short dmColor;
            public short dmDuplex;
            public short dmYResolution;
            public short dmTTOption;
            public short dmCollate;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
            public string dmFormName;
            public short dmLogPixels;
            public int dmBitsPerPel;
            public int dmPelsWidth;
            public int dmPelsHeight;
            public int dmDisplayFlags;
            public int dmDisplayFrequency;
        }

        private struct DISPLAY_DEVICE
        {
            /// <summary>
            /// Must hold the struct's marshalled size before EnumDisplayDevices is called;
            /// GetDisplayName sets it once and both calls reuse it.
            /// </summary>
            public uint cb;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
            public string DeviceName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
            public string DeviceString;
            public uint StateFlags;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
            public string DeviceID;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
            public string DeviceKey;
        }

        // PDH API结构体定义
        private struct PDH_FMT_COUNTERVALUE
        {
            /// <summary>
            /// Only doubleValue is read, after PDH is asked for a double-formatted result.
            /// </summary>
            public uint CStatus;
            public double doubleValue;
            public long longValue;
            public long longValue2;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string Text;
        }

        // PDH API声明
        [DllImport("pdh.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern uint PdhOpenQuery(string szDataSource, IntPtr dwUserData, out IntPtr phQuery);

        [DllImport("pdh.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern uint PdhAddCounter(IntPtr hQuery, string szFullCounterPath, IntPtr dwUserData, out IntPtr phCounter);

        [DllImport("pdh.dll", SetLastError = true)]
        private static extern uint PdhCollectQueryData(IntPtr hQuery);

        [DllImport("pdh.dll", SetLastError = true)]
        private static extern uint PdhGetFormattedCounterValue(IntPtr hCounter, uint dwFormat, out uint lpdwType, out PDH_FMT_COUNTERVALUE pValue);

        [DllImport("pdh.dll", SetLastError = true)]
        private static extern uint PdhCloseQuery(IntPtr hQuery);

        /// <summary>
        /// Zero means not opened or not added; GetCurrentCpuSpeed checks all three handles to
        /// decide whether to rebuild the query.
        /// </summary>
        private IntPtr _pdhQueryHandle = IntPtr.Zero;
        private IntPtr _pdhPerformanceCounter = IntPtr.Zero;
        private IntPtr _pdhFrequencyCounter = IntPtr.Zero;
        /// <summary>
        /// Rated clock in GHz, returned by GetCurrentCpuSpeed whenever a PDH step fails; it stays
        /// 3.0 if WMI yields nothing.
        /// </summary>
        private float _baseCpuFrequency = 3.0f;

        // Windows API 導入
        [DllImport("user32.dll")]
        private static extern bool EnumDisplayDevices(string lpDevice, uint iDevNum, ref DISPLAY_DEVICE lpDisplayDevice, uint dwFlags);

        [DllImport("user32.dll")]
        private static extern bool EnumDisplaySettings(string deviceName, int modeNum, ref DEVMODE devMode);

        [DllImport("gdi32.dll")]
        private static extern int GetDeviceCaps(IntPtr hdc, int nIndex);

        [DllImport("user32.dll")]
        private static extern IntPtr GetDC(IntPtr hWnd);

        [DllImport("user32.dll")]
        private static extern int ReleaseDC(IntPtr hWnd, IntPtr hDC);

        /// <summary>
        /// Index passed to GetDeviceCaps; only the horizontal value is reported as the DPI.
        /// </summary>
        private const int LOGPIXELSX = 88;
        private const int LOGPIXELSY = 90;

        private readonly HardwareMonitorService _monitorService;
        private DispatcherTimer _timer;
        private bool _disposed;
        /// <summary>
        /// Set as the last step of InitializeAsync; until then every tick of UpdateValues returns
        /// at once.
        /// </summary>
        private bool _isInitialized;
        /// <summary>
        /// Counts one-second ticks and is reset to 0 after each screen refresh.
        /// </summary>
        private int _screenUpdateCounter;
        private bool _loggedPowerSensors;
        // 溫度單位（系統設定頁保存的選擇，每次顯示本頁時讀取）
        private bool _isFahrenheit;

        /// <summary>
        /// Every property setter goes through SetProperty, which raises PropertyChanged only when
        /// the value differs. The initial strings are what bindings show before the first tick.
        /// </summary>
        private double _cpuUsage;
        public double CpuUsage
        {
            get => _cpuUsage;
            set => SetProperty(ref _cpuUsage, value);
        }

        private double _memoryUsage;
        public double MemoryUsage
        {
            get => _memoryUsage;
            set => SetProperty(ref _memoryUsage, value);
        }

        private double _gpuUsage;
        public double GpuUsage
        {
            get => _gpuUsage;
            set => SetProperty(ref _gpuUsage, value);
        }

        private string _cpuName = "CPU";
        public string CpuName
        {
            get => _cpuName;
            set => SetProperty(ref _cpuName, value);
        }

        private string _cpuTemp = "0℃";
        public string CpuTemp
        {
            get => _cpuTemp;
            set => SetProperty(ref _cpuTemp, value);
        }

        private string _cpuFreq = "0 GHz";
        public string CpuFreq
        {
            get => _cpuFreq;
            set => SetProperty(ref _cpuFreq, value);
        }

        private string _cpuPower = "0 W";
        public string CpuPower
        {
            get => _cpuPower;
            set => SetProperty(ref _cpuPower, value);
        }

        private string _memoryFreq = "0 MHz";
        public string MemoryFreq
        {
            get => _memoryFreq;
            set => SetProperty(ref _memoryFreq, value);
        }

        private string _memoryTotal = "0 GB";
        public string MemoryTotal
        {
            get => _memoryTotal;
            set => SetProperty(ref _memoryTotal, value);
        }

        private string _memoryUse = "0 GB";
        public string MemoryUse
        {
            get => _memoryUse;
            set => SetProperty(ref _memoryUse, value);
        }

        private string _memoryCanUse = "0 GB";
        public string MemoryCanUse
        {
            get => _memoryCanUse;
            set => SetProperty(ref _memoryCanUse, value);
        }

        private string _memoryInfo;
        public string MemoryInfo
        {
            get => _memoryInfo;
            set => SetProperty(ref _memoryInfo, value);
        }

        private string _gpuName = "GPU";
        public string GpuName
        {
            get => _gpuName;
            set => SetProperty(ref _gpuName, value);
        }

        private string _gpuTemp = "0℃";
        public string GpuTemp
        {
            get => _gpuTemp;
            set => SetProperty(ref _gpuTemp, value);
        }

        private string _gpuFreq = "0 MHz";
        public string GpuFreq
        {
            get => _gpuFreq;
            set => SetProperty(ref _gpuFreq, value);
        }

        private string _gpuPower = "0 W";
        public string GpuPower
        {
            get => _gpuPower;
            set => SetProperty(ref _gpuPower, value);
        }

        /// <summary>
        /// The same collection instance is kept for the life of the view model; only its contents
        /// are replaced on each tick.
        /// </summary>
        public ObservableCollection<DiskInfo> Disks { get; } = new ObservableCollection<DiskInfo>();

        private string _displayName = "Generic PnP Monitor";
        public string DisplayName
        {
            get => _displayName;
            set => SetProperty(ref _displayName, value);
        }

        private string _resolution = "1920x1080";
        public string Resolution
        {
            get => _resolution;
            set => SetProperty(ref _resolution, value);
        }

        private string _colorDepth = "32";
        public string ColorDepth
        {
            get => _colorDepth;
            set => SetProperty(ref _colorDepth, value);
        }

        private string _dpi = "96 DPI";
        public string Dpi
        {
            get => _dpi;
            set => SetProperty(ref _dpi, value);
        }

        private string _pixelRatio = "1:1";
        public string PixelRatio
        {
            get => _pixelRatio;
            set => SetProperty(ref _pixelRatio, value);
        }

        private string _refreshRate = "60 Hz";
        public string RefreshRate
        {
            get => _refreshRate;
            set => SetProperty(ref _refreshRate, value);
        }

        public SystemDiagnosisViewModel()
        {
            // Created and owned here; Dispose releases it.
            _monitorService = new HardwareMonitorService();

            // 初始化磁盘集合
            foreach (var disk in _monitorService.Disks)
            {
                // Filled once now so disks appear before the timer delivers the first tick.
                Disks.Add(disk);
            }

            // 異步初始化硬體監控
            InitializeAsync();
        }

        /// <summary>
        /// async void lets the constructor return without waiting. Any exception lands in the empty
        /// catch and leaves _isInitialized false, so the timer is never started and all properties
        /// keep their defaults.
        /// </summary>
        private async void InitializeAsync()
        {
            try
            {
                // 先在背景執行緒初始化硬體監控
                await Task.Run(() =>
                {
                    // 先獲取基準 CPU 頻率
                    GetBaseCpuFrequency();

                    // 初始化 PDH 計數器
                    InitializePdhCounters();
                });

                // 初始化期間已釋放：不再啟動計時器，並關閉剛開啟的查詢
                if (_disposed)
                {
                    // Dispose may have run while the worker was still opening the query, which
                    // lets this handle appear after Dispose checked for it. Closing it here keeps
                    // it from staying open.
                    if (_pdhQueryHandle != IntPtr.Zero)
                    {
                        PdhCloseQuery(_pdhQueryHandle);
                        _pdhQueryHandle = IntPtr.Zero;
                    }
                    return;
                }

                // 初始化螢幕資訊（使用 UI 執行緒）
                UpdateScreenInfo();

                // 設置更新計時器
                _timer = new DispatcherTimer();
                // One-second ticks; screen settings are refreshed only on every fifth one.
                _timer.Interval = TimeSpan.FromSeconds(1);
                // The timer belongs to the dispatcher of the thread running this code after the
                // await, which resumes on the constructor's context when it has one. Ticks run on
                // that thread, so property and collection updates happen there.
                _timer.Tick += (s, e) => UpdateValues();
                _timer.Start();

                // Set last so UpdateValues does nothing until the timer and screen data are ready.
                _isInitialized = true;
            }
            catch (Exception)
            {
                // 處理初始化錯誤
            }
        }

        private void GetBaseCpuFrequency()
        {
            try
            {
                using (var searcher = new ManagementObjectSearcher("root\\CIMV2",
                    "SELECT MaxClockSpeed FROM Win32_Processor"))
                {
                    foreach (ManagementObject obj in searcher.Get())
                    {
                        if (obj["MaxClockSpeed"] != null)
                        {
                            // MaxClockSpeed is in MHz: 3600 becomes 3.6 GHz. With several
                            // processor objects, the last non-null value wins. Unboxing as uint
                            // throws if WMI returns another type, and the catch then restores 3.0.
                            _baseCpuFrequency = (uint)obj["MaxClockSpeed"] / 1000.0f; // MHz to GHz
                        }
                    }
                }
            }
            catch (Exception)
            {
                _baseCpuFrequency = 3.0f; // 預設值
            }
        }

        /// <summary>
        /// Called once on the worker thread, and again from GetCurrentCpuSpeed on the tick thread
        /// whenever a handle is zero. It returns early at the first failing step, so later counter
        /// handles keep whatever they held before.
        /// </summary>
        private void InitializePdhCounters()
        {
            try
            {
                // 先關閉上次添加計數器失敗時留下的查詢，再開啟新的
                if (_pdhQueryHandle != IntPtr.Zero)
                {
                    // Closing a query also closes its counters. The counter fields are not zeroed
                    // here but are overwritten by the PdhAddCounter calls that follow.
                    PdhCloseQuery(_pdhQueryHandle);
                }

                // 開啟查詢
                uint result = PdhOpenQuery(null, IntPtr.Zero, out _pdhQueryHandle);
                // PDH functions return 0 on success; any other status is treated as failure.
                if (result != 0)
                {
                    return;
                }

                // 添加 CPU 效能計數器
                result = PdhAddCounter(_pdhQueryHandle,
                    @"\Processor Information(_Total)\% Processor Performance",
                    IntPtr.Zero, out _pdhPerformanceCounter);

                if (result != 0)
                {
                    return;
                }

                // 添加 CPU 頻率計數器
                result = PdhAddCounter(_pdhQueryHandle,
                    @"\Processor Information(_Total)\Processor Frequency",
                    IntPtr.Zero, out _pdhFrequencyCounter);

                // Reached only when both counters were added. The collection after this block
                // takes a first sample, so the first tick's read has an earlier sample to compare
                // against; counters computed over an interval need two collections.
                if (result != 0)
                {
                    return;
                }

                // 進行初次查詢
                PdhCollectQueryData(_pdhQueryHandle);
            }
            catch (Exception)
            {
                // 處理錯誤
            }
        }

        /// <summary>
        /// Returns the current clock in GHz, or _baseCpuFrequency if any PDH step fails or throws,
        /// so the display always has a number.
        /// </summary>
        private double GetCurrentCpuSpeed()
        {
            try
            {
                // A missing handle triggers a full rebuild, which closes and reopens the query.
                if (_pdhQueryHandle == IntPtr.Zero || _pdhPerformanceCounter == IntPtr.Zero || _pdhFrequencyCounter == IntPtr.Zero)
                {
                    InitializePdhCounters();
                    // If the query opened but a counter is still missing, the formatted read below
                    // fails and also falls back to the base clock.
                    if (_pdhQueryHandle == IntPtr.Zero)
                        return _baseCpuFrequency;
                }

                // 更新計數器
                uint result = PdhCollectQueryData(_pdhQueryHandle);
                // Each call collects a new sample before reading, so the values reflect the second
                // since the previous tick.
                if (result != 0)
                    return _baseCpuFrequency;

                // 獲取效能百分比
                PDH_FMT_COUNTERVALUE perfValue;
                // The format flag asks PDH for a double result, which is why only doubleValue is
                // used.
                result = PdhGetFormattedCounterValue(_pdhPerformanceCounter, 0x00000200, out _, out perfValue);
                if (result != 0)
                    return _baseCpuFrequency;

                // 獲取處理器頻率 (可能是以百萬赫茲為單位)
                PDH_FMT_COUNTERVALUE freqValue;
                result = PdhGetFormattedCounterValue(_pdhFrequencyCounter, 0x00000200, out _, out freqValue);
                if (result != 0)
                    return _baseCpuFrequency;


#pragma warning disable IDE0059 // 不必要的值指派
                // For example, performance 125 gives 1.25. With a frequency reading of 2800 MHz
                // that makes 3500 MHz, shown as "3.50 GHz". Values above 100 percent raise the
                // result above the frequency reading.
                double percentPerformance = perfValue.doubleValue / 100.0; // 百分比轉小數
                double cpuBaseFreq = freqValue.doubleValue; // 基準頻率 (MHz)

                // 計算實際 CPU 頻率 = 基準頻率 * 效能百分比
                double actualFrequencyMHz = percentPerformance * cpuBaseFreq;
                double actualFrequencyGHz = actualFrequencyMHz / 1000.0; // 轉換為 GHz

                return actualFrequencyGHz;
#pragma warning restore IDE0059 // 不必要的值指派
            }
            catch (Exception)
            {
                return _baseCpuFrequency; // 錯誤時返回基準頻率
            }
        }

        /// <summary>
        /// Returns watts from the first CPU in the monitor service's hardware list, or 0 when there
        /// is no CPU, no power sensor, no value, or an exception.
        /// </summary>
        private float GetCpuPackagePower()
        {
            try
            {
                // 查找 CPU 硬件
                var cpu = _monitorService.Computer.Hardware.FirstOrDefault(h =>
                    h.HardwareType == LibreHardwareMonitor.Hardware.HardwareType.Cpu);

                // Systems without a CPU entry show "0.0 W".
                if (cpu == null)
                {
                    return 0.0f;
                }

                // 只在首次時列舉一次功耗感測器
                if (!_loggedPowerSensors)
                {
                    var powerSensors = cpu.Sensors.Where(s =>
                        s.SensorType == LibreHardwareMonitor.Hardware.SensorType.Power).ToList();

                    foreach (var sensor in powerSensors)
                    {
                    }

                    // Set on the first call that finds a CPU, so this block runs only once.
                    _loggedPowerSensors = true;
                }

                // 嘗試找到 Package 功耗感測器
                var powerSensor = cpu.Sensors.FirstOrDefault(s =>
                    s.SensorType == LibreHardwareMonitor.Hardware.SensorType.Power && s.Name.Contains("Package"));

                // 如果找不到 Package 功耗感測器，嘗試查找其他 CPU 功耗感測器
                if (powerSensor == null)
                {
                    // 嘗試其他可能的功耗感測器名稱
                    powerSensor = cpu.Sensors.FirstOrDefault(s =>
                        s.SensorType == LibreHardwareMonitor.Hardware.SensorType.Power &&
                        (s.Name.Contains("CPU") || s.Name.Contains("Processor")));

                    // 如果還是找不到，使用任何可用的功耗感測器
                    if (powerSensor == null)
                    {
                        // Last resort: the first power sensor of any name, in the order the CPU
                        // lists them.
                        powerSensor = cpu.Sensors.FirstOrDefault(s =>
                            s.SensorType == LibreHardwareMonitor.Hardware.SensorType.Power);
                    }

                    if (powerSensor == null)
                    {
                        return 0.0f;
                    }
                }

                // 獲取功耗值
                return powerSensor.Value ?? 0.0f;
            }
            catch (Exception)
            {
                return 0.0f;
            }
        }

        /// <summary>
        /// Tick handler. An exception abandons the rest of the tick, so properties set before the
        /// failing step hold new values while later ones stay as they were until the next tick.
        /// </summary>
        private void UpdateValues()
        {
            if (!_isInitialized)
                return;

            try
            {
                // 基本系統資訊
                CpuUsage = _monitorService.CpuUsage;
                CpuName = _monitorService.CpuName;
                CpuTemp = FormatTemperature(_monitorService.CpuTemp);

                // 直接使用 PDH API 獲取當前 CPU 頻率 (只取百分比部分)
                double freq = GetCurrentCpuSpeed();
                // Two decimals: 3.456 is shown as "3.46 GHz".
                CpuFreq = $"{freq:F2} GHz";

                // 直接獲取 CPU 功耗
                float cpuPower = GetCpuPackagePower();
                CpuPower = $"{cpuPower:F1} W";

                // 內存資訊
                MemoryUsage = _monitorService.MemoryUsage;
                // F0 rounds to whole numbers: 15.6 is shown as "16 G".
                MemoryUse = $"{_monitorService.MemoryUse:F0} G";
                MemoryFreq = $"{_monitorService.MemoryClock:F0} MT/s";
                MemoryCanUse = $"{_monitorService.MemoryCanUse:F0} G";
                MemoryTotal = $"{_monitorService.MemoryTotal:F0} G";
                MemoryInfo = _monitorService.MemoryInfo;

                // 顯卡資訊
                GpuUsage = _monitorService.GpuUsage;
                GpuName = _monitorService.GpuName;
                GpuTemp = FormatTemperature(_monitorService.GpuTemp);
                GpuFreq = $"{_monitorService.GpuClock:F0} MHz";
                GpuPower = $"{_monitorService.GpuPower:F1} W";

                // 低頻更新螢幕資訊 (每5秒)
                _screenUpdateCounter++;
                // The first refresh comes on the fifth tick after InitializeAsync's own call, then
                // about every five seconds.
                if (_screenUpdateCounter >= 5)
                {
                    UpdateScreenInfo();
                    _screenUpdateCounter = 0;
                }

                // 更新磁盤信息
                Disks.Clear();
                // The collection is rebuilt on every tick, so bound lists see a Clear followed by
                // one Add per disk.
                foreach (var disk in _monitorService.Disks)
                {
                    Disks.Add(disk);
                }
            }
            catch (Exception)
            {
                // 處理更新錯誤
            }
        }

        private string GetDisplayName()
        {
            try
            {
                DISPLAY_DEVICE d = new DISPLAY_DEVICE();
                // The second call reuses the same struct: it overwrites the adapter fields with
                // the monitor's, while cb keeps its value.
                d.cb = (uint)Marshal.SizeOf(d);

                // 先取第一個顯示卡，再以它的名稱取接在上面的顯示器
                if (EnumDisplayDevices(null, 0, ref d, 0) && EnumDisplayDevices(d.DeviceName, 0, ref d, 0))
                {
                    // After the second call, DeviceString holds the monitor's description.
                    // DeviceName is used only when that is empty.
                    if (!string.IsNullOrEmpty(d.DeviceString))
                        return d.DeviceString;

                    if (!string.IsNullOrEmpty(d.DeviceName))
                        return d.DeviceName;
                }

                // Reached when either enumeration call fails, for example when there is no adapter
                // or no monitor at index 0.
                return "Generic PnP Monitor";
            }
            catch (Exception)
            {
                return "Generic PnP Monitor";
            }
        }

        /// <summary>
        /// Each getter makes its own display call and has its own default. This catch covers the
        /// rest, such as the ratio division, and resets every display property together.
        /// </summary>
        private void UpdateScreenInfo()
        {
            try
            {
                // 獲取物理解析度
                var resolution = GetPhysicalResolution();
                int width = resolution.Item1;
                int height = resolution.Item2;

                // 獲取刷新率
                int refreshRate = GetRefreshRate();

                // 獲取色彩深度
                int colorDepth = GetColorDepth();

                // 獲取 DPI
                int dpi = GetDpi();

                DisplayName = GetDisplayName();

                // 設置顯示資訊
                Resolution = $"{width}x{height}";
                ColorDepth = $"{colorDepth}";
                Dpi = $"{dpi} DPI";

                // 計算比例
                int gcd = GetGCD(width, height);
                // 1920x1080 gives a GCD of 120, hence "16:9". If width and height are both 0 the
                // GCD is 0, the division throws, and the catch applies the defaults.
                int ratioWidth = width / gcd;
                int ratioHeight = height / gcd;
                PixelRatio = $"{ratioWidth}:{ratioHeight}";

                // 設置刷新率
                RefreshRate = $"{refreshRate} Hz";
            }
            catch (Exception)
            {
                // 用安全值更新顯示
                DisplayName = "Generic PnP Monitor";
                // The fallback values are consistent with one another: 16:9 matches 1920x1080.
                Resolution = "1920x1080";
                ColorDepth = "32";
                Dpi = "96 DPI";
                PixelRatio = "16:9";
                RefreshRate = "60 Hz";
            }
        }

        // 獲取物理解析度
        private (int, int) GetPhysicalResolution()
        {
            try
            {
                DEVMODE devMode = new DEVMODE();
                // dmSize must be set before the call, so the API knows how much of the struct it
                // may fill.
                devMode.dmSize = (short)Marshal.SizeOf(devMode);

                // A null device name with mode -1 asks for the current settings of the display the
                // calling thread runs on.
                if (EnumDisplaySettings(null, -1, ref devMode))
                {
                    return (devMode.dmPelsWidth, devMode.dmPelsHeight);
                }

                return (1920, 1080); // 默認解析度
            }
            catch (Exception)
            {
                return (1920, 1080); // 退回默認值
            }
        }

        // 獲取刷新率
        private int GetRefreshRate()
        {
            try
            {
                DEVMODE devMode = new DEVMODE();
                devMode.dmSize = (short)Marshal.SizeOf(devMode);

                if (EnumDisplaySettings(null, -1, ref devMode))
                {
                    // Makes the same call as GetPhysicalResolution, but reads only the refresh
                    // field.
                    return devMode.dmDisplayFrequency;
                }

                return 60; // 默認刷新率
            }
            catch (Exception)
            {
                return 60; // 退回默認值
            }
        }

        // 獲取色彩深度
        private int GetColorDepth()
        {
            try
            {
                DEVMODE devMode = new DEVMODE();
                devMode.dmSize = (short)Marshal.SizeOf(devMode);

                if (EnumDisplaySettings(null, -1, ref devMode))
                {
                    // Bits per pixel of the current mode, e.g. 32.
                    return devMode.dmBitsPerPel;
                }

                return 32; // 默認色彩深度
            }
            catch (Exception)
            {
                return 32; // 退回默認值
            }
        }

        // 獲取 DPI
        private int GetDpi()
        {
            try
            {
                // A zero window handle gives the whole screen's device context. The finally
                // releases it on both the success and the exception paths.
                IntPtr hdc = GetDC(IntPtr.Zero);
                try
                {
                    return GetDeviceCaps(hdc, LOGPIXELSX);
                }
                finally
                {
                    ReleaseDC(IntPtr.Zero, hdc);
                }
            }
            catch (Exception)
            {
                return 96; // 默認 DPI
            }
        }

        // 計算最大公約數，用於計算像素比例
        private int GetGCD(int a, int b)
        {
            // Euclid's algorithm: (1920,1080) becomes (1080,840), then (840,240), then (240,120),
            // then (120,0), returning 120. If b starts at 0, a is returned as is.
            while (b != 0)
            {
                int temp = b;
                b = a % b;
                a = temp;
            }
            return a;
        }

        /// <summary>
        /// 50 °C gives 50*9/5+32 = 122, shown as "122.0℉". Celsius is shown with one decimal, e.g.
        /// "50.0℃".
        /// </summary>
        private string FormatTemperature(float celsius) => _isFahrenheit ? $"{celsius * 9 / 5 + 32:F1}℉" : $"{celsius:F1}℃";

        public bool IsNavigationTarget(NavigationContext navigationContext) => true;

        public void OnNavigatedTo(NavigationContext navigationContext)
        {
            // Reloaded on each visit, so a unit change in settings takes effect the next time the
            // page is shown. Only the value 1 selects Fahrenheit.
            _isFahrenheit = SystemSettingConfig.Load("systemSetting_config.json").IsFahrenheit == 1;
        }

        /// <summary>
        /// Leaving the view does nothing, so the timer keeps ticking until Dispose.
        /// </summary>
        public void OnNavigatedFrom(NavigationContext navigationContext)
        {
        }

        public void Dispose()
        {
            // Repeated calls return at once.
            if (_disposed)
                return;

            try
            {
                if (_timer != null)
                {
                    // Stopping the timer prevents further ticks; the handler stays attached, but
                    // the timer reference is dropped.
                    _timer.Stop();
                    _timer = null;
                }

                if (_monitorService != null)
                {
                    // Releases the hardware monitor, which all further sensor reads depend on.
                    _monitorService.Dispose();
                }

                // 釋放 PDH 資源
                if (_pdhQueryHandle != IntPtr.Zero)
                {
                    try
                    {
                        // This try is nested so that a failing close still clears all three
                        // handles in the finally below.
                        PdhCloseQuery(_pdhQueryHandle);
                    }
                    catch (Exception)
                    {
                    }
                    finally
                    {
                        _pdhQueryHandle = IntPtr.Zero;
                        _pdhPerformanceCounter = IntPtr.Zero;
                        _pdhFrequencyCounter = IntPtr.Zero;
                    }
                }
            }
            catch (Exception)
            {
                // 忽略釋放時的錯誤
            }
            finally
            {
                // Set in finally so that later calls return early even after an error, and so that
                // InitializeAsync sees the disposal when its worker finishes.
                _disposed = true;
            }
        }
    }
}
