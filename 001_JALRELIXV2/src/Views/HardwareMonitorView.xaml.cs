/*
 * Shows live hardware readings in a WPF control: CPU usage and frequency bars, CPU and hotspot
 * temperature gauges, and a right-hand list of power, memory, chipset, GPU, disk and fan values.
 * On Loaded it reads the temperature-unit setting, initializes a usage PerformanceCounter, a PDH
 * query and the LibreHardwareMonitor Computer once, then starts a one-second DispatcherTimer. Each
 * tick samples usage and PDH frequency, starts a background pass over the hardware tree that fills
 * the metric dictionaries, and queues UpdateUI, which parses those dictionaries into controls and
 * rebuilds HardwareItems. Every read or write of the shared dictionaries happens under
 * _updateLock. Unloaded only stops the timer and closes the PDH query, while ForceCleanupOnExit
 * releases everything.
 */
using System;
using System.Diagnostics;
using System.Management;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using LibreHardwareMonitor.Hardware;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using JALRELIX.V2.ViewModels;
using JALRELIX.V2.Common;
using JALRELIX.V2.Config;
using JALRELIX.V2.Services;     

namespace JALRELIX.V2.Views
{
    public partial class HardwareMonitorView : UserControl, INotifyPropertyChanged
    {
        private const double MinFrequency = 1; // 1GHz
        private const double MaxFrequency = 5; // 5GHz

        /// <summary>
        /// Native PDH entry points; every caller here treats a nonzero return as failure and a zero
        /// return as success.
        /// </summary>
        [DllImport("pdh.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern uint PdhOpenQuery(string szDataSource, IntPtr dwUserData, out IntPtr phQuery);

        [DllImport("pdh.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern uint PdhAddCounter(IntPtr hQuery, string szFullCounterPath, IntPtr dwUserData, out IntPtr phCounter);

        [DllImport("pdh.dll", SetLastError = true)]
        private static extern uint PdhCollectQueryData(IntPtr hQuery);

        [DllImport("pdh.dll", SetLastError = true)]
        private static extern uint PdhGetFormattedCounterValue(IntPtr hCounter, uint dwFormat, out uint lpdwType, out PDH_FMT_COUNTERVALUE pValue);

        [DllImport("pdh.dll", SetLastError = true)]
        private static extern uint PdhCloseQuery(IntPtr hQuery);

        /// <summary>
        /// Filled by PdhGetFormattedCounterValue in GetCurrentCpuSpeed, which reads only
        /// doubleValue from it.
        /// </summary>
        private struct PDH_FMT_COUNTERVALUE
        {
            public uint CStatus;
            public double doubleValue;
            public long longValue;
            public long longValue2;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string Text;
        }

        /// <summary>
        /// Taken from _monitorService during initialization; while it is null, UpdateHardwareData
        /// returns at once, so no tick does any work before initialization finishes.
        /// </summary>
        private Computer _computer;
        private DispatcherTimer _timer;
        /// <summary>
        /// Owns _computer, and ProcessCpu reads CPU power from its CpuPower property instead of
        /// from a sensor.
        /// </summary>
        private HardwareMonitorService _monitorService;
        /// <summary>
        /// Set by StartMonitoring and cleared by StopMonitoring and ForceCleanup; it blocks a
        /// second start and makes UpdateHardwareData return early once monitoring has stopped.
        /// </summary>
        private bool _isMonitoring;
        private PerformanceCounter _cpuUsageCounter;
        private PerformanceCounter _cpuFreqCounter;
        /// <summary>
        /// Zero means no open query. Every site that closes the query also zeroes both counter
        /// handles, so GetCurrentCpuSpeed sees the zeros and reopens everything on its next call.
        /// </summary>
        private IntPtr _pdhQueryHandle = IntPtr.Zero;
        private IntPtr _pdhPerformanceCounter = IntPtr.Zero;
        private IntPtr _pdhFrequencyCounter = IntPtr.Zero;
        /// <summary>
        /// One instance, passed to _computer.Accept on every background pass.
        /// </summary>
        private readonly UpdateVisitor _updateVisitor = new UpdateVisitor();
        /// <summary>
        /// The background pass in flight; a tick that finds it unfinished reuses it, so at most one
        /// pass runs at a time.
        /// </summary>
        private Task _hardwareUpdateTask;
        /// <summary>
        /// In GHz. It sets the frequency bar's full scale and is the text shown when there is no
        /// frequency reading; GetBaseCpuFrequency replaces it with the WMI MaxClockSpeed, and 3.0
        /// is kept when that query fails.
        /// </summary>
        private float _baseCpuFrequency = 3.0f;  
        /// <summary>
        /// Holds the keys Usage, Frequency, Temperature, Hotspot and Power as formatted strings
        /// that UpdateUI parses back. Temperature and Hotspot are stored in Celsius with no unit,
        /// so the unit conversion happens only at display time.
        /// </summary>
        private Dictionary<string, string> _cpuMetrics = new Dictionary<string, string>();
        /// <summary>
        /// Usage carries a trailing % sign; Frequency is a whole number with no unit.
        /// </summary>
        private Dictionary<string, string> _memoryMetrics = new Dictionary<string, string>();
        /// <summary>
        /// Unlike the CPU values, Temperature here is stored already converted and with its unit
        /// suffix, and Power already carries W, so UpdateRightPanel shows these strings as they
        /// are.
        /// </summary>
        private Dictionary<string, string> _gpuMetrics = new Dictionary<string, string>();
        /// <summary>
        /// Keyed by storage device name. Each list is rebuilt on every pass and holds at most one
        /// converted temperature with its unit; devices that report the same name share one entry.
        /// </summary>
        private Dictionary<string, List<string>> _diskTemps = new Dictionary<string, List<string>>();
        private Dictionary<string, string> _fanSpeeds = new Dictionary<string, string>();
        /// <summary>
        /// The text "N/A" marks that no chipset reading exists yet, and UpdateRightPanel leaves the
        /// chipset row out while it holds that value.
        /// </summary>
        private string _chipsetTemp = "N/A";
        // 温度单位（系统设置页保存的选择，每次显示本页时读取）
        private bool _isFahrenheit;
        /// <summary>
        /// Appended to every converted temperature string; UpdateRightPanel strips it again before
        /// parsing disk values.
        /// </summary>
        private string TemperatureUnit => _isFahrenheit ? "°F" : "°C";
        /// <summary>
        /// Lifted arithmetic keeps null as null. Example: 50 °C becomes 50 × 9 / 5 + 32 = 122 °F.
        /// </summary>
        private float? ToTemperatureUnit(float? celsius) => _isFahrenheit ? celsius * 9 / 5 + 32 : celsius;
        /// <summary>
        /// Keyed by fan name. InitializeFanData seeds it, FindOrCreateFan adds to it, and
        /// ProcessAllHardware clears every IsActive flag before each pass so only fans reported in
        /// that pass reach the panel.
        /// </summary>
        private readonly Dictionary<string, FanData> _fanData = new Dictionary<string, FanData>();
        /// <summary>
        /// Makes later Loaded events skip the expensive setup; ForceCleanupOnExit resets it so the
        /// next load builds everything again.
        /// </summary>
        private bool _isInitialized;
        /// <summary>
        /// Monitor locks are re-entrant, so the nested lock in ProcessAllHardware and UpdateUI's
        /// call into UpdateRightPanel, whose Dispatcher.Invoke runs inline on the UI thread,
        /// re-acquire this lock without deadlocking.
        /// </summary>
        private readonly object _updateLock = new object();
        private ObservableCollection<HardwarePanelItem> _hardwareItems = new ObservableCollection<HardwarePanelItem>();
        /// <summary>
        /// UpdateRightPanel replaces the whole collection on each refresh instead of editing it,
        /// and the setter raises PropertyChanged so bindings switch to the new instance.
        /// </summary>
        public ObservableCollection<HardwarePanelItem> HardwareItems
        {
            get => _hardwareItems;
            set
            {
                _hardwareItems = value;
                OnPropertyChanged(nameof(HardwareItems));
            }
        }
        private bool _isFirstUpdate = true;
        public event PropertyChangedEventHandler PropertyChanged;
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        /// <summary>
        /// Loaded and Unloaded can fire many times as the view is shown and hidden, so monitoring
        /// starts and pauses with visibility while the heavy resources live until
        /// ForceCleanupOnExit.
        /// </summary>
        public HardwareMonitorView()
        {
            InitializeComponent();
            
            // Initialize progress bar values
            InitializeProgressBars();
            
            this.Loaded += OnViewLoaded;
            this.Unloaded += OnViewUnloaded;
        }

        /// <summary>
        /// Queued with BeginInvoke, so it runs after the constructor returns; each bar is
        /// null-checked before it is reset to zero.
        /// </summary>
        private void InitializeProgressBars()
        {
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                try
                {
                    if (UsageProgressBar != null)
                    {
                        UsageProgressBar.Percentage = 0;
                        UsageProgressBar.DisplayText = "0%";
                    }
                    
                    if (FrequencyProgressBar != null)
                    {
                        FrequencyProgressBar.Percentage = 0;
                        FrequencyProgressBar.DisplayText = "0.00GHz";
                    }
                }
                catch (Exception ex)
                {
                }
            }));
        }

        /// <summary>
        /// Async void handler, so every failure is swallowed here. The awaited initialization
        /// finishes before StartMonitoring, so the first tick already finds _computer set, and
        /// _isInitialized is set only after both steps.
        /// </summary>
        private async void OnViewLoaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // Read on every load, so a unit changed in the settings page takes effect the next
                // time this view is shown; the stored flag is an integer where 1 means Fahrenheit.
                _isFahrenheit = SystemSettingConfig.Load("systemSetting_config.json").IsFahrenheit == 1;
                // 如果已经初始化过，直接启动监控
                if (_isInitialized)
                {
                    StartMonitoring();
                    return;
                }
                
                // 首次初始化或重新初始化
                await InitializeMonitoringAsync();
                StartMonitoring();
                _isInitialized = true;
            }
            catch (Exception ex)
            {
            }
        }
        
