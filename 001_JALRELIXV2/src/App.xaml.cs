/*
 * Boots the WPF application through Prism with a DryIoc container. Startup loads the JSON system
 * settings from the program directory and merges the matching language dictionary into application
 * resources. It then enforces a single running instance with a named mutex, and only after that
 * lets Prism build the container, the main window and the first region navigation. A tray icon
 * with a three-item menu and left-click handling reopens or hides the main window, and exit
 * disposes the icon and releases the mutex. Helper methods run taskkill and netstat as child
 * processes and swallow every failure.
 */
using H.NotifyIcon;
using Prism.DryIoc;
using Prism.Ioc;
using Prism.Modularity;
using Prism.Regions;
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using JALRELIX.V2.Common;
using JALRELIX.V2.Config;
using JALRELIX.V2.Services;

namespace JALRELIX.V2
{
    public partial class App : PrismApplication
    {
        /// <summary>
        /// Name of the system-wide mutex; a second process that opens the same name finds it
        /// already exists and stops during startup.
        /// </summary>
        private static readonly string _mutexId = "JalrelixMutex";
        /// <summary>
        /// Relative path, resolved against the current directory, which OnStartup sets to the
        /// program directory before any read or write.
        /// </summary>
        private const string SystemConfigFile = "systemSetting_config.json";

        private static Mutex _mutex;
        /// <summary>
        /// True only when this process created the mutex and so holds it; OnExit releases it only
        /// in that case, since releasing a mutex the thread does not own throws.
        /// </summary>
        private static bool _ownsMutex;
        private TaskbarIcon _notifyIcon;
        private DispatcherTimer _clickTimer;
        /// <summary>
        /// Number of left presses on the tray icon inside the current 300 ms window of _clickTimer;
        /// reset to zero when a click sequence ends.
        /// </summary>
        private int _clickCount;

        protected override void OnStartup(StartupEventArgs e)
        {
            LogService.CleanupOldLogs();
            SetupGlobalExceptionHandling();
            InitializeClickTimer();
            // 配置文件以相对路径读写：开机自启动等从其他工作目录启动时也读写程序目录中的文件
            Directory.SetCurrentDirectory(AppDomain.CurrentDomain.BaseDirectory);
            // Loads the language dictionary before InitializeMutex and the tray menu, both of
            // which look up localized strings from application resources.
            LoadConfiguration();
            AppResources.Initialize();
            InitializeMutex();
            // A second instance returns here before base.OnStartup, so Prism never creates its
            // container or main window; InitializeMutex has already requested shutdown.
            if (!_ownsMutex)
            {
                return;
            }
            // base.OnStartup runs the Prism setup (RegisterTypes, CreateShell, OnInitialized);
            // DisableWindowsDynamicLighting resolves from Container, so it cannot move above this
            // call.
            base.OnStartup(e);
            InitializeTrayIcon();
            DisableWindowsDynamicLighting();
        }

        private void SetupGlobalExceptionHandling()
        {
            DispatcherUnhandledException += (sender, e) =>
            {
                // Marking the exception handled keeps the dispatcher running instead of ending the
                // application; the message box is wrapped so a failure while showing it does not
                // throw out of the handler.
                e.Handled = true;
                try
                {
                    CustomMessageBox.ShowNoButton("发生错误: " + e.Exception.Message, "错误", MessageBoxImage.Error);
                }
                catch
                {
                }
            };

            AppDomain.CurrentDomain.UnhandledException += (sender, e) =>
            {
            };
        }

        private void InitializeClickTimer()
        {
            // 300 ms is how long a second left press may follow the first; see
            // NotifyIcon_TrayMouseDown.
            _clickTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(300)
            };
            _clickTimer.Tick += ClickTimer_Tick;
        }

        private void InitializeMutex()
        {
            // Requests initial ownership; createdNew is false when another process already created
            // the mutex, and this thread then does not own it.
            _mutex = new Mutex(true, _mutexId, out bool createdNew);
            _ownsMutex = createdNew;
            if (!createdNew)
            {
                // Both strings come from the dictionary merged by LoadConfiguration; a missing key
                // shows as '#' followed by the key name.
                CustomMessageBox.ShowNoButton(AppResources.GetString("AnotherAppRunning"), AppResources.GetString("AppTitle"), MessageBoxImage.Information);
                Shutdown();
                return;
            }
        }

        private void LoadConfiguration()
        {
            SystemSettingConfig config = LoadSystemConfig();
            LoadLanguageResources(config.Language);
        }

        private void InitializeTrayIcon()
        {
            _notifyIcon = new TaskbarIcon
            {
                Icon = GetIconSourceFromResource("JALRELIX.V2.task.ico"),
                ToolTipText = "JALRELIX",
                ContextMenu = CreateContextMenu()
            };
            // The icon is created in code rather than in XAML, so ForceCreate is called to make it
            // appear in the notification area.
            _notifyIcon.ForceCreate(false);
            // Left presses go through the click counter; the double-click event also shows the
            // window and resets that counter.
            _notifyIcon.TrayLeftMouseDown += NotifyIcon_TrayMouseDown;
            _notifyIcon.TrayMouseDoubleClick += NotifyIcon_TrayMouseDoubleClick;
            Exit += OnApplicationExit;
        }

        private void OnApplicationExit(object sender, ExitEventArgs e)
        {
            LogService.Info("应用程序退出");
        }

        /// <summary>
        /// Returns the settings for startup and picks the language from the OS culture on first
        /// run. An existing file flagged IsFirstRun is updated and saved, and a missing file is
        /// replaced by a default that is saved at once. An existing file with IsFirstRun false is
        /// returned unchanged. Only culture names starting with zh-CN get Chinese; zh-TW or fr-FR,
        /// for example, become en-US.
        /// </summary>
        private SystemSettingConfig LoadSystemConfig()
        {
            if (File.Exists(SystemConfigFile))
            {
                SystemSettingConfig config = SystemSettingConfig.Load(SystemConfigFile);
                if (config.IsFirstRun)
                {
                    config.Language = CultureInfo.CurrentCulture.Name.StartsWith("zh-CN") ? "zh-CN" : "en-US";
                    config.IsFirstRun = false;
                    config.Save(SystemConfigFile);
                }
                return config;
            }

            SystemSettingConfig defaultConfig = new SystemSettingConfig
            {
                Language = CultureInfo.CurrentCulture.Name.StartsWith("zh-CN") ? "zh-CN" : "en-US",
                IsFirstRun = false
            };
            defaultConfig.Save(SystemConfigFile);
            return defaultConfig;
        }

        private void LoadLanguageResources(string languageCode)
        {
            // Setting DefaultThreadCurrentUICulture too applies the culture to threads started
            // later, not only this one; a code that is not a valid culture name makes the
            // CultureInfo constructor throw CultureNotFoundException.
            CultureInfo.DefaultThreadCurrentUICulture = CultureInfo.CurrentUICulture = new CultureInfo(languageCode);
            // Every code other than zh-CN, including the listed zh-HK and zh-TW, loads
            // English.xaml.
            string fileName = languageCode switch
            {
                "zh-CN" => "Chinese.xaml",
                "zh-HK" => "English.xaml",
                "zh-TW" => "English.xaml",
                _ => "English.xaml"
            };

            Uri source = new Uri("pack://application:,,,/JALRELIX.V2;component/Resources/" + fileName);
            ResourceDictionary dictionary = new ResourceDictionary { Source = source };
            // Clear removes every merged dictionary, so only the one just loaded remains reachable
            // through Application.Resources.
            Resources.MergedDictionaries.Clear();
            Resources.MergedDictionaries.Add(dictionary);
        }