        /// <summary>
        /// Stops the timer and closes the PDH query but keeps the usage counter, the service and
        /// the cached data, so showing the view again only restarts the timer.
        /// </summary>
        private void OnViewUnloaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // 只暂停监控，不清理资源
                StopMonitoring();
            }
            catch (Exception ex)
            {
            }
        }
        
        /// <summary>
        /// 强制清理资源（用于程序退出）
        /// </summary>
        public void ForceCleanupOnExit()
        {
            // The timer is stopped before ForceCleanup closes the Computer, so no tick runs
            // against a closed object; clearing _isInitialized makes the next Loaded event rebuild
            // everything.
            try
            {
                StopMonitoring();
                ForceCleanup();
                _isInitialized = false;
            }
            catch (Exception ex)
            {
            }
        }

        private void ShowLoadingState()
        {
        }

        private void HideLoadingState()
        {
        }

        /// <summary>
        /// Creates the usage counter on the thread pool, seeds the fan table on the calling thread,
        /// then runs the full monitoring setup. If anything escapes, an error box is shown through
        /// the dispatcher, because this method may be running off the UI thread.
        /// </summary>
        private async Task InitializeComponentsAsync()
        {
            try
            {
                // Initialize components in background
                await Task.Run(() =>
                {
                    try
                    {
                        // Create performance counters
                        _cpuUsageCounter = new PerformanceCounter("Processor", "% Processor Time", "_Total");
                    }
                    catch (Exception ex)
                    {
                    }
                });

                // Initialize fan data and progress bars on UI thread
                InitializeFanData();


                // Initialize monitoring
                await InitializeMonitoringAsync();
            }
            catch (Exception ex)
            {
                // Use Dispatcher to show message box on UI thread
                await this.Dispatcher.InvokeAsync(() =>
                {
                    try
                    {
                        CustomMessageBox.ShowNoButton(AppResources.GetString("HardwareMonitorInitFailed"), AppResources.GetString("Error"), MessageBoxImage.Error);
                    }
                    catch
                    {
                    }
                });
            }
        }

        /// <summary>
        /// Three steps run one after another on the thread pool: the usage counter, the PDH query,
        /// then the hardware service. Each step catches its own errors, so a failure in one does
        /// not skip the steps after it.
        /// </summary>
        private async Task InitializeMonitoringAsync()
        {
            try
            {
                // Initialize performance counters in background
                await Task.Run(() =>
                {
                    try
                    {
                        _cpuUsageCounter = new PerformanceCounter("Processor", "% Processor Time", "_Total");
                        // % Processor Time is computed from two samples, so after this priming
                        // call each timer tick's NextValue returns the average load since the
                        // previous tick, about one second.
                        _cpuUsageCounter.NextValue(); // First call usually returns 0, do initial sampling
                    }
                    catch (Exception ex)
                    {
                    }
                });

                // Initialize PDH counters but don't collect data yet
                await Task.Run(() =>
                {
                    try
                    {
                        InitializePdhCounters();
                    }
                    catch (Exception ex)
                    {
                    }
                });

                // Initialize hardware monitoring in background
                await InitializeHardwareMonitoring();
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Builds the service on the thread pool and keeps a reference to its Computer in _computer
        /// for the update passes.
        /// </summary>
        private async Task InitializeHardwareMonitoring()
        {
            await Task.Run(() =>
            {
                try
                {
                    _monitorService = new HardwareMonitorService();
                    _computer = _monitorService.Computer;
                }
                catch (Exception ex)
                {
                    CustomMessageBox.ShowNoButton(AppResources.GetString("HardwareMonitorInitFailed"), AppResources.GetString("Error"), MessageBoxImage.Error);
                }
            });
        }

        /// <summary>
        /// Full release path: it stops monitoring, drops the timer, disposes the usage counter,
        /// closes the PDH query, disposes the service and empties the caches. Each native and
        /// service step has its own catch so the later steps still run.
        /// </summary>
        private void CleanupResources()
        {
            try
            {
                // 停止监控
                StopMonitoring();
                
                // 停止定时器
                if (_timer != null)
                {
                    _timer.Stop();
                    _timer = null;
                }
                
                // 清理CPU性能计数器
                if (_cpuUsageCounter != null)
                {
                    _cpuUsageCounter.Dispose();
                    _cpuUsageCounter = null;
                }
                
                // 清理PDH查询
                if (_pdhQueryHandle != IntPtr.Zero)
                {
                    try
                    {
                        PdhCloseQuery(_pdhQueryHandle);
                    }
                    catch (Exception ex)
                    {
                    }
                    finally
                    {
                        // PdhCloseQuery also closes the counters added to the query, so their
                        // handles are zeroed together with it and can never be used on their own.
                        _pdhQueryHandle = IntPtr.Zero;
                        _pdhPerformanceCounter = IntPtr.Zero;
                        _pdhFrequencyCounter = IntPtr.Zero;
                    }
                }
                
                // 清理硬件监控服务
                if (_monitorService != null)
                {
                    try
                    {
                        _monitorService.Dispose();
                        _monitorService = null;
                    }
                    catch (Exception ex)
                    {
                    }
                }
                
                // 清理Computer对象
                _computer = null;
                
                // 清理缓存数据
                lock (_updateLock)
                {
                    _cpuMetrics?.Clear();
                    _memoryMetrics?.Clear();
                    _gpuMetrics?.Clear();
                    _diskTemps?.Clear();
                    _fanSpeeds?.Clear();
                    _fanData?.Clear();
                }
            }
            catch (Exception ex)
            {
            }
        }
        
        /// <summary>
        /// 强制清理资源（用于程序退出）
        /// </summary>
        public void ForceCleanup()
        {
            // Clearing _isMonitoring first makes any queued tick return at once. Each resource is
            // then released inside its own try, so one failure does not keep the others open.
            try
            {
                // 强制停止所有操作
                _isMonitoring = false;
                
                // 停止定时器
                if (_timer != null)
                {
                    try
                    {
                        _timer.Stop();
                        _timer = null;
                    }
                    catch (Exception ex)
                    {
                    }
                }
                
                // 清理CPU性能计数器
                if (_cpuUsageCounter != null)
                {
                    try
                    {
                        _cpuUsageCounter.Dispose();
                        _cpuUsageCounter = null;
                    }
                    catch (Exception ex)
                    {
                    }
                }
                
                // 清理PDH查询
                if (_pdhQueryHandle != IntPtr.Zero)
                {
                    try
                    {
                        PdhCloseQuery(_pdhQueryHandle);
                    }
                    catch (Exception ex)
                    {
                    }
                    finally
                    {
                        _pdhQueryHandle = IntPtr.Zero;
                        _pdhPerformanceCounter = IntPtr.Zero;
                        _pdhFrequencyCounter = IntPtr.Zero;
                    }
                }
                
                // 清理Computer对象
                if (_computer != null)
                {
                    try
                    {
                        // Here the Computer itself is closed, whereas CleanupResources disposes
                        // the owning service instead.
                        _computer.Close();
                        _computer = null;
                    }
                    catch (Exception ex)
                    {
                    }
                }
                
                // 清理缓存数据
                try
                {
                    lock (_updateLock)
                    {
                        _cpuMetrics?.Clear();
                        _memoryMetrics?.Clear();
                        _gpuMetrics?.Clear();
                        _diskTemps?.Clear();
                        _fanSpeeds?.Clear();
                        _fanData?.Clear();
                    }
                }
                catch (Exception ex)
                {
                }
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Synchronous setup path; the base frequency is read first so the frequency bar has the
        /// right scale from its first update.
        /// </summary>
        private void InitializeMonitoring()
        {
            // First get base CPU frequency
            GetBaseCpuFrequency();
            
            InitializeHardwareMonitoring();
            InitializePdhCounters();
        }

        /// <summary>
        /// Opens a query and adds the performance-percentage and frequency counters for all
        /// processors. It stops at the first failure, leaving the handles set so far; the next call
        /// then closes any query left open before opening a new one.
        /// </summary>
        private void InitializePdhCounters()
        {
            try
            {
                // 先关闭上次添加计数器失败时留下的查询，再打开新的
                if (_pdhQueryHandle != IntPtr.Zero)
                {
                    PdhCloseQuery(_pdhQueryHandle);
                }

                // Open PDH query
                uint result = PdhOpenQuery(null, IntPtr.Zero, out _pdhQueryHandle);
                // A failed open returns before any counter is added; GetCurrentCpuSpeed then
                // returns 0 and retries on the next tick.
                if (result != 0)
                {
                    return;
                }

                // Add performance counter
                result = PdhAddCounter(_pdhQueryHandle, @"\Processor Information(_Total)\% Processor Performance", IntPtr.Zero, out _pdhPerformanceCounter);
                // Returning here leaves the query open with a zero counter handle.
                // GetCurrentCpuSpeed's zero check catches that and calls back in, which closes
                // this query at the top.
                if (result != 0)
                {
                    return;
                }

                // Add frequency counter
                result = PdhAddCounter(_pdhQueryHandle, @"\Processor Information(_Total)\Processor Frequency", IntPtr.Zero, out _pdhFrequencyCounter);
                if (result != 0)
                {
                    return;
                }

                // Collect initial data
                PdhCollectQueryData(_pdhQueryHandle);
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Runs through Dispatcher.Invoke because it is called from the tick path as well as from
        /// UpdateUI, and it sets control properties. A value of 0 or less resets the bar to empty.
        /// </summary>
        public void SetFrequency(double frequencyInGHz)
        {
            Dispatcher.Invoke(() =>
            {
                // 根据CPU实际频率动态调整进度条范围
                // 假设CPU最大频率是基础频率的1.5倍，或者至少是6.0GHz
                if (frequencyInGHz <= 0)
                {
                    // 没有频率数据时将进度设置为0
                    if (FrequencyProgressBar != null)
                    {
                        FrequencyProgressBar.Percentage = 0;
                        FrequencyProgressBar.DisplayText = "0.00GHz";
                    }
                    return;
                }
                
                // The full scale is the larger of 1.5 × the base frequency and 6 GHz. Example: a
                // base of 3.0 gives max(4.5, 6) = 6, so 4.2 GHz shows as 70 %; a base of 4.5 gives
                // 6.75, so the same 4.2 GHz shows as about 62 %.
                double cpuMaxFrequency = Math.Max(_baseCpuFrequency * 1.5, 6.0);
                double progress = (frequencyInGHz / cpuMaxFrequency) * 100;
                progress = Math.Max(0, Math.Min(100, progress));
                
                
                if (FrequencyProgressBar != null)
                {
                    FrequencyProgressBar.Percentage = progress;
                    FrequencyProgressBar.DisplayText = $"{frequencyInGHz:0.00}GHz";
                }
            });
        }


        /// <summary>
        /// Seeds five known fans with fixed peak RPM values and GUID ids; FindOrCreateFan later
        /// matches live sensor names against these keys, ignoring case.
        /// </summary>
        private void InitializeFanData()
        {
            // Clear existing fan data
            _fanData.Clear();

            // Predefined fan information
            var fanInfo = new Dictionary<string, (string DisplayName, float MaxRPM)>
            {
                { "CPU Fan", (AppResources.GetString("CpuFanSpeed"), 3000f) },
                { "System Fan", ("系统风扇", 2000f) },
                { "Chassis Fan", ("机箱风扇", 1500f) },
                { "Pump", (AppResources.GetString("PumpFanSpeed"), 4000f) },
                { "GPU Fan", (AppResources.GetString("GpuFanSpeed"), 3500f) }
            };

            // Initialize fan data
            foreach (var info in fanInfo)
            {
                var fanData = new FanData
                {
                    Id = Guid.NewGuid().ToString(),
                    Name = info.Key,
                    DisplayName = info.Value.DisplayName,
                    MaxRPM = info.Value.MaxRPM
                };
                _fanData[info.Key] = fanData;
            }
        }

        /// <summary>
        /// Async void and re-entrant-safe through the _isMonitoring guard. The timer is built once
        /// and then reused across stop and start, and a first update on the thread pool fills the
        /// display without waiting a full interval.
        /// </summary>
        private async void StartMonitoring()
        {
            if (_isMonitoring)
            {
                return;
            }

            _isMonitoring = true;
            Console.WriteLine("Starting hardware monitoring...");

            try
            {
                // Create timer to update data periodically
                if (_timer == null)
                {
                    _timer = new DispatcherTimer
                    {
                        Interval = TimeSpan.FromSeconds(1)
                    };
                    // Subscribed only when the timer is created, so restarting the same timer
                    // never adds a second handler that would run each update twice.
                    _timer.Tick += (s, e) => UpdateHardwareData();
                }

                _timer.Start();

                // First update test
                await Task.Run(() =>
                {
                    try
                    {
                        // A short pause before the first pass; the pass returns early anyway while
                        // _computer is still null.
                        Task.Delay(100).Wait(); // Wait for hardware monitor initialization
                        UpdateHardwareData();
                    }
                    catch (Exception ex)
                    {
                    }
                });
            }
            catch (Exception ex)
            {
                // Clearing the flag on failure lets a later Loaded event try to start again.
                _isMonitoring = false;
            }
        }

        /// <summary>
        /// The timer is stopped but kept, so StartMonitoring can restart it. The PDH query is
        /// closed here and reopened lazily by GetCurrentCpuSpeed on the next tick.
        /// </summary>
        private void StopMonitoring()
        {
            if (!_isMonitoring)
            {
                return;
            }

            _isMonitoring = false;
            Console.WriteLine("Stopping hardware monitoring...");

            try
            {
                if (_timer != null)
                {
                    _timer.Stop();
                }
            }
            catch (Exception ex)
            {
            }

            // Close PDH query
            if (_pdhQueryHandle != IntPtr.Zero)
            {
                try
                {
                    PdhCloseQuery(_pdhQueryHandle);
                }
                catch (Exception ex)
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
        
        /// <summary>
        /// 暂停监控（保持资源）
        /// </summary>
        public void PauseMonitoring()
        {
            // Unlike StopMonitoring, this leaves _isMonitoring set and the PDH query open, and
            // ResumeMonitoring depends on that flag still being true.
            if (!_isMonitoring)
            {
                return;
            }

            try
            {
                _timer?.Stop();
            }
            catch (Exception ex)
            {
            }
        }
        
        /// <summary>
        /// 恢复监控
        /// </summary>
        public async void ResumeMonitoring()
        {
            if (!_isMonitoring)
            {
                return;
            }

            // The await resumes on the calling dispatcher context, so the immediate refresh 200 ms
            // after the restart runs on the same thread as the caller.
            try
            {
                _timer?.Start();
                await Task.Delay(200); // 短暂延迟
                UpdateHardwareData();
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Runs on the UI thread from the timer and on a pool thread from StartMonitoring. Usage
        /// and frequency are sampled right away; the slower sensor pass runs in the background, and
        /// the UI refresh queued afterwards does not wait for it, so it may show values from the
        /// previous finished pass.
        /// </summary>
        private void UpdateHardwareData()
        {
            if (!_isMonitoring || _computer == null) return;

            try
            {
                // 实时更新CPU使用率
                float cpuUsage = 0f;
                if (_cpuUsageCounter != null)
                {
                    try
                    {
                        // Each call returns the average since the previous NextValue call, so the
                        // sampling interval sets how smooth the value is.
                        cpuUsage = _cpuUsageCounter.NextValue();
                        lock (_updateLock)
                        {
                            _cpuMetrics["Usage"] = $"{cpuUsage:F1}%";
                        }
                    }
                    catch (Exception ex)
                    {
                    }
                }

                // 优先使用 PDH 计数器获取更精确的CPU频率
                try
                {
                    double pdhFrequency = GetCurrentCpuSpeed();
                    lock (_updateLock)
                    {
                        // Stored as GHz with two decimals. When PDH fails the value is 0, and
                        // SetFrequency then shows an empty bar with 0.00GHz.
                        _cpuMetrics["Frequency"] = $"{pdhFrequency:F2}";
                    }
                }
                catch (Exception ex)
                {
                }


                // 异步更新硬件数据，但使用锁确保数据一致性；上一次更新未结束时不再并发启动
                _hardwareUpdateTask = _hardwareUpdateTask?.IsCompleted == false ? _hardwareUpdateTask : Task.Run(() =>
                {
                    try
                    {
                        if (_computer != null)
                        {
                            // Accept方法可能会阻塞，添加超时
                            var updateTask = Task.Run(() => _computer.Accept(_updateVisitor));
                            // If Accept takes longer than two seconds, this worker blocks until it
                            // ends and then skips processing. The stored task stays unfinished for
                            // that time, so later ticks reuse it instead of stacking more Accept
                            // calls.
                            if (!updateTask.Wait(TimeSpan.FromSeconds(2)))
                            {
                                // 超时则跳过本次更新，并等它结束后才开始下一次
                                updateTask.Wait();
                                return;
                            }
                            
                            // Held while the dictionaries are rewritten, so UpdateUI never reads a
                            // half-written set.
                            lock (_updateLock)
                            {
                                ProcessAllHardware();
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                    }
                });

                // 在UI线程中更新显示
                Dispatcher.BeginInvoke(new Action(UpdateUI), System.Windows.Threading.DispatcherPriority.Render);
                
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// WMI reports MHz, so 3600 becomes 3.6 GHz. On machines with several processor entries,
        /// each entry overwrites the last, so the last one wins.
        /// </summary>
        private void GetBaseCpuFrequency()
        {
            try
            {
                using (var searcher = new ManagementObjectSearcher("root\\CIMV2", "SELECT MaxClockSpeed FROM Win32_Processor"))
                {
                    foreach (ManagementObject obj in searcher.Get())
                    {
                        if (obj["MaxClockSpeed"] != null)
                        {
                            // wMI返回MHz，需要转换为GHz
                            uint maxSpeedMHz = (uint)obj["MaxClockSpeed"];
                            _baseCpuFrequency = maxSpeedMHz / 1000.0f; // 将 MHz 转换为 GHz
                            Console.WriteLine($"基础频率: {_baseCpuFrequency:0.00}GHz");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _baseCpuFrequency = 3.0f; // 默认值
            }
        }

        /// <summary>
        /// Computes the live speed as performance % / 100 × the frequency counter in MHz / 1000.
        /// Example: 120 % on a 3000 MHz counter gives 1.2 × 3000 / 1000 = 3.6 GHz. Any failed PDH
        /// call returns 0.
        /// </summary>
        private double GetCurrentCpuSpeed()
        {
            try
            {
                if (_pdhQueryHandle == IntPtr.Zero || _pdhPerformanceCounter == IntPtr.Zero || _pdhFrequencyCounter == IntPtr.Zero)
                {
                    // 尝试重新初始化 PDH 查询
                    InitializePdhCounters();
                    
                    // Only the query handle is checked after reinitializing. A counter that still
                    // failed to add makes one of the reads below fail, and that read returns 0.
                    if (_pdhQueryHandle == IntPtr.Zero)
                    {
                        return 0.0;
                    }
                }

                // 收集数据，失败则返回0
                uint result = PdhCollectQueryData(_pdhQueryHandle);
                if (result != 0)
                {
                    return 0.0;
                }

                uint counterType;
                PDH_FMT_COUNTERVALUE performanceValue;
                PDH_FMT_COUNTERVALUE frequencyValue;

                // Both counters are read with the same format flag, and only doubleValue is used
                // from each result.
                result = PdhGetFormattedCounterValue(_pdhPerformanceCounter, 0x00000200, out counterType, out performanceValue);
                if (result != 0)
                {
                    return 0.0;
                }
                
                result = PdhGetFormattedCounterValue(_pdhFrequencyCounter, 0x00000200, out counterType, out frequencyValue);
                if (result != 0)
                {
                    return 0.0;
                }

                // 计算真实频率 = CPU性能百分比 × 基准频率(MHz) ÷ 1000 = GHz
                double performancePercentage = performanceValue.doubleValue / 100.0;
                double baseFrequencyMHz = frequencyValue.doubleValue;
                double realFrequencyGHz = (performancePercentage * baseFrequencyMHz) / 1000.0;
                
                return realFrequencyGHz;
            }
            catch (Exception ex)
            {
                return 0.0;
            }
        }

        /// <summary>
        /// Returns the first processor entry that reports CurrentClockSpeed, converted from MHz to
        /// GHz, and falls back to _baseCpuFrequency if none reports it or the query throws.
        /// </summary>
        private float GetWmiCpuFrequency()
        {
            try
            {
                using (var searcher = new ManagementObjectSearcher("root\\CIMV2", "SELECT CurrentClockSpeed FROM Win32_Processor"))
                {
                    foreach (ManagementObject obj in searcher.Get())
                    {
                        if (obj["CurrentClockSpeed"] != null)
                        {
                            // wMI返回MHz，需要转换为GHz
                            uint currentSpeedMHz = (uint)obj["CurrentClockSpeed"];
                            float frequencyGHz = currentSpeedMHz / 1000.0f; // 将 MHz 转换为 GHz
                            Console.WriteLine($"WMI获取实时频率: {frequencyGHz:0.00}GHz");
                            return frequencyGHz;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
            }
            return _baseCpuFrequency; // 失败时返回基础频率
        }

        /// <summary>
        /// Walks a snapshot of the top-level hardware and one level of subhardware. Each device is
        /// refreshed, sent by type to a processor, and scanned for fans, all inside its own try so
        /// one failing device does not stop the rest.
        /// </summary>
        private void ProcessAllHardware()
        {
            lock (_updateLock)
            {
                // 临时存储新的metrics
                        Dictionary<string, string> newCpuMetrics = new Dictionary<string, string>();
                        Dictionary<string, string> newMemoryMetrics = new Dictionary<string, string>();
                        Dictionary<string, string> newGpuMetrics = new Dictionary<string, string>();
                        Dictionary<string, List<string>> newDiskTemps = new Dictionary<string, List<string>>();

                // Reset all fan activity status
                foreach (var fan in _fanData.Values)
                {
                    fan.IsActive = false;
                }

                // ToList takes a copy so the loop works on a fixed list even if the hardware list
                // changes during the pass.
                foreach (var hardware in _computer.Hardware.ToList())
                {
                    try
                    {
                        // Refreshes this device's sensor values before they are read.
                        hardware.Update();

                        // Update based on hardware type
                        switch (hardware.HardwareType)
                        {
                            case HardwareType.Cpu:
                                ProcessCpu(hardware);
                                break;
                            case HardwareType.Motherboard:
                                ProcessChipset(hardware);
                                break;
                            case HardwareType.Memory:
                                ProcessMemory(hardware);
                                break;
                            case HardwareType.GpuAmd:
                            case HardwareType.GpuNvidia:
                                ProcessGpu(hardware);
                                break;
                            case HardwareType.Storage:
                                ProcessStorage(hardware);
                                break;
                        }

                        // Update fans from all hardware (not just motherboard)
                        ProcessFans(hardware);

                        // Check subhardware
                        foreach (var sub in hardware.SubHardware.ToList())
                        {
                            // Subhardware is checked for CPU, SuperIO and Storage only, and a
                            // SuperIO board's temperatures go to the chipset reading.
                            try
                            {
                                sub.Update();

                                // Process specific hardware type sensors in subhardware
                                if (sub.HardwareType == HardwareType.Cpu)
                                {
                                    ProcessCpu(sub);
                                }
                                else if (sub.HardwareType == HardwareType.SuperIO)
                                {
                                    ProcessChipset(sub);
                                }
                                else if (sub.HardwareType == HardwareType.Storage)
                                {
                                    ProcessStorage(sub);
                                }

                                ProcessFans(sub);
                            }
                            catch (Exception ex)
                            {
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                    }
                }

                // 原子性地更新所有metrics
                foreach (var kvp in newCpuMetrics)
                {
                    _cpuMetrics[kvp.Key] = kvp.Value;
                }
                foreach (var kvp in newMemoryMetrics)
                {
                    _memoryMetrics[kvp.Key] = kvp.Value;
                }
                foreach (var kvp in newGpuMetrics)
                {
                    _gpuMetrics[kvp.Key] = kvp.Value;
                }
                foreach (var kvp in newDiskTemps)
                {
                    _diskTemps[kvp.Key] = kvp.Value;
                }
            }
        }

        /// <summary>
        /// Called for top-level and sub CPUs alike, so a later call overwrites earlier values.
        /// Within one device the last matching sensor wins, and the stored text stays in Celsius
        /// with one decimal.
        /// </summary>
        private void ProcessCpu(IHardware cpu)
        {
            // Record CPU
            var temp = default(float?);
            var hotspot = default(float?);
            var power = default(float?);
            if (_monitorService != null) power = _monitorService.CpuPower;
            foreach (var sensor in cpu.Sensors)
            {
                if (!sensor.Value.HasValue) continue;

                if (sensor.SensorType == SensorType.Temperature)
                {
                    // A name such as "Core (Tctl/Tdie)" also contains "Tdie", but this test runs
                    // first, so that sensor is counted as the main temperature rather than the
                    // hotspot.
                    if (sensor.Name.Contains("Package") || sensor.Name.Contains("Core (Tctl/Tdie)"))
                    {
                        temp = sensor.Value;
                    }
                    else if (sensor.Name.Contains("Hot Spot") || sensor.Name.Contains("Tdie"))
                    {
                        hotspot = sensor.Value;
                    }
                }
            }

            if (temp.HasValue)
            {
                _cpuMetrics["Temperature"] = $"{temp.Value:F1}";
            }
            if (hotspot.HasValue)
            {
                _cpuMetrics["Hotspot"] = $"{hotspot.Value:F1}";
            }
            if (power.HasValue)
            {
                _cpuMetrics["Power"] = $"{power.Value:F1}";
            }
        }

        /// <summary>
        /// The last temperature whose name contains PCH, Chipset or System wins, and it is stored
        /// already converted with its unit because UpdateRightPanel shows this string as it is.
        /// </summary>
        private void ProcessChipset(IHardware hardware)
        {
            foreach (var sensor in hardware.Sensors)
            {
                if (sensor.SensorType == SensorType.Temperature)
                {
                    if (sensor.Name.Contains("PCH") || sensor.Name.Contains("Chipset") || sensor.Name.Contains("System"))
                    {
                        // 含单位
                        _chipsetTemp = $"{ToTemperatureUnit(sensor.Value):F1}{TemperatureUnit}";
                    }
                }
            }
        }

        /// <summary>
        /// A Load sensor named exactly "Memory" is taken as usage. Only if none exists is usage
        /// computed from the Data sensors. Example: 12.5 used of 32 gives 39.1%.
        /// </summary>
        private void ProcessMemory(IHardware memory)
        {
            var totalMem = default(float?);
            var usedMem = default(float?);
            var frequency = default(float?);
            var hasLoad = false;

            foreach (var sensor in memory.Sensors)
            {
                if (!sensor.Value.HasValue) continue;

                if (sensor.SensorType == SensorType.Load && sensor.Name == "Memory")
                {
                    _memoryMetrics["Usage"] = $"{sensor.Value:F1}%";
                    hasLoad = true;
                }
                else if (sensor.SensorType == SensorType.Clock && sensor.Name.Contains("Memory"))
                {
                    frequency = sensor.Value;
                }
                else if (sensor.SensorType == SensorType.Data)
                {
                    if (sensor.Name == "Memory")
                    {
                        totalMem = sensor.Value;
                    }
                    if (sensor.Name == "Memory Used")
                    {
                        usedMem = sensor.Value;
                    }
                }
            }

            if (!hasLoad)
            {
                if (totalMem.HasValue && usedMem.HasValue)
                {
                    _memoryMetrics["Usage"] = $"{(usedMem.Value / totalMem.Value * 100):F1}%";
                }
            }

            if (frequency.HasValue)
            {
                _memoryMetrics["Frequency"] = $"{frequency.Value:F0}";
            }
        }

        /// <summary>
        /// Sensor names are matched exactly for temperature and load. Power takes the last sensor
        /// whose name contains one of the vendor's keywords, and with several GPUs the later device
        /// overwrites the earlier one.
        /// </summary>
        private void ProcessGpu(IHardware gpu)
        {
            foreach (var sensor in gpu.Sensors)
            {
                if (!sensor.Value.HasValue) continue;

                if (sensor.SensorType == SensorType.Temperature)
                {
                    if (sensor.Name == "GPU Core")
                    {
                        _gpuMetrics["Temperature"] = $"{ToTemperatureUnit(sensor.Value):F1}{TemperatureUnit}";
                    }
                }
                else if (sensor.SensorType == SensorType.Power)
                {
                    // 针对不同类型的GPU使用不同的功率传感器名称
                    bool isPowerSensor = false;
                    
                    if (gpu.HardwareType == HardwareType.GpuNvidia)
                    {
                        // NVIDIA显卡常用的功率传感器名称
                        isPowerSensor = sensor.Name.Contains("Board") || 
                                      sensor.Name.Contains("GPU") || 
                                      sensor.Name.Contains("Power") ||
                                      sensor.Name.Contains("Total") ||
                                      sensor.Name.Contains("Package");
                    }
                    else if (gpu.HardwareType == HardwareType.GpuAmd)
                    {
                        // AMD显卡常用的功率传感器名称
                        isPowerSensor = sensor.Name.Contains("GPU") || 
                                      sensor.Name.Contains("Board") ||
                                      sensor.Name.Contains("Power") ||
                                      sensor.Name.Contains("Total") ||
                                      sensor.Name.Contains("Package") ||
                                      sensor.Name.Contains("Core");
                    }
                    else
                    {
                        // 通用GPU的功率传感器名称
                        isPowerSensor = sensor.Name.Contains("GPU") || 
                                      sensor.Name.Contains("Board") ||
                                      sensor.Name.Contains("Power");
                    }
                    
                    if (isPowerSensor)
                    {
                        _gpuMetrics["Power"] = $"{sensor.Value:F1}W";
                    }
                }
                else if (sensor.SensorType == SensorType.Load)
                {
                    if (sensor.Name == "GPU Memory")
                    {
                        _gpuMetrics["Memory Usage"] = $"{sensor.Value:F1}%";
                    }
                    else if (sensor.Name == "GPU Core")
                    {
                        _gpuMetrics["Usage"] = $"{sensor.Value:F1}%";
                    }
                }
            }
        }

        /// <summary>
        /// The list is cleared on each pass, so a device that stops reporting temperatures ends up
        /// with an empty list, which UpdateRightPanel skips.
        /// </summary>
        private void ProcessStorage(IHardware storage)
        {
            var key = storage.Name;
            if (!_diskTemps.ContainsKey(key))
            {
                _diskTemps[key] = new List<string>();
            }
            _diskTemps[key].Clear();

            // 查找主温度传感器（通常是总的控制器温度）
            foreach (var sensor in storage.Sensors)
            {
                if (sensor.SensorType == SensorType.Temperature)
                {
                    if (sensor.Value.HasValue && IsMainTemperatureSensor(sensor.Name))
                    {
                        _diskTemps[key].Clear();
                        _diskTemps[key].Add($"{ToTemperatureUnit(sensor.Value):F1}{TemperatureUnit}");
                        // The first preferred sensor wins; the loop below runs only when no
                        // preferred one had a value.
                        break; // 只取一个主温度值
                    }
                }
            }

            // 如果没有找到主温度传感器，则取第一个温度值
            if (_diskTemps[key].Count == 0)
            {
                foreach (var sensor in storage.Sensors)
                {
                    if (sensor.SensorType == SensorType.Temperature && sensor.Value.HasValue)
                    {
                        _diskTemps[key].Add($"{ToTemperatureUnit(sensor.Value):F1}{TemperatureUnit}");
                        break; // 只取第一个温度值
                    }
                }
            }
        }

        /// <summary>
        /// Compares in lower case. Example: "Composite Temperature" matches because it contains
        /// "composite", while "Temperature 2" matches neither exact name nor any keyword.
        /// </summary>
        private bool IsMainTemperatureSensor(string sensorName)
        {
            if (string.IsNullOrEmpty(sensorName))
            {
                return false;
            }
            
            var lowerName = sensorName.ToLower();
            
            // 主温度传感器的名称模式
            return lowerName == "temperature" || 
                   lowerName == "temperature 1" || 
                   lowerName.Contains("controller") ||
                   lowerName.Contains("composite");
        }

        /// <summary>
        /// Renames the raw "Fan #N" labels to localized names. The replacements are applied in
        /// sequence on the same string, and the fan's peak RPM rises to the highest reading seen.
        /// </summary>
        private void ProcessFans(IHardware hardware)
        {
            foreach (var sensor in hardware.Sensors)
            {
                if (sensor.SensorType == SensorType.Fan && sensor.Value.HasValue)
                {
                    // Map specific sensors to sub components
                    string sensorName = sensor.Name;
                    if (sensorName.Contains("Fan #2"))
                    {
                        sensorName = sensorName.Replace("Fan #2", AppResources.GetString("CpuFanSpeed"));
                    }
                    if (sensorName.Contains("Fan #7"))
                    {
                        sensorName = sensorName.Replace("Fan #7", AppResources.GetString("PumpFanSpeed"));
                    }
                    if (sensorName.Contains("Fan #1"))
                    {
                        sensorName = sensorName.Replace("Fan #1", AppResources.GetString("Sys1FanSpeed"));
                    }
                    if (sensorName.Contains("Fan #3"))
                    {
                        sensorName = sensorName.Replace("Fan #3", AppResources.GetString("Sys2FanSpeed"));
                    }
                    if (sensorName.Contains("Fan #6"))
                    {
                        sensorName = sensorName.Replace("Fan #6", AppResources.GetString("Sys3FanSpeed"));
                    }

                    // Find or create fan data
                    var fan = FindOrCreateFan(sensorName, sensor.Value.Value);
                    // Overwritten on every pass even for a fan just created with this same
                    // reading.
                    fan.RPM = sensor.Value.Value;
                    fan.IsActive = true;

                    // Update maximum RPM
                    if (sensor.Value.Value > fan.MaxRPM)
                    {
                        fan.MaxRPM = sensor.Value.Value;
                    }
                }
            }
        }

        /// <summary>
        /// The first stored fan whose Name appears in the sensor name, ignoring case, is reused, in
        /// dictionary order. Otherwise a new entry keyed by the full sensor name is stored, with a
        /// peak of max(3000, 1.5 × rpm): 2400 RPM gives 3600, while 1200 RPM gives 3000.
        /// </summary>
        private FanData FindOrCreateFan(string sensorName, float currentRPM)
        {
            // 根据传感器名称查找或创建风扇数据
            foreach (var fan in _fanData.Values)
            {
                if (sensorName.Contains(fan.Name, StringComparison.OrdinalIgnoreCase))
                {
                    return fan;
                }
            }

            // Create new fan data
            var keywords = new[] { "Fan", "Pump", "Blower", "Cooler" };
            foreach (var keyword in keywords)
            {
                if (sensorName.Contains(keyword, StringComparison.OrdinalIgnoreCase))
                {
                    // The keyword branch and the default branch below build the same entry, so any
                    // unmatched name becomes a new fan.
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

            // Default creation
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
        /// Re-queues itself when called off the UI thread. It parses the cached strings back into
        /// numbers, so the gauges use Celsius while the text uses the chosen unit, and a missing
        /// frequency shows the base frequency on an empty bar.
        /// </summary>
        private void UpdateUI()
        {
            // 确保在UI线程中执行
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(new Action(UpdateUI), System.Windows.Threading.DispatcherPriority.Render);
                return;
            }
            
            // 与后台的 ProcessAllHardware 共用锁，避免读写同一组字典时冲突
            lock (_updateLock)
            try
            {
                
                // 直接更新硬件监控界面的UI
                if (_cpuMetrics.TryGetValue("Usage", out var usageStr) && 
                    float.TryParse(usageStr.Replace("%", ""), out var usage))
                {
                    // Parsing strips the % sign that UpdateHardwareData appended.
                    SetUsageProgress(usage);
                }
                
                if (_cpuMetrics.TryGetValue("Frequency", out var freqStr) && 
                    float.TryParse(freqStr, out var freq))
                {
                    SetFrequency(freq);
                }
                else
                {
                    // 没有频率数据时显示基础频率
                    if (FrequencyProgressBar != null)
                    {
                        FrequencyProgressBar.Percentage = 0;
                        FrequencyProgressBar.DisplayText = $"{_baseCpuFrequency:0.00}GHz";
                    }
                }
                
                if (_cpuMetrics.TryGetValue("Temperature", out var tempStr) && 
                    float.TryParse(tempStr, out var temp))
                {
                    // CPU温度和自定义监控界面保持一致的格式和进度条计算
                    CpuTemp.Text = $"{ToTemperatureUnit(temp):F0}";
                    // The gauge uses the Celsius value whatever the display unit is, capped at
                    // 263. Example: 65 °C gives 65 / 100 × 263 = 170.95, and 100 °C or more gives
                    // 263.
                    CpuTempProgress.Value = Math.Min(263, (temp / 100f) * 263);
                }

                if (_cpuMetrics.TryGetValue("Hotspot", out var hotspotStr) && 
                    float.TryParse(hotspotStr, out var hotspot))
                {
                    // CPU核心温度（热点温度）和自定义监控界面保持一致
                    CpuCoreTemp.Text = $"{ToTemperatureUnit(hotspot):F0}";
                    CpuCoreTempProgress.Value = Math.Min(263, (hotspot / 100f) * 263);
                }
                
                // Update right panel items
                UpdateRightPanel();
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Does the same work as UpdateUI but without the thread check, the lock and the
        /// base-frequency fallback, so the caller must already be on the UI thread.
        /// </summary>
        private void UpdateUIInternal()
        {
            if (_cpuMetrics.TryGetValue("Usage", out var usageStr) && 
                float.TryParse(usageStr.Replace("%", ""), out var usage))
            {
                SetUsageProgress(usage);
            }
            
            if (_cpuMetrics.TryGetValue("Frequency", out var freqStr) && 
                float.TryParse(freqStr, out var freq))
            {
                SetFrequency(freq);
            }
            
            if (_cpuMetrics.TryGetValue("Temperature", out var tempStr) && 
                float.TryParse(tempStr, out var temp))
            {
                // CPU温度和自定义监控界面保持一致的格式和进度条计算
                CpuTemp.Text = $"{ToTemperatureUnit(temp):F0}";
                CpuTempProgress.Value = Math.Min(263, (temp / 100f) * 263);
            }

            if (_cpuMetrics.TryGetValue("Hotspot", out var hotspotStr) && 
                float.TryParse(hotspotStr, out var hotspot))
            {
                // CPU核心温度（热点温度）和自定义监控界面保持一致
                CpuCoreTemp.Text = $"{ToTemperatureUnit(hotspot):F0}";
                CpuCoreTempProgress.Value = Math.Min(263, (hotspot / 100f) * 263);
            }
            
            // Update right panel items
            UpdateRightPanel();
        }

        /// <summary>
        /// Builds a new list in a fixed order: CPU, memory, chipset, GPU, disks, then fans. Each
        /// row's Top is 23 + 56 × the count of rows already added, so the third row sits at 23 + 2
        /// × 56 = 135 with no gaps for missing values.
        /// </summary>
        private void UpdateRightPanel()
        {
            Dispatcher.Invoke(() =>
            {
                lock (_updateLock)
                try
                {
                    var newItems = new ObservableCollection<HardwarePanelItem>();
                    var index = 0;

                    // Add CPU metrics
                    if (_cpuMetrics.TryGetValue("Temperature", out var cpuTemp))
                    {
                        // The CPU temperature is cached in Celsius and converted here. A text that
                        // does not parse throws, and the outer catch then skips the entire panel
                        // refresh.
                        AddOrUpdateItem(newItems, ref index, "cpu_temp", AppResources.GetString("CpuTemp"), 
                                      $"{ToTemperatureUnit(float.Parse(cpuTemp)):F1}{TemperatureUnit}", 23 + index * 56);
                    }
                    
                    if (_cpuMetrics.TryGetValue("Power", out var cpuPower))
                    {
                        // CPU power is cached without a unit, so W is appended here, while GPU
                        // power already carries it.
                        AddOrUpdateItem(newItems, ref index, "cpu_power", AppResources.GetString("CpuPowerText"), 
                                      $"{cpuPower}W", 23 + index * 56);
                    }

                    // Add memory metrics
                    if (_memoryMetrics.TryGetValue("Usage", out var memUsage))
                    {
                        AddOrUpdateItem(newItems, ref index, "mem_usage", AppResources.GetString("MemoryUsageText"), 
                                      $"{memUsage}", 23 + index * 56);
                    }

                    // Add chipset temperature
                    if (!string.IsNullOrWhiteSpace(_chipsetTemp) && _chipsetTemp != "N/A")
                    {
                        AddOrUpdateItem(newItems, ref index, "chip_temp", AppResources.GetString("ChipsetTemperatureText"),
                                      _chipsetTemp, 23 + index * 56);
                    }
                    

                    // Add GPU metrics
                    if (_gpuMetrics.TryGetValue("Temperature", out var gpuTemp))
                    {
                        AddOrUpdateItem(newItems, ref index, "gpu_temp", AppResources.GetString("GpuTemperatureText"), 
                                      gpuTemp, 23 + index * 56);
                    }
                    
                    if (_gpuMetrics.TryGetValue("Power", out var gpuPower))
                    {
                        AddOrUpdateItem(newItems, ref index, "gpu_power", AppResources.GetString("GpuPowerText"), 
                                      gpuPower, 23 + index * 56);
                    }
                    
                    if (_gpuMetrics.TryGetValue("Memory Usage", out var vramUsage))
                    {
                        AddOrUpdateItem(newItems, ref index, "vram_usage", AppResources.GetString("VramUsageText"), 
                                      $"{vramUsage}", 23 + index * 56);
                    }

                    // Add disk temperatures only (读取并显示温度，不作为传感器要素)
                    foreach (var disk in _diskTemps)
                    {
                        if (disk.Value.Any())
                        {
                            // The unit suffix is removed before parsing, and values that fail to
                            // parse or are 0 or less are left out.
                            var temp = disk.Value.First();
                            // 验证温度值有效性
                            if (float.TryParse(temp.Replace(TemperatureUnit, ""), out var tempValue) && tempValue > 0)
                            {
                                AddOrUpdateItem(newItems, ref index, $"disk_{disk.Key}", disk.Key + " " + AppResources.GetString("Temp"),
                                              temp, 23 + index * 56);
                            }
                        }
                    }

                    // Add fan speeds
                    foreach (var fan in _fanData.Values.Where(f => f.IsActive && f.RPM > 0))
                    {
                        // Only fans marked active in the last pass and reading above zero RPM are
                        // listed.
                        AddOrUpdateItem(newItems, ref index, $"fan_{fan.Id}", fan.DisplayName,
                                      $"{fan.RPM:F0}RPM", 23 + index * 56);
                    }


                    // Update collection
                    HardwareItems = newItems;
                }
                catch (Exception ex)
                {
                }
            });
        }

        /// <summary>
        /// Blank values are skipped and index is not advanced, so the next row takes the free
        /// position. The caller computes top from index before the increment.
        /// </summary>
        private void AddOrUpdateItem(ObservableCollection<HardwarePanelItem> collection, 
                                   ref int index, string id, string title, string value, double top)
        {
            // 跳过空值的传感器项
            if (string.IsNullOrWhiteSpace(value))
            {
                return;
            }
            
            // 直接添加到集合中
            collection.Add(new HardwarePanelItem
            {
                Id = id,
                Title = title,
                Value = value,
                Top = top
            });
            index++;
        }

        /// <summary>
        /// NaN, infinity and negative inputs become 0, and values above 100 are capped. Example:
        /// 123.4 shows as 100%, and 57.6 shows as "58%" because of the whole-number format.
        /// </summary>
        public void SetUsageProgress(double progress)
        {
            Dispatcher.Invoke(() =>
            {
                // 确保进度值在有效范围内
                if (progress < 0 || double.IsNaN(progress) || double.IsInfinity(progress))
                {
                    progress = 0;
                }
                
                progress = Math.Max(0, Math.Min(100, progress));
                
                if (UsageProgressBar != null)
                {
                    UsageProgressBar.Percentage = progress;
                    UsageProgressBar.DisplayText = $"{progress:0}%";
                }
            });
        }

        private void UsageProgressBar_Loaded(object sender, RoutedEventArgs e)
        {
        }
        
        /// <summary>
        /// RPM holds the latest reading, MaxRPM the seeded or highest seen value, and IsActive
        /// whether the most recent pass reported this fan.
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

        /// <summary>
        /// One row of the right-hand panel. Each setter raises PropertyChanged only when the value
        /// actually changes, which keeps bindings from refreshing needlessly.
        /// </summary>
        public class HardwarePanelItem : INotifyPropertyChanged
        {
            private string _id;
            private string _title;
            private string _value;
            private double _top;

            public string Id
            {
                get => _id;
                set
                {
                    if (_id != value)
                    {
                        _id = value;
                        OnPropertyChanged(nameof(Id));
                    }
                }
            }

            public string Title
            {
                get => _title;
                set
                {
                    if (_title != value)
                    {
                        _title = value;
                        OnPropertyChanged(nameof(Title));
                    }
                }
            }

            public string Value
            {
                get => _value;
                set
                {
                    if (_value != value)
                    {
                        _value = value;
                        OnPropertyChanged(nameof(Value));
                    }
                }
            }

            public double Top
            {
                get => _top;
                set
                {
                    // Changes of 0.1 or less are ignored. Example: moving from 79.0 to 79.05
                    // raises no event.
                    if (Math.Abs(_top - value) > 0.1)
                    {
                        _top = value;
                        OnPropertyChanged(nameof(Top));
                    }
                }
            }

            public event PropertyChangedEventHandler PropertyChanged;

            protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