        /// <summary>
        /// The first press starts the 300 ms timer, and a second press before it ticks stops the
        /// timer and shows the window at once. For example, presses at 0 ms and 200 ms show the
        /// window at 200 ms, while a single press shows it when the timer ticks at 300 ms.
        /// </summary>
        private void NotifyIcon_TrayMouseDown(object sender, RoutedEventArgs e)
        {
            if (e.RoutedEvent == TaskbarIcon.TrayLeftMouseDownEvent)
            {
                _clickCount++;
                if (_clickCount == 1)
                {
                    _clickTimer.Start();
                    return;
                }
                if (_clickCount == 2)
                {
                    _clickTimer.Stop();
                    _clickCount = 0;
                    ShowMainWindow();
                }
            }
        }

        private void NotifyIcon_TrayMouseDoubleClick(object sender, RoutedEventArgs e)
        {
            _clickTimer.Stop();
            _clickCount = 0;
            ShowMainWindow();
        }

        /// <summary>
        /// The timer fired with no second press, so a lone click still opens the window, and the
        /// counter is cleared for the next sequence.
        /// </summary>
        private void ClickTimer_Tick(object sender, EventArgs e)
        {
            _clickTimer.Stop();
            if (_clickCount == 1)
            {
                ShowMainWindow();
            }
            _clickCount = 0;
        }

        /// <summary>
        /// Forces every process with the given image name to end via taskkill /f /im; ArgumentList
        /// passes each token as its own argument, so a name with spaces needs no quoting. Waits at
        /// most 3 seconds and ignores any failure, including taskkill not starting.
        /// </summary>
        private void KillProcessWithTaskkill(string processName)
        {
            try
            {
                using (Process process = new Process())
                {
                    process.StartInfo.FileName = "taskkill";
                    process.StartInfo.ArgumentList.Add("/f");
                    process.StartInfo.ArgumentList.Add("/im");
                    process.StartInfo.ArgumentList.Add(processName);
                    process.StartInfo.CreateNoWindow = true;
                    process.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                    process.Start();
                    process.WaitForExit(3000);
                }
            }
            catch (Exception)
            {
            }
        }

        private void KillProcessOnPort(int port)
        {
            try
            {
                using Process process = new Process();
                process.StartInfo.FileName = "netstat";
                process.StartInfo.Arguments = "-ano";
                process.StartInfo.CreateNoWindow = true;
                process.StartInfo.RedirectStandardOutput = true;
                process.StartInfo.UseShellExecute = false;
                process.Start();
                // Output is read to the end before WaitForExit, so the child cannot block on a
                // full redirected output pipe while this process waits for it.
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();

                foreach (string line in output.Split('\n'))
                {
                    if (line.Contains($":{port}") && line.Contains("LISTENING"))
                    {
                        string[] parts = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                        if (parts.Length > 4 && int.TryParse(parts[4], out int processId))
                        {
                            KillProcessById(processId);
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Ends one process by ID with taskkill /f /pid, waits at most 2 seconds and swallows any
        /// error.
        /// </summary>
        private void KillProcessById(int processId)
        {
            try
            {
                using (Process process = new Process())
                {
                    process.StartInfo.FileName = "taskkill";
                    process.StartInfo.Arguments = $"/f /pid {processId}";
                    process.StartInfo.CreateNoWindow = true;
                    process.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                    process.Start();
                    process.WaitForExit(2000);
                }
            }
            catch (Exception)
            {
            }
        }

        private void DisableWindowsDynamicLighting()
        {
            try
            {
                // Resolved from the Prism container as a singleton; any exception is ignored so
                // startup continues.
                Container.Resolve<WindowsDynamicLightingService>().DisableDynamicLighting();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Headers are looked up once, at creation, so they stay in the language loaded at startup;
        /// FindResource throws if a key is missing.
        /// </summary>
        private ContextMenu CreateContextMenu()
        {
            ContextMenu contextMenu = new ContextMenu();

            MenuItem showItem = new MenuItem
            {
                Header = Application.Current.FindResource("MainWindow"),
                FontWeight = FontWeights.Bold
            };
            showItem.Click += (s, args) => ShowMainWindow();

            MenuItem hideItem = new MenuItem
            {
                Header = Application.Current.FindResource("MixWindow")
            };
            hideItem.Click += (s, args) => HideMainWindow();

            MenuItem exitItem = new MenuItem
            {
                Header = Application.Current.FindResource("Exit")
            };
            // Shutdown raises Exit and then OnExit, which disposes the tray icon and releases the
            // mutex.
            exitItem.Click += (s, args) => Shutdown();

            contextMenu.Items.Add(showItem);
            contextMenu.Items.Add(hideItem);
            contextMenu.Items.Add(exitItem);
            return contextMenu;
        }

        /// <summary>
        /// Shows the window if it is hidden and restores it if minimized. It then toggles Topmost
        /// on and off to raise the window above others without leaving it pinned. It does nothing
        /// while no shell exists.
        /// </summary>
        private void ShowMainWindow()
        {
            if (MainWindow != null)
            {
                if (!MainWindow.IsVisible)
                {
                    MainWindow.Show();
                }
                if (MainWindow.WindowState == WindowState.Minimized)
                {
                    MainWindow.WindowState = WindowState.Normal;
                }
                MainWindow.Activate();
                MainWindow.Topmost = true;
                MainWindow.Topmost = false;
                MainWindow.Focus();
            }
        }

        private void HideMainWindow()
        {
            if (MainWindow != null)
            {
                MainWindow.Hide();
            }
        }

        /// <summary>
        /// Tries the embedded manifest resource first; when that name is absent,
        /// GetManifestResourceStream returns null and the icon is built from the default_icon.ico
        /// WPF resource instead.
        /// </summary>
        private System.Drawing.Icon GetIconSourceFromResource(string resourcePath)
        {
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourcePath))
            {
                if (stream != null)
                {
                    return new System.Drawing.Icon(stream);
                }
            }
            return new System.Drawing.Icon(GetResourceStream(new Uri("pack://application:,,,/JALRELIX.V2;component/Images/default_icon.ico")).Stream);
        }

        protected override void RegisterTypes(IContainerRegistry containerRegistry)
        {
            // Singletons give one shared instance per container, so every consumer resolving these
            // services gets the same object.
            containerRegistry.RegisterSingleton<WindowsDynamicLightingService>();
            containerRegistry.RegisterSingleton<ViewPreloadService>();
            containerRegistry.RegisterSingleton<FanMonitorService>();
            containerRegistry.RegisterSingleton<Services.LightAdjustment.EneLedService>();
            // RegisterForNavigation uses the type name as the navigation key, which is how
            // OnInitialized can target 'LightAdjustmentView'.
            containerRegistry.RegisterForNavigation<Views.HardwareMonitorView>();
            containerRegistry.RegisterForNavigation<Views.LightAdjustment.LightAdjustmentView>();
            containerRegistry.RegisterForNavigation<Views.FanControlView>();
            containerRegistry.RegisterForNavigation<Views.SystemDiagnosisView>();
            containerRegistry.RegisterForNavigation<Views.SystemSettingView>();
        }

        protected override Window CreateShell()
        {
            return Container.Resolve<Views.MainWindow>();
        }

        protected override void OnInitialized()
        {
            base.OnInitialized();
            // Opens the light adjustment view right after Prism's initialization; the region name
            // must match one declared by the main window.
            Container.Resolve<IRegionManager>().RequestNavigate("MainContentRegion", "LightAdjustmentView");
        }

        protected override void ConfigureModuleCatalog(IModuleCatalog moduleCatalog)
        {
        }

        protected override void OnExit(ExitEventArgs e)
        {
            // Disposing removes the tray icon; the mutex is released only if this process owns it,
            // and is disposed in either case.
            _notifyIcon?.Dispose();
            _clickTimer?.Stop();
            if (_ownsMutex)
            {
                _mutex?.ReleaseMutex();
            }
            _mutex?.Dispose();
            base.OnExit(e);
        }
    }
}
