/*
 * Code-behind for a lighting panel where the user checks mainboard, memory and graphics devices
 * and edits their LED mode, color, speed and brightness. Checkbox, radio button and child-view
 * events write into the LightAdjustmentViewModel held in DataContext and into per-device mode
 * configs. Hardware reads go through the EneLedService borrowed from that view model.
 * SyncPanelWithSelectedSource decides which panel is shown from what is checked, and the
 * UpdateXxxControlVisibilityByMode methods then enable or grey out the shown panel's color, speed
 * and brightness controls for the current mode. Because named child controls may not exist yet,
 * much of the UI work is queued through Dispatcher.BeginInvoke and retried, and most handlers
 * catch and log their own exceptions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Threading.Tasks;
using JALRELIX.V2.Common;
using JALRELIX.V2.Common.Memory;
using JALRELIX.V2.Config;
using JALRELIX.V2.Config.LightAdjustment;
using JALRELIX.V2.Services.LightAdjustment;
using JALRELIX.V2.ViewModels.LightAdjustment;

namespace JALRELIX.V2.Views.LightAdjustment;

public partial class LightAdjustmentView : UserControl
{
    /// <summary>
    /// The log file sits in the application base directory, so every instance of this view appends
    /// to the same file no matter what the current working directory is.
    /// </summary>
    private static readonly string _logFilePath = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "LightAdjustmentView.log");
    
    /// <summary>
    /// Appends one timestamped line per call, opening and closing the file each time. Any IO
    /// failure, such as a locked file or missing write permission, is swallowed so that logging can
    /// never throw into the handler that called it.
    /// </summary>
    private static void LogMessage(string message)
    {
        try
        {
            // Timestamps carry milliseconds so that steps queued on the dispatcher a few
            // milliseconds apart can still be put in order when reading the log.
            var logMessage = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] {message}";
            File.AppendAllText(_logFilePath, logMessage + Environment.NewLine);
        }
        catch
        {
        }
    }
    
    private readonly string _lightingModeFilePath = "lightingMode_config.json";
    /// <summary>
    /// Relative file name passed to SystemSettingConfig.Load in the constructor. The loaded
    /// Language value later decides whether memory effect names are shown in Chinese.
    /// </summary>
    private readonly string _systemSettingFilePath = "systemSetting_config.json";
    /// <summary>
    /// Taken from the view model on first need by InitializeEneLedServiceAsync. Until it is set,
    /// memory handlers either initialize it first or return early.
    /// </summary>
    private EneLedService? _eneLedService;
    /// <summary>
    /// The memory device the panel is currently working on. It is set by MemoryDevice_Checked,
    /// LoadMemoryEffectsAsync, LoadMemoryDeviceAsync and LoadMockEffects, and
    /// UpdateMemoryModeParametersAsync reads its active mode name.
    /// </summary>
    private EneDeviceInfo? _currentMemoryDevice;
    private bool _isServiceInitialized;
    /// <summary>
    /// Fallback source of the mode index in InitializeControlStates when no view model is attached;
    /// it is created with default values in the constructor.
    /// </summary>
    private LightingModeConfig lightingModeConfig;
    private SystemSettingConfig systemSettingConfig;

    /// <summary>
    /// The whole body runs in one try block, so a failing InitializeComponent or config load is
    /// only logged and leaves a partly built view instead of throwing to the host. The default
    /// layout shows only the mainboard mode container; memory and graphics panels stay hidden until
    /// SyncPanelWithSelectedSource runs.
    /// </summary>
    public LightAdjustmentView()
    {
        try
        {
            LogMessage("开始初始化LightAdjustmentView");
            
            InitializeComponent();
            
            LogMessage("InitializeComponent完成");
            
            // Must come after InitializeComponent, because InitializeEventHandlers looks up named
            // children with FindName, and those only resolve once the XAML has been loaded.
            InitializeEventHandlers();
            
            // Loaded does the view-model wiring, Unloaded undoes only the speed and brightness
            // subscriptions, and DataContextChanged keeps PropertyChanged attached to whichever
            // model is current.
            Loaded += LightAdjustmentView_Loaded;
            Unloaded += LightAdjustmentView_Unloaded;
            DataContextChanged += LightAdjustmentView_DataContextChanged;
            
            LogMessage("事件订阅完成");
            
            MemoryArgbBorder.Visibility = Visibility.Collapsed;
            ModeContainer.Visibility = Visibility.Visible;
            
            MemoryModeContainer.Visibility = Visibility.Collapsed;
            
            GraphicsArgbBorder.Visibility = Visibility.Collapsed;
            GraphicsModeContainer.Visibility = Visibility.Collapsed;
            
            LogMessage("默认可见性设置完成");
            
            lightingModeConfig = new LightingModeConfig();
            // The system settings are loaded once, at construction. A language change made later
            // in the settings file is not seen by this instance.
            systemSettingConfig = SystemSettingConfig.Load(_systemSettingFilePath);
            
            LogMessage("默认配置创建完成");
            LogMessage("LightAdjustmentView构造函数完成");
        }
        catch (Exception ex)
        {
            LogMessage($"LightAdjustmentView构造函数异常: {ex.Message}");
            LogMessage($"异常堆栈: {ex.StackTrace}");
        }
    }

    /// <summary>
    /// Reentrancy guard for MemoryDevice_Checked. That handler awaits, so a second Checked event
    /// can arrive on the UI thread before the first one finishes; while this flag is true, the
    /// second event is dropped.
    /// </summary>
    private bool _isProcessingMemoryDeviceCheck = false;
    private bool _isServiceReady = false;
    private bool _isInitialized = false;
    /// <summary>
    /// Guard for InterfaceRadioButton_Click, so that property changes raised inside the handler
    /// cannot re-enter it while it runs.
    /// </summary>
    private bool _isProcessingInterfaceClick = false;
    private bool _isProcessingMemoryClick = false;

    /// <summary>
    /// Moves the PropertyChanged subscription from the old model to the new one, so the view never
    /// reacts to a detached model, then redraws the panels at once for the new model. Speed and
    /// brightness events are not wired here; Loaded does that through InitializeViewModelEvents.
    /// </summary>
    private void LightAdjustmentView_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        try
        {
            LogMessage("DataContext发生变化");
            
            if (e.OldValue is LightAdjustmentViewModel oldViewModel)
            {
                oldViewModel.PropertyChanged -= ViewModel_PropertyChanged;
            }
            
            if (e.NewValue is LightAdjustmentViewModel newViewModel)
            {
                newViewModel.PropertyChanged += ViewModel_PropertyChanged;
                SyncPanelWithSelectedSource(newViewModel);
            }
        }
        catch (Exception ex)
        {
            LogMessage($"DataContextChanged处理异常: {ex.Message}");
        }
    }

    private void ViewModel_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        try
        {
            // Only notifications that name the memory options, interface options or memory LED
            // effects properties trigger a panel resync. Changes to individual items inside those
            // collections raise nothing here.
            if (e.PropertyName == nameof(LightAdjustmentViewModel.MemoryOptions) || 
                e.PropertyName == nameof(LightAdjustmentViewModel.InterfaceOptions) ||
                e.PropertyName == nameof(LightAdjustmentViewModel.MemoryLEDEffects))
            {
                LogMessage($"检测到{e.PropertyName}变化，同步界面状态");
                if (sender is LightAdjustmentViewModel viewModel)
                {
                    // PropertyChanged may be raised off the UI thread. Invoke blocks the raising
                    // thread until the resync has finished on the dispatcher, so the panel state
                    // is current when the model's setter returns.
                    if (Dispatcher.CheckAccess())
                    {
                        SyncPanelWithSelectedSource(viewModel);
                    }
                    else
                    {
                        Dispatcher.Invoke(() => SyncPanelWithSelectedSource(viewModel));
                    }
                }
            }
        }
        catch (Exception ex)
        {
            LogMessage($"ViewModel_PropertyChanged处理异常: {ex.Message}");
        }
    }

    /// <summary>
    /// Detaches the speed and brightness handlers that InitializeViewModelEvents attached on
    /// Loaded, so a view that is unloaded and loaded again keeps one subscription each.
    /// PropertyChanged stays attached here; only DataContextChanged swaps it.
    /// </summary>
    private void LightAdjustmentView_Unloaded(object sender, RoutedEventArgs e)
    {
        try
        {
            LogMessage("LightAdjustmentView开始卸载...");
            
            if (DataContext is LightAdjustmentViewModel viewModel)
            {
                viewModel.SpeedValueUpdated -= OnSpeedValueUpdated;
                viewModel.BrightnessValueUpdated -= OnBrightnessValueUpdated;
            }
            
            LogMessage("LightAdjustmentView卸载完成");
        }
        catch (Exception ex)
        {
            LogMessage($"LightAdjustmentView卸载失败: {ex.Message}");
        }
    }

    /// <summary>
    /// Handles a click on a memory device radio button. It makes sure the service exists and is
    /// initialized, makes the clicked item the only selected memory item, and clears mainboard
    /// selections. It then finds the DRAM device whose Index equals the item's DeviceId, loads its
    /// effects and mode parameters, and resyncs the panels. If no device is found after one
    /// refresh, it refreshes and looks up once more, then gives up with a log entry.
    /// </summary>
    private async void MemoryDevice_Checked(object sender, RoutedEventArgs e)
    {
        LogMessage($"MemoryDevice_Checked 被调用，sender类型: {sender?.GetType().Name}");

        if (_isProcessingMemoryDeviceCheck)
        {
            LogMessage("MemoryDevice_Checked 被阻止：正在处理中");
            return;
        }

        // Set before the first await and cleared in finally, so every exit path, including the
        // early returns inside the try, releases the guard.
        _isProcessingMemoryDeviceCheck = true;

        try
        {
            LogMessage($"检查sender是否为RadioButton: {sender is RadioButton}");
            
            if (sender is RadioButton radioButton)
            {
                LogMessage($"检查DataContext是否为MemoryItem: {radioButton.DataContext is MemoryItem}");
                LogMessage($"检查_eneLedService是否为null: {_eneLedService == null}");
                
                if (radioButton.DataContext is MemoryItem memoryItem)
                {
                    LogMessage($"开始处理内存设备: {memoryItem.Name}, DeviceId: {memoryItem.DeviceId}");
                    
                    if (_eneLedService == null)
                    {
                        LogMessage("EneLedService未初始化，开始初始化...");
                        // InitializeEneLedServiceAsync takes the service from the view model. If
                        // that fails, the field can still be null, and the check below then
                        // returns.
                        await InitializeEneLedServiceAsync();
                    }
                    
                    if (_eneLedService == null)
                    {
                        LogMessage("EneLedService初始化失败，无法处理内存设备");
                        return;
                    }
                    
                    var viewModel = DataContext as LightAdjustmentViewModel;
                    
                    if (viewModel != null)
                    {
                        // Radio-style exclusivity done by hand: every other memory option is
                        // deselected by reference comparison before the clicked one is marked
                        // selected.
                        foreach (var option in viewModel.MemoryOptions)
                        {
                            if (option != memoryItem)
                            {
                                option.IsSelected = false;
                            }
                        }
                        
                        memoryItem.IsSelected = true;
                        
                        // On these three board kinds, interface options are checkboxes with a
                        // select-all flag, so IsChecked and IsMainboardSelectAll are cleared.
                        // Other boards use IsSelected on each option instead.
                        if (viewModel.IsX870EMotherboard || viewModel.IsX870AMotherboard || viewModel.IsMA07Motherboard)
                        {
                            if (viewModel.InterfaceOptions != null)
                            {
                                viewModel.IsMainboardSelectAll = false;
                                foreach (var option in viewModel.InterfaceOptions)
                                {
                                    option.IsChecked = false;
                                }
                                LogMessage("清除主板设备选择状态");
                            }
                        }
                        else
                        {
                            if (viewModel.InterfaceOptions != null)
                            {
                                foreach (var option in viewModel.InterfaceOptions)
                                {
                                    option.IsSelected = false;
                                }
                                LogMessage("清除普通主板设备选择状态");
                            }
                        }
                    }
                    
                    if (!_eneLedService.IsInitialized)
                    {
                        LogMessage("EneLedService未初始化，等待初始化...");
                        await _eneLedService.InitializeAsync();
                    }
                    
                    // Refreshing before the lookup picks up devices that appeared, or changed
                    // mode, since the last scan.
                    await _eneLedService.RefreshDevicesAsync();
                    // The match is on device Index against the item's DeviceId. The null check
                    // that follows covers the case where no DRAM entry has that index.
                    var dramDevice = _eneLedService.GetDramDevicesWithNames().ToList().FirstOrDefault(d => d.Device.Index == memoryItem.DeviceId);
                    _currentMemoryDevice = dramDevice.Device;
                    
                    if (_currentMemoryDevice != null)
                    {
                        LogMessage($"找到内存设备: {_currentMemoryDevice.Name}, Active mode: {_currentMemoryDevice.ActiveModeName}");
                        await LoadMemoryEffectsAsync(memoryItem);
                        await UpdateMemoryModeParametersAsync(memoryItem);
                        
                        SyncPanelWithSelectedSource(viewModel);
                    }
                    else
                    {
                        LogMessage($"找不到设备ID为 {memoryItem.DeviceId} 的内存设备，尝试重新获取...");
                        await _eneLedService.RefreshDevicesAsync();
                        var retryDevice = _eneLedService.GetDramDevicesWithNames().ToList().FirstOrDefault(d => d.Device.Index == memoryItem.DeviceId);
                        _currentMemoryDevice = retryDevice.Device;
                        
                        if (_currentMemoryDevice != null)
                        {
                            LogMessage($"重新获取到内存设备: {_currentMemoryDevice.Name}");
                            await LoadMemoryEffectsAsync(memoryItem);
                            await UpdateMemoryModeParametersAsync(memoryItem);
                            SyncPanelWithSelectedSource(viewModel);
                        }
                        else
                        {
                            LogMessage($"仍然找不到设备ID为 {memoryItem.DeviceId} 的内存设备");
                        }
                    }
                }
                else
                {
                    LogMessage($"条件检查失败: DataContext是MemoryItem={radioButton.DataContext is MemoryItem}, _eneLedService为null={_eneLedService == null}");
                }
            }
            else
            {
                LogMessage($"sender不是RadioButton，实际类型: {sender?.GetType().Name}");
            }
        }
        catch (Exception ex)
        {
            LogMessage($"MemoryDevice_Checked failed: {ex.Message}");
            // On any exception, the memory effect list is refilled by LoadMockEffects, which
            // itself falls back to three fixed modes if the service cannot list devices.
            LoadMockEffects();
        }
        finally
        {
            _isProcessingMemoryDeviceCheck = false;
        }
    }

    /// <summary>
    /// Rebuilds memoryItem.LedEffects from the service's effect list for the item's device, then
    /// mirrors that list into the view model's MemoryLEDEffects on the dispatcher. The cached
    /// _currentMemoryDevice is reused only when its Index equals the item's DeviceId; otherwise
    /// devices are refreshed and the lookup is done again.
    /// </summary>
    private async Task LoadMemoryEffectsAsync(MemoryItem memoryItem)
    {
        try
        {
            if (_eneLedService == null)
            {
                LogMessage("EneLedService is null");
                return;
            }

            if (_currentMemoryDevice == null || _currentMemoryDevice.Index != memoryItem.DeviceId)
            {
                LogMessage("_currentMemoryDevice为空或不是该设备，尝试重新获取...");
                await _eneLedService.RefreshDevicesAsync();
                var dramDevices = _eneLedService.GetDramDevicesWithNames().ToList();
                _currentMemoryDevice = dramDevices.FirstOrDefault(d => d.Device.Index == memoryItem.DeviceId).Device;
            }

            if (_currentMemoryDevice == null)
            {
                LogMessage($"找不到设备ID为 {memoryItem.DeviceId} 的内存设备");
                return;
            }

            LogMessage($"开始加载内存设备 {_currentMemoryDevice.Name} 的灯效模式...");

            // Cleared before refilling, so repeated calls for the same item do not pile up
            // duplicate entries.
            memoryItem.LedEffects.Clear();

            foreach (var effect in _eneLedService.GetDeviceEffects(_currentMemoryDevice.Index))
            {
                string displayName = effect.Name;
                
                // Names are mapped only when the setting is exactly "zh-CN". Any other value, or a
                // null config, keeps the names as the service reports them.
                if (systemSettingConfig?.Language == "zh-CN")
                {
                    displayName = MapModeNameToChinese(displayName);
                }
                
                bool isSelected = false;
                // A stored SelectedMode wins, and it may match either the raw name or the display
                // name; for example, a stored "呼吸" matches the effect "Breathing" after mapping.
                // Without a stored mode, the device's ActiveModeName is matched against the raw
                // name, ignoring case. The matching display name is then written back to
                // SelectedMode, so later calls take the first branch.
                if (!string.IsNullOrEmpty(memoryItem.SelectedMode))
                {
                    isSelected = effect.Name == memoryItem.SelectedMode || displayName == memoryItem.SelectedMode;
                }
                else
                {
                    if (!string.IsNullOrEmpty(_currentMemoryDevice.ActiveModeName))
                    {
                        isSelected = effect.Name.Equals(_currentMemoryDevice.ActiveModeName, StringComparison.OrdinalIgnoreCase);
                        
                        if (isSelected)
                        {
                            memoryItem.SelectedMode = displayName;
                        }
                    }
                }
                
                memoryItem.LedEffects.Add(new MemoryLEDEffectItem
                {
                    DisplayName = displayName,
                    IsSelected = isSelected
                });
            }
            
            LogMessage($"加载了 {memoryItem.LedEffects.Count} 个内存灯效模式");

            // The same MemoryLEDEffectItem instances go into the view model's collection, so an
            // IsSelected change on one list also shows in the other. The collection update is
            // queued at Render priority rather than done inline.
            Dispatcher.BeginInvoke(() =>
            {
                if (DataContext is LightAdjustmentViewModel viewModel)
                {
                    viewModel.MemoryLEDEffects.Clear();
                    foreach (var effect in memoryItem.LedEffects)
                    {
                        viewModel.MemoryLEDEffects.Add(effect);
                    }
                    LogMessage($"ViewModel.MemoryLEDEffects已更新，包含 {viewModel.MemoryLEDEffects.Count} 个效果");
                }
            }, System.Windows.Threading.DispatcherPriority.Render);
        }
        catch (Exception ex)
        {
            LogMessage($"LoadMemoryEffectsAsync 失败: {ex.Message}");
            Dispatcher.BeginInvoke(() =>
            {
                LoadMockEffects();
            }, System.Windows.Threading.DispatcherPriority.Render);
        }
    }

    /// <summary>
    /// Only refreshes which memory controls are enabled, based on the cached device's
    /// ActiveModeName. Nothing is awaited and no parameter values are written. A missing device or
    /// an empty mode name leaves the controls as they are.
    /// </summary>
    private async Task UpdateMemoryModeParametersAsync(MemoryItem memoryItem)
    {
        try
        {
            if (_currentMemoryDevice != null && memoryItem != null)
            {
                var currentMode = _currentMemoryDevice.ActiveModeName;
                if (!string.IsNullOrEmpty(currentMode))
                {
                    LogMessage($"更新内存模式参数: {currentMode}");
                    
                    LogMessage($"内存模式参数配置（临时禁用）: {currentMode}");
                    
                    UpdateMemoryControlVisibilityByMode(currentMode);
                }
            }
        }
        catch (Exception ex)
        {
            LogMessage($"UpdateMemoryModeParametersAsync failed: {ex.Message}");
        }
    }

    /// <summary>
    /// The order matters. InitializeViewModelEvents first attaches this view to the model and
    /// queues the service and control-state work. OnViewLoaded then notifies the model. The final
    /// resync draws the panels from whatever selection the model holds after that. Without a view
    /// model, only the retry scheduled by InitializeViewModelEvents is left.
    /// </summary>
    private async void LightAdjustmentView_Loaded(object sender, RoutedEventArgs e)
    {
        try
        {
            LogMessage("LightAdjustmentView_Loaded开始");
            
            InitializeViewModelEvents();
            LogMessage("InitializeViewModelEvents完成");
            
            if (DataContext is LightAdjustmentViewModel viewModel)
            {
                LogMessage("通知ViewModel View已加载完成");
                viewModel.OnViewLoaded();
                
                LogMessage("同步面板状态");
                SyncPanelWithSelectedSource(viewModel);

                LogMessage("ViewModel已设置，LightAdjustmentView_Loaded完成");
            }
            else
            {
                LogMessage("ViewModel为null，跳过初始化");
            }
        }
        catch (Exception ex)
        {
            LogMessage($"LightAdjustmentView_Loaded异常: {ex.Message}");
            LogMessage($"异常堆栈: {ex.StackTrace}");
        }
    }

    /// <summary>
    /// Chooses one of three layouts from two counts: how many device types have at least one
    /// checked item, and how many of the three select-all flags are on. Two or more on either count
    /// shows the combined all-devices panel. Exactly one checked type shows that type's panel.
    /// Anything else hides every panel, including the gradient area. Example: mainboard checked
    /// with IsMemorySelectAll and IsGraphicsSelectAll on gives counts 1 and 2, so the combined
    /// panel is shown.
    /// </summary>
    private void SyncPanelWithSelectedSource(LightAdjustmentViewModel viewModel)
    {
        try
        {
            LogMessage("=== SyncPanelWithSelectedSource 开始执行 ===");
            LogMessage($"当前面板状态: MainBoard={MainBoardArgbBorder?.Visibility}, Memory={MemoryArgbBorder?.Visibility}");

            // Counts use IsChecked. A null options collection makes the ?. expression null, and
            // the == true comparison then counts that type as having nothing selected.
            bool hasMainboardSelected = viewModel.InterfaceOptions?.Any(i => i.IsChecked) == true;
            bool hasMemorySelected = viewModel.MemoryOptions?.Any(m => m.IsChecked) == true;
            bool hasGraphicsSelected = viewModel.GraphicsOptions?.Any(g => g.IsChecked) == true;
            
            int selectedTypeCount = (hasMainboardSelected ? 1 : 0) + (hasMemorySelected ? 1 : 0) + (hasGraphicsSelected ? 1 : 0);
            
            int selectedTypeCountFromFlags = (viewModel.IsMainboardSelectAll ? 1 : 0) + 
                                             (viewModel.IsMemorySelectAll ? 1 : 0) + 
                                             (viewModel.IsGraphicsSelectAll ? 1 : 0);
            
            // Example of the else branch: nothing checked but IsMemorySelectAll on gives counts 0
            // and 1, so neither panel condition holds and every panel is hidden.
            bool shouldShowAllDevicesPanel = selectedTypeCount >= 2 || selectedTypeCountFromFlags >= 2;
            
            LogMessage($"主板有设备选中: {hasMainboardSelected}, 内存有设备选中: {hasMemorySelected}, 显卡有设备选中: {hasGraphicsSelected}, 选中设备类型数: {selectedTypeCount}");
            LogMessage($"IsMainboardSelectAll={viewModel.IsMainboardSelectAll}, IsMemorySelectAll={viewModel.IsMemorySelectAll}, IsGraphicsSelectAll={viewModel.IsGraphicsSelectAll}, selectedTypeCountFromFlags={selectedTypeCountFromFlags}");
            LogMessage($"shouldShowAllDevicesPanel={shouldShowAllDevicesPanel}");

            if (shouldShowAllDevicesPanel)
            {
                LogMessage("检测到多种设备类型同时被选中，显示总设备面板");
                
                MainBoardArgbBorder.Visibility = Visibility.Collapsed;
                MemoryArgbBorder.Visibility = Visibility.Collapsed;
                ModeContainer.Visibility = Visibility.Collapsed;
                MemoryModeContainer.Visibility = Visibility.Collapsed;
                GraphicsArgbBorder.Visibility = Visibility.Collapsed;
                GraphicsModeContainer.Visibility = Visibility.Collapsed;
                
                if (AllDevicesArgbBorder != null)
                {
                    AllDevicesArgbBorder.Visibility = Visibility.Visible;
                }
                if (AllDevicesModeContainer != null)
                {
                    AllDevicesModeContainer.Visibility = Visibility.Visible;
                }
                if (GradientContainer != null)
                {
                    GradientContainer.Visibility = Visibility.Visible;
                }
                
                // Control states for the combined view are applied at Loaded priority, after the
                // visibility change above has been processed, so the newly visible AllDevices view
                // has its named children available.
                Dispatcher.BeginInvoke(() =>
                {
                    UpdateAllDevicesControlStates();
                }, System.Windows.Threading.DispatcherPriority.Loaded);
                
                LogMessage("总设备面板已显示");
            }
            else if (selectedTypeCount == 1)
            {
                if (AllDevicesArgbBorder != null)
                {
                    AllDevicesArgbBorder.Visibility = Visibility.Collapsed;
                }
                if (AllDevicesModeContainer != null)
                {
                    AllDevicesModeContainer.Visibility = Visibility.Collapsed;
                }
                
                if (hasMainboardSelected)
                {
                    LogMessage("只有主板设备被选中，显示主板面板");
                    MainBoardArgbBorder.Visibility = Visibility.Visible;
                    MemoryArgbBorder.Visibility = Visibility.Collapsed;
                    ModeContainer.Visibility = Visibility.Visible;
                    MemoryModeContainer.Visibility = Visibility.Collapsed;
                    GraphicsArgbBorder.Visibility = Visibility.Collapsed;
                    GraphicsModeContainer.Visibility = Visibility.Collapsed;
                }
                else if (hasMemorySelected)
                {
                    LogMessage("只有内存设备被选中，显示内存面板");
                    MainBoardArgbBorder.Visibility = Visibility.Collapsed;
                    MemoryArgbBorder.Visibility = Visibility.Visible;
                    ModeContainer.Visibility = Visibility.Collapsed;
                    MemoryModeContainer.Visibility = Visibility.Visible;
                    GraphicsArgbBorder.Visibility = Visibility.Collapsed;
                    GraphicsModeContainer.Visibility = Visibility.Collapsed;
                }
                else
                {
                    LogMessage("只有显卡设备被选中，显示显卡面板");
                    MainBoardArgbBorder.Visibility = Visibility.Collapsed;
                    MemoryArgbBorder.Visibility = Visibility.Collapsed;
                    ModeContainer.Visibility = Visibility.Collapsed;
                    MemoryModeContainer.Visibility = Visibility.Collapsed;
                    GraphicsArgbBorder.Visibility = Visibility.Visible;
                    GraphicsModeContainer.Visibility = Visibility.Visible;
                    
                    // Queued at Loaded priority so the graphics view is laid out before its
                    // sliders are read. The effect used is the selected one, or else the first in
                    // the list. Nothing happens when there is no effect or no checked graphics
                    // device.
                    Dispatcher.BeginInvoke(() =>
                    {
                        try
                        {
                            var selectedEffect = viewModel.GraphicsLEDEffects?.FirstOrDefault(eff => eff.IsSelected) 
                                               ?? viewModel.GraphicsLEDEffects?.FirstOrDefault();
                            
                            var selectedGraphicsItem = viewModel.GraphicsOptions?.FirstOrDefault(g => g.IsChecked);
                            
                            if (selectedEffect != null && selectedGraphicsItem != null)
                            {
                                viewModel.LoadGraphicsModeParameters(selectedGraphicsItem, selectedEffect.EffectKey);
                                
                                UpdateGraphicsControlVisibilityByMode(selectedEffect.EffectKey);
                                UpdateGraphicsModeViewParameters(selectedGraphicsItem, selectedEffect.EffectKey);
                                
                                LogMessage($"显卡面板初次显示，已初始化模式参数: {selectedEffect.EffectKey}, Speed={selectedGraphicsItem.ModeConfig.Speed}");
                            }
                        }
                        catch (Exception ex)
                        {
                            LogMessage($"显卡面板初次显示参数初始化失败: {ex.Message}");
                        }
                    }, System.Windows.Threading.DispatcherPriority.Loaded);
                }
                
                if (GradientContainer != null)
                {
                    GradientContainer.Visibility = Visibility.Visible;
                }
            }
            else
            {
                LogMessage("没有任何设备被选中，隐藏所有面板");
                
                if (AllDevicesArgbBorder != null)
                {
                    AllDevicesArgbBorder.Visibility = Visibility.Collapsed;
                }
                if (AllDevicesModeContainer != null)
                {
                    AllDevicesModeContainer.Visibility = Visibility.Collapsed;
                }
                
                MainBoardArgbBorder.Visibility = Visibility.Collapsed;
                MemoryArgbBorder.Visibility = Visibility.Collapsed;
                ModeContainer.Visibility = Visibility.Collapsed;
                MemoryModeContainer.Visibility = Visibility.Collapsed;
                GraphicsArgbBorder.Visibility = Visibility.Collapsed;
                GraphicsModeContainer.Visibility = Visibility.Collapsed;
                
                if (GradientContainer != null)
                {
                    GradientContainer.Visibility = Visibility.Collapsed;
                }
            }

            LogMessage($"=== SyncPanelWithSelectedSource 执行完成 ===");
            LogMessage($"最终面板状态: MainBoard={MainBoardArgbBorder?.Visibility}, Memory={MemoryArgbBorder?.Visibility}, Graphics={GraphicsArgbBorder?.Visibility}, AllDevices={AllDevicesArgbBorder?.Visibility}");
        }

        catch (Exception ex)
        {
            LogMessage($"SyncPanelWithSelectedSource处理异常: {ex.Message}");
        }
    }

    /// <summary>
    /// Builds one MemoryItem for each DRAM device the service reports, with its effects already
    /// marked against the device's active mode. A null service, zero devices or any exception each
    /// return a one-element list holding a placeholder item, so callers always get at least one
    /// entry.
    /// </summary>
    private async Task<List<MemoryItem>> GetMemoryDevicesAsync()
    {
        var memoryDevices = new List<MemoryItem>();

        try
        {
            LogMessage("开始获取内存设备...");

            if (_eneLedService == null)
            {
                LogMessage("错误: EneLedService为null");
                return new List<MemoryItem> { new MemoryItem { Name = "无RGB内存" } };
            }

            var dramDevices = _eneLedService.GetDramDevicesWithNames().ToList();
            LogMessage($"找到 {dramDevices.Count} 个DRAM设备");

            if (dramDevices.Count == 0)
            {
                LogMessage("没有找到DRAM设备");
                return new List<MemoryItem> { new MemoryItem { Name = "无RGB内存" } };
            }

            foreach (var (device, friendlyName) in dramDevices)
            {
                LogMessage($"处理设备: Index={device.Index}, Name={device.Name}, FriendlyName={friendlyName}");
                
                // SelectedMode starts as the device's raw active mode name, not its display name.
                // LoadMemoryEffectsAsync accepts either form when it matches.
                var memoryItem = new MemoryItem
                {
                    Name = friendlyName,
                    DeviceId = device.Index,
                    IsAvailable = true,
                    SelectedMode = device.ActiveModeName
                };

                var deviceEffects = _eneLedService.GetDeviceEffects(device.Index);
                LogMessage($"设备 {device.Index} 有 {deviceEffects.Count} 个模式");
                
                foreach (var effect in deviceEffects)
                {
                    string displayName = effect.Name;
                    if (systemSettingConfig?.Language == "zh-CN")
                    {
                        displayName = MapModeNameToChinese(displayName);
                        LogMessage($"模式名称映射: {effect.Name} -> {displayName}");
                    }
                    
                    memoryItem.LedEffects.Add(new MemoryLEDEffectItem()
                    {
                        DisplayName = displayName,
                        IsSelected = effect.Name.Equals(device.ActiveModeName, StringComparison.OrdinalIgnoreCase)
                    });
                }

                memoryDevices.Add(memoryItem);
                LogMessage($"添加内存设备: {friendlyName}, 模式数量: {memoryItem.LedEffects.Count}");
            }

            LogMessage($"最终返回 {memoryDevices.Count} 个内存设备");
            return memoryDevices;
        }
        catch (Exception ex)
        {
            LogMessage($"GetMemoryDevicesAsync 失败: {ex.Message}");
            LogMessage($"异常堆栈: {ex.StackTrace}");
            return new List<MemoryItem>
            {
                new MemoryItem { Name = "无RGB内存" }
            };
        }
    }

    /// <summary>
    /// Maps an English effect name to its Chinese label after ToLower, so "SPECTRUM CYCLE" and
    /// "Spectrum Cycle" both give "频谱周期". Names that are not in the table come back unchanged.
    /// </summary>
    private string MapModeNameToChinese(string englishName)
    {
        return englishName.ToLower() switch
        {
            "off" => "关闭",
            "static" => "单色",
            "breathing" => "呼吸",
            "flashing" => "闪烁",
            "spectrum cycle" => "频谱周期",
            "chase fade" => "追逐混淆",
            "chase" => "追逐",
            "rainbow" => "彩虹",
            "random flicker" => "随机闪烁",
            _ => englishName
        };
    }

    /// <summary>
    /// Reverse of MapModeNameToChinese with exact, case-sensitive matching. Any name not in the
    /// table, including English names, passes through unchanged. Round trip example: "Breathing"
    /// gives "呼吸", which gives "Breathing" again.
    /// </summary>
    private string MapChineseToModeName(string chineseName)
    {
        return chineseName switch
        {
            "关闭" => "Off",
            "单色" => "Static",
            "呼吸" => "Breathing",
            "闪烁" => "Flashing",
            "频谱周期" => "Spectrum Cycle",
            "追逐混淆" => "Chase Fade",
            "追逐" => "Chase",
            "彩虹" => "Rainbow",
            "随机闪烁" => "Random Flicker",
            _ => chineseName
        };
    }

    /// <summary>
    /// Borrows the service from the view model rather than creating one, then initializes it and
    /// scans for devices. A null DataContext or one of another type makes the cast or the property
    /// read throw; the catch then fills the memory list through LoadMockEffects. If InitializeAsync
    /// or the refresh throws, _eneLedService may already be assigned.
    /// </summary>
    private async Task InitializeEneLedServiceAsync()
    {
        try
        {
            var viewModel = (LightAdjustmentViewModel)DataContext;
            _eneLedService = viewModel.EneLedService;
            await _eneLedService.InitializeAsync();
            await _eneLedService.RefreshDevicesAsync();
        }
        catch (Exception ex)
        {
            LogMessage($"服务初始化失败: {ex.Message}");
            LoadMockEffects();
        }
    }

    /// <summary>
    /// Always takes the first DRAM device and binds its effects straight to
    /// MemoryEffectsControl.ItemsSource, using raw names and bypassing the view model's
    /// MemoryLEDEffects. With zero devices it returns without touching the control. Any exception
    /// falls back to LoadMockEffects.
    /// </summary>
    private async Task LoadMemoryDeviceAsync()
    {
        try
        {
            await _eneLedService.RefreshDevicesAsync();
            var dramDevices = _eneLedService.GetDramDevicesWithNames().ToList();
            
            if (dramDevices.Count == 0)
                return;

            _currentMemoryDevice = dramDevices.First().Device;

            var effects = _eneLedService.GetDeviceEffects(_currentMemoryDevice.Index)
                .Select(e => new MemoryLEDEffectItem
                {
                    DisplayName = e.Name,
                    IsSelected = e.Name.Equals(_currentMemoryDevice.ActiveModeName, StringComparison.OrdinalIgnoreCase)
                })
                .ToList();

                MemoryEffectsControl.ItemsSource = effects;
        }
        catch
        {
            LoadMockEffects();
        }
    }

    /// <summary>
    /// Two-stage fallback for the memory effect list. It first tries the real first DRAM device,
    /// mapping names according to the language setting. A missing service or an empty device list
    /// is turned into an exception on purpose, so control drops into the catch. The catch publishes
    /// three fixed modes with Rainbow selected, mapped by the same language rule.
    /// </summary>
    private void LoadMockEffects()
    {
        try
        {
            var dramDevices = _eneLedService?.GetDramDevicesWithNames().ToList();
            if (dramDevices == null || !dramDevices.Any())
            {
                throw new InvalidOperationException("无设备");
            }

            _currentMemoryDevice = dramDevices.First().Device;

            var effects = _eneLedService.GetDeviceEffects(_currentMemoryDevice.Index)
                .ToList();
            
            var memoryLedEffects = new List<MemoryLEDEffectItem>();
            foreach (var effect in effects)
            {
                string displayName = effect.Name;
                if (systemSettingConfig?.Language == "zh-CN")
                {
                    displayName = MapModeNameToChinese(displayName);
                }
                
                memoryLedEffects.Add(new MemoryLEDEffectItem
                {
                    DisplayName = displayName,
                    IsSelected = effect.Name.Equals(_currentMemoryDevice.ActiveModeName, StringComparison.OrdinalIgnoreCase)
                });
            }
            
            if (DataContext is LightAdjustmentViewModel viewModel)
            {
                viewModel.MemoryLEDEffects.Clear();
                foreach (var effect in memoryLedEffects)
                {
                    viewModel.MemoryLEDEffects.Add(effect);
                }
            }
        }
        catch
        {
            var effects = new List<MemoryLEDEffectItem>();
            // Selection in this fallback list is decided on the English name before mapping, so
            // Rainbow stays selected whatever the display language.
            var modes = new[] { "Rainbow", "Breathing", "Static" };
            foreach (var mode in modes)
            {
                string displayName = mode;
                if (systemSettingConfig?.Language == "zh-CN")
                {
                    displayName = MapModeNameToChinese(displayName);
                }
                
                effects.Add(new MemoryLEDEffectItem
                {
                    DisplayName = displayName,
                    IsSelected = mode == "Rainbow"
                });
            }
            
            if (DataContext is LightAdjustmentViewModel viewModel)
            {
                viewModel.MemoryLEDEffects.Clear();
                foreach (var effect in effects)
                {
                    viewModel.MemoryLEDEffects.Add(effect);
                }
            }
        }
    }

    /// <summary>
    /// Applies a memory mode choice to the UI and to per-device configs without sending anything to
    /// the hardware. In unified control, every option with a non-negative DeviceId is updated;
    /// otherwise only checked options are. Effect items are matched by exact DisplayName. Controls
    /// are then enabled for the mode, and the choice is stored through SaveMemoryModeToConfig. If
    /// anything throws, the radio button is unchecked again.
    /// </summary>
    private void MemoryEffect_Checked(object sender, RoutedEventArgs e)
    {
        if (sender is RadioButton radioButton && radioButton.DataContext is MemoryLEDEffectItem effect)
        {
            if (DataContext is LightAdjustmentViewModel viewModel)
            {
                try
                {
                    LogMessage($"内存模式选择: {effect.DisplayName} (仅更新UI，等待应用)");

                    string targetMode = effect.DisplayName;
                    string currentCulture = System.Globalization.CultureInfo.CurrentUICulture.Name;
                    // Here the UI culture decides whether the label is mapped back to English; any
                    // culture name starting with "zh" does. UpdateMemoryControlVisibilityByMode
                    // normalizes either form.
                    if (currentCulture.StartsWith("zh"))
                    {
                        targetMode = MapChineseToModeName(effect.DisplayName);
                    }

                    if (viewModel.IsUnifiedControl)
                    {
                        foreach (var memoryOption in viewModel.MemoryOptions)
                        {
                            // Only options with a non-negative DeviceId are treated as real
                            // devices and get the new mode.
                            if (memoryOption.DeviceId >= 0)
                            {
                                memoryOption.SelectedMode = effect.DisplayName;
                                
                                if (memoryOption.LedEffects != null)
                                {
                                    foreach (var ledEffect in memoryOption.LedEffects)
                                    {
                                        ledEffect.IsSelected = ledEffect.DisplayName == effect.DisplayName;
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        var checkedMemoryOptions = viewModel.MemoryOptions?.Where(m => m.IsChecked).ToList();
                        if (checkedMemoryOptions != null && checkedMemoryOptions.Any())
                        {
                            foreach (var memoryOption in checkedMemoryOptions)
                            {
                                memoryOption.SelectedMode = effect.DisplayName;
                                
                                if (memoryOption.LedEffects != null)
                                {
                                    foreach (var ledEffect in memoryOption.LedEffects)
                                    {
                                        ledEffect.IsSelected = ledEffect.DisplayName == effect.DisplayName;
                                    }
                                }
                            }
                        }
                    }

                    UpdateMemoryControlVisibilityByMode(targetMode);
                    
                    SaveMemoryModeToConfig(viewModel, effect.DisplayName);

                    LogMessage($"内存模式UI更新完成: {effect.DisplayName}，点击应用按钮生效");
                }
                catch (Exception ex)
                {
                    LogMessage($"内存模式UI更新失败: {ex.Message}");
                    radioButton.IsChecked = false;
                }
            }
        }
    }

    /// <summary>
    /// Click-based counterpart of MemoryEffect_Checked, with two differences. Effect items are
    /// compared after NormalizeMemoryModeName, so "呼吸" and "Breathing" count as the same mode. The
    /// control-state update is also queued instead of run at once. A click that leaves the button
    /// unchecked is ignored.
    /// </summary>
    private void MemoryEffectRadioButton_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not RadioButton radioButton || radioButton.IsChecked == false)
        {
            return;
        }

        try
        {
            if (radioButton.DataContext is not MemoryLEDEffectItem effect)
            {
                return;
            }

            LogMessage($"内存模式选择: {effect.DisplayName} (仅更新UI，等待应用)");

            if (DataContext is not LightAdjustmentViewModel viewModel)
            {
                return;
            }

            string currentCulture = System.Globalization.CultureInfo.CurrentUICulture.Name;
            // Example: on a zh UI with DisplayName "追逐混淆", targetMode is "Chase Fade" and
            // normalizedTarget is "chase fade". An entry labelled "Chase Fade" in another item
            // then becomes selected too.
            string targetMode = currentCulture.StartsWith("zh") ? MapChineseToModeName(effect.DisplayName) : effect.DisplayName;
            string normalizedTarget = NormalizeMemoryModeName(targetMode);

            if (viewModel.IsUnifiedControl)
            {
                foreach (var memoryOption in viewModel.MemoryOptions)
                {
                    if (memoryOption.DeviceId >= 0)
                    {
                        memoryOption.SelectedMode = effect.DisplayName;

                        if (memoryOption.LedEffects != null)
                        {
                            foreach (var ledEffect in memoryOption.LedEffects)
                            {
                                ledEffect.IsSelected = NormalizeMemoryModeName(ledEffect.DisplayName) == normalizedTarget;
                            }
                        }
                    }
                }

                LogMessage($"统一设置UI状态: {normalizedTarget}");
            }
            else
            {
                var checkedMemoryOptions = viewModel.MemoryOptions?.Where(m => m.IsChecked).ToList();
                if (checkedMemoryOptions != null && checkedMemoryOptions.Any())
                {
                    foreach (var memoryOption in checkedMemoryOptions)
                    {
                        memoryOption.SelectedMode = effect.DisplayName;

                        if (memoryOption.LedEffects != null)
                        {
                            foreach (var ledEffect in memoryOption.LedEffects)
                            {
                                ledEffect.IsSelected = NormalizeMemoryModeName(ledEffect.DisplayName) == normalizedTarget;
                            }
                        }
                    }
                }

                LogMessage($"内存设备UI状态更新: {normalizedTarget}");
            }

            // Queued at Loaded priority, so the control states change only after this handler
            // returns; the config save below runs first.
            Dispatcher.BeginInvoke(() =>
            {
                UpdateMemoryControlVisibilityByMode(normalizedTarget);
            }, System.Windows.Threading.DispatcherPriority.Loaded);
            SaveMemoryModeToConfig(viewModel, effect.DisplayName);

            LogMessage($"内存模式UI更新完成: {effect.DisplayName}，点击应用按钮生效");
        }
        catch (Exception ex)
        {
            LogMessage($"内存模式UI更新失败: {ex.Message}");
            radioButton.IsChecked = false;
        }
    }

    /// <summary>
    /// The main lighting view is looked up at once. The memory and graphics views are looked up
    /// only when the dispatcher reaches Loaded priority. Each view that is found has its color,
    /// speed and brightness events routed to the matching handler group in this class. A view that
    /// is not found is only logged and is not looked up again.
    /// </summary>
    private void InitializeEventHandlers()
    {
        var lightingModeView = this.FindName("lightingModeView") as LightingModeView;
        if (lightingModeView != null)
        {
            lightingModeView.ColorChanged += OnColorChanged;
            lightingModeView.SpeedValueChanged += OnSpeedValueChanged;
            lightingModeView.BrightnessValueChanged += OnBrightnessValueChanged;
        }
        
        Dispatcher.BeginInvoke(() =>
        {
            var memoryModeView = this.FindName("MemoryModeView") as MemoryModeView;
            if (memoryModeView != null)
            {
                memoryModeView.ColorChanged += OnMemoryColorChanged;
                memoryModeView.SpeedValueChanged += OnMemorySpeedChanged;
                memoryModeView.BrightnessValueChanged += OnMemoryBrightnessChanged;
                LogMessage("内存事件订阅完成");
            }
            else
            {
                LogMessage("MemoryModeView未找到，无法订阅内存事件");
            }
            
            var graphicsModeView = this.FindName("GraphicsModeView") as GraphicsModeView;
            if (graphicsModeView != null)
            {
                graphicsModeView.ColorChanged += OnGraphicsColorChanged;
                graphicsModeView.SpeedValueChanged += OnGraphicsSpeedChanged;
                graphicsModeView.BrightnessValueChanged += OnGraphicsBrightnessChanged;
                LogMessage("显卡事件订阅完成");
            }
            else
            {
                LogMessage("GraphicsModeView未找到，无法订阅显卡事件");
            }
        }, System.Windows.Threading.DispatcherPriority.Loaded);
    }

    /// <summary>
    /// Attaches the model to this view and queues follow-up work: service initialization at
    /// ApplicationIdle, and control states at Loaded priority. Speed and brightness are pushed to
    /// the bars immediately when either is above zero. With no model yet, the method reschedules
    /// itself at Loaded priority each time until one is set. Each Loaded adds one subscription per
    /// event, and Unloaded removes it.
    /// </summary>
    private void InitializeViewModelEvents()
    {
        var viewModel = DataContext as LightAdjustmentViewModel;
        if (viewModel != null)
        {
            viewModel.SpeedValueUpdated += OnSpeedValueUpdated;
            viewModel.BrightnessValueUpdated += OnBrightnessValueUpdated;
            viewModel.View = this;
            viewModel.OnViewAttached();

            LogMessage("ViewModel events subscribed successfully");
            
            // The async lambda is wrapped as an Action, so the dispatcher does not await it; only
            // the lambda's own try/catch sees errors from the initialization.
            Dispatcher.BeginInvoke(new Action(async () =>
            {
                try
                {
                    await InitializeEneLedServiceAsync();
                    LogMessage("EneLedService初始化完成");
                }
                catch (Exception ex)
                {
                    LogMessage($"EneLedService初始化失败: {ex.Message}");
                }
            }), System.Windows.Threading.DispatcherPriority.ApplicationIdle);
            // When both values are zero, the bars keep what they show; later values arrive through
            // SpeedValueUpdated and BrightnessValueUpdated.
            if (viewModel.SelectedSpeed > 0 || viewModel.SelectedBrightness > 0)
            {
                LogMessage($"立即更新UI: 速度={viewModel.SelectedSpeed}, 亮度={viewModel.SelectedBrightness}");
                SetSpeedProgressBarValue(viewModel.SelectedSpeed);
                SetBrightnessProgressBarValue(viewModel.SelectedBrightness);
            }
            
            Dispatcher.BeginInvoke(() =>
            {
                InitializeControlStates();
            }, System.Windows.Threading.DispatcherPriority.Loaded);
        }
        else
        {
            LogMessage("ViewModel is null, retrying in next frame...");
            Dispatcher.BeginInvoke(() =>
            {
                InitializeViewModelEvents();
            }, System.Windows.Threading.DispatcherPriority.Loaded);
        }
    }

    /// <summary>
    /// Forwards a color from the main lighting view to the model's SelectedColor, with three
    /// filters. The color is ignored while the memory panel is visible, while the model is loading
    /// a stored color configuration, and when R, G and B all equal the current color. Alpha is not
    /// compared, so a change in alpha alone is dropped.
    /// </summary>
    private void OnColorChanged(System.Windows.Media.Color color)
    {
        if (MemoryArgbBorder.Visibility == Visibility.Visible)
        {
            LogMessage($"内存模式下忽略颜色变化: {color}");
            return;
        }

        var viewModel = DataContext as LightAdjustmentViewModel;
        if (viewModel != null)
        {
            if (viewModel.IsLoadingColorConfiguration)
            {
                LogMessage($"正在加载颜色配置，忽略UI颜色变化事件: RGB({color.R},{color.G},{color.B})");
                return;
            }
            
            var currentColor = viewModel.SelectedColor;
            if (currentColor.R == color.R && currentColor.G == color.G && currentColor.B == color.B)
            {
                LogMessage($"颜色未变化，跳过设置: RGB({color.R},{color.G},{color.B})");
                return;
            }
            
            LogMessage($"Color received in ViewModel: {color} - RGB({color.R},{color.G},{color.B})");
            viewModel.SelectedColor = color;
        }
    }

    /// <summary>
    /// In the mode with index 0, speed is pinned to 1 whatever the bar reports; for example, a drag
    /// to 7 stores 1. Other modes store the raw value.
    /// </summary>
    private void OnSpeedValueChanged(double speed)
    {
        var viewModel = DataContext as LightAdjustmentViewModel;
        if (viewModel != null)
        {
            if (viewModel.CurrentLightingMode == 0)
            {
                viewModel.SelectedSpeed = 1;
                LogMessage($"Speed forced to 1 in SingleColor mode, user input: {speed}");
                return;
            }

            viewModel.SelectedSpeed = speed;
            LogMessage($"Speed received in ViewModel: {speed}");
        }
    }

    private void OnBrightnessValueChanged(double brightness)
    {
        var viewModel = DataContext as LightAdjustmentViewModel;
        if (viewModel != null)
        {
            viewModel.SelectedBrightness = brightness;
            LogMessage($"Brightness received in ViewModel: {brightness}");
        }
    }

    /// <summary>
    /// Pushes a value into SpeedBar inside the main lighting view, forcing 1 in mode 0 as
    /// OnSpeedValueChanged does. When the view or the bar cannot be found yet, it reschedules
    /// itself at Render priority up to 10 times, giving at most 11 attempts before it logs and
    /// gives up. The forced value is carried into the retries.
    /// </summary>
    public void SetSpeedProgressBarValue(double value, int retryCount = 0)
    {
        var viewModel = DataContext as LightAdjustmentViewModel;
        if (viewModel != null && viewModel.CurrentLightingMode == 0)
        {
            value = 1;
            LogMessage($"SetSpeedProgressBarValue forced to 1 in SingleColor mode");
        }

        var lightingModeView = this.FindName("lightingModeView") as LightingModeView;
        if (lightingModeView != null)
        {
            var speedBar = lightingModeView?.FindName("SpeedBar") as SpeedProgressBar;
            if (speedBar != null)
            {
                speedBar.SetValue(value);
                LogMessage($"SetSpeedProgressBarValue: {value}");
            }
            else if (retryCount < 10)
            {
                LogMessage($"SpeedBar not found, retrying... ({retryCount + 1}/{10})");
                Dispatcher.BeginInvoke(() =>
                {
                    SetSpeedProgressBarValue(value, retryCount + 1);
                }, System.Windows.Threading.DispatcherPriority.Render);
            }
            else
            {
                LogMessage($"SpeedBar not found after max retries");
            }
        }
        else if (retryCount < 10)
        {
            LogMessage($"lightingModeView not found, retrying... ({retryCount + 1}/{10})");
            Dispatcher.BeginInvoke(() =>
            {
                SetSpeedProgressBarValue(value, retryCount + 1);
            }, System.Windows.Threading.DispatcherPriority.Render);
        }
        else
        {
            LogMessage($"lightingModeView not found after max retries");
        }
    }

    /// <summary>
    /// Same lookup and retry scheme as SetSpeedProgressBarValue, at most 11 attempts, but for
    /// BrightnessBar and without any mode-dependent override.
    /// </summary>
    public void SetBrightnessProgressBarValue(double value, int retryCount = 0)
    {
        var lightingModeView = this.FindName("lightingModeView") as LightingModeView;
        if (lightingModeView != null)
        {
            var brightnessBar = lightingModeView?.FindName("BrightnessBar") as BrightnessProgressBar;
            if (brightnessBar != null)
            {
                brightnessBar.SetValue(value);
                LogMessage($"SetBrightnessProgressBarValue: {value}");
            }
            else if (retryCount < 10)
            {
                LogMessage($"BrightnessBar not found, retrying... ({retryCount + 1}/{10})");
                Dispatcher.BeginInvoke(() =>
                {
                    SetBrightnessProgressBarValue(value, retryCount + 1);
                }, System.Windows.Threading.DispatcherPriority.Render);
            }
            else
            {
                LogMessage($"BrightnessBar not found after max retries");
            }
        }
        else if (retryCount < 10)
        {
            LogMessage($"lightingModeView not found, retrying... ({retryCount + 1}/{10})");
            Dispatcher.BeginInvoke(() =>
            {
                SetBrightnessProgressBarValue(value, retryCount + 1);
            }, System.Windows.Threading.DispatcherPriority.Render);
        }
        else
        {
            LogMessage($"lightingModeView not found after max retries");
        }
    }

    /// <summary>
    /// The model-to-view path for speed. The mode 0 rule is applied here and again inside
    /// SetSpeedProgressBarValue, which gives the same result.
    /// </summary>
    private void OnSpeedValueUpdated(double value)
    {
        LogMessage($"OnSpeedValueUpdated called with value: {value}");
        var viewModel = DataContext as LightAdjustmentViewModel;
        if (viewModel != null && viewModel.CurrentLightingMode == 0)
        {
            value = 1;
            LogMessage($"OnSpeedValueUpdated forced to 1 in SingleColor mode");
        }
        SetSpeedProgressBarValue(value);
    }

    private void OnBrightnessValueUpdated(double value)
    {
        LogMessage($"OnBrightnessValueUpdated called with value: {value}");
        SetBrightnessProgressBarValue(value);
    }

    /// <summary>
    /// Enables or greys out the main lighting view's controls for a mode index. It needs the view
    /// plus cirThumb, BrightnessBar and SpeedBar; if any is missing it retries at Loaded priority
    /// up to 5 times, 6 attempts in all. Other controls are optional because SetControlEnabled
    /// skips nulls. By index: 0 allows color and brightness; 1 brightness and speed; 2 and 5 speed
    /// only; 3 color and speed; 4, 6, 7 and unknown indices everything; 8 nothing.
    /// </summary>
    public void UpdateControlVisibilityByMode(int modeIndex, int retryCount = 0)
    {
        var lightingModeView = this.FindName("lightingModeView") as LightingModeView;
        if (lightingModeView == null)
        {
            if (retryCount < 5)
            {
                LogMessage($"LightingModeView未找到，重试 {retryCount + 1}/{5}");
                Dispatcher.BeginInvoke(() =>
                {
                    UpdateControlVisibilityByMode(modeIndex, retryCount + 1);
                }, System.Windows.Threading.DispatcherPriority.Loaded);
            }
            else
            {
                LogMessage("LightingModeView未找到，达到最大重试次数");
            }
            return;
        }

        var cirThumb = lightingModeView?.FindName("cirThumb") as CirThumb;
        var slider = lightingModeView?.FindName("transparentSlideblock") as ColorSlider;
        var brightnessSlider = lightingModeView?.FindName("BrightnessBar") as BrightnessProgressBar;
        var speedSlider = lightingModeView?.FindName("SpeedBar") as SpeedProgressBar;
        var colorPreview = lightingModeView?.FindName("ColorPreview") as Label;
        var txtR = lightingModeView?.FindName("txtR") as TextBox;
        var txtG = lightingModeView?.FindName("txtG") as TextBox;
        var txtB = lightingModeView?.FindName("txtB") as TextBox;
        var txtH = lightingModeView?.FindName("txtH") as TextBox;
        var txtS = lightingModeView?.FindName("txtS") as TextBox;
        var txtV = lightingModeView?.FindName("txtV") as TextBox;

        // Only buttons whose style targets exactly Button are treated as color swatches. Buttons
        // with no style, or with a style for another type, are left alone.
        var colorButtons = this.FindVisualChildren<Button>(lightingModeView)
            .Where(b => b.Style?.TargetType == typeof(Button))
            .ToList();

        if (cirThumb == null || brightnessSlider == null || speedSlider == null)
        {
            if (retryCount < 5)
            {
                LogMessage($"关键控件未找到，重试 {retryCount + 1}/{5}");
                Dispatcher.BeginInvoke(() =>
                {
                    UpdateControlVisibilityByMode(modeIndex, retryCount + 1);
                }, System.Windows.Threading.DispatcherPriority.Loaded);
            }
            else
            {
                LogMessage($"关键控件未找到，达到最大重试次数");
            }
            return;
        }

        // The child view's CurrentMode is updated before any control is toggled, and only once all
        // three required controls have been found.
        lightingModeView.CurrentMode = modeIndex;

        switch (modeIndex)
        {
            case 0:
                SetControlEnabled(cirThumb, true);
                SetControlEnabled(slider, true);
                SetControlEnabled(brightnessSlider, true);
                SetControlEnabled(speedSlider, false);
                SetControlEnabled(colorPreview, true);
                SetControlEnabled(txtR, true);
                SetControlEnabled(txtG, true);
                SetControlEnabled(txtB, true);
                SetControlEnabled(txtH, true);
                SetControlEnabled(txtS, true);
                SetControlEnabled(txtV, true);
                SetControlsEnabled(colorButtons, true);
                break;

            case 1:
                SetControlEnabled(cirThumb, false);
                SetControlEnabled(slider, false);
                SetControlEnabled(brightnessSlider, true);
                SetControlEnabled(speedSlider, true);
                SetControlEnabled(colorPreview, false);
                SetControlEnabled(txtR, false);
                SetControlEnabled(txtG, false);
                SetControlEnabled(txtB, false);
                SetControlEnabled(txtH, false);
                SetControlEnabled(txtS, false);
                SetControlEnabled(txtV, false);
                SetControlsEnabled(colorButtons, false);
                break;

            case 2:
                SetControlEnabled(cirThumb, false);
                SetControlEnabled(slider, false);
                SetControlEnabled(brightnessSlider, false);
                SetControlEnabled(speedSlider, true);
                SetControlEnabled(colorPreview, false);
                SetControlEnabled(txtR, false);
                SetControlEnabled(txtG, false);
                SetControlEnabled(txtB, false);
                SetControlEnabled(txtH, false);
                SetControlEnabled(txtS, false);
                SetControlEnabled(txtV, false);
                SetControlsEnabled(colorButtons, false);
                break;

            case 3:
                SetControlEnabled(cirThumb, true);
                SetControlEnabled(slider, true);
                SetControlEnabled(brightnessSlider, false);
                SetControlEnabled(speedSlider, true);
                SetControlEnabled(colorPreview, true);
                SetControlEnabled(txtR, true);
                SetControlEnabled(txtG, true);
                SetControlEnabled(txtB, true);
                SetControlEnabled(txtH, true);
                SetControlEnabled(txtS, true);
                SetControlEnabled(txtV, true);
                SetControlsEnabled(colorButtons, true);
                break;

            case 4:
                SetControlEnabled(cirThumb, true);
                SetControlEnabled(slider, true);
                SetControlEnabled(brightnessSlider, true);
                SetControlEnabled(speedSlider, true);
                SetControlEnabled(colorPreview, true);
                SetControlEnabled(txtR, true);
                SetControlEnabled(txtG, true);
                SetControlEnabled(txtB, true);
                SetControlEnabled(txtH, true);
                SetControlEnabled(txtS, true);
                SetControlEnabled(txtV, true);
                SetControlsEnabled(colorButtons, true);
                break;

            case 5:
                SetControlEnabled(cirThumb, false);
                SetControlEnabled(slider, false);
                SetControlEnabled(brightnessSlider, false);
                SetControlEnabled(speedSlider, true);
                SetControlEnabled(colorPreview, false);
                SetControlEnabled(txtR, false);
                SetControlEnabled(txtG, false);
                SetControlEnabled(txtB, false);
                SetControlEnabled(txtH, false);
                SetControlEnabled(txtS, false);
                SetControlEnabled(txtV, false);
                SetControlsEnabled(colorButtons, false);
                break;

            case 6:
                SetControlEnabled(cirThumb, true);
                SetControlEnabled(slider, true);
                SetControlEnabled(brightnessSlider, true);
                SetControlEnabled(speedSlider, true);
                SetControlEnabled(colorPreview, true);
                SetControlEnabled(txtR, true);
                SetControlEnabled(txtG, true);
                SetControlEnabled(txtB, true);
                SetControlEnabled(txtH, true);
                SetControlEnabled(txtS, true);
                SetControlEnabled(txtV, true);
                SetControlsEnabled(colorButtons, true);
                break;

            case 7:
                SetControlEnabled(cirThumb, true);
                SetControlEnabled(slider, true);
                SetControlEnabled(brightnessSlider, true);
                SetControlEnabled(speedSlider, true);
                SetControlEnabled(colorPreview, true);
                SetControlEnabled(txtR, true);
                SetControlEnabled(txtG, true);
                SetControlEnabled(txtB, true);
                SetControlEnabled(txtH, true);
                SetControlEnabled(txtS, true);
                SetControlEnabled(txtV, true);
                SetControlsEnabled(colorButtons, true);
                break;

            case 8:
                SetControlEnabled(cirThumb, false);
                SetControlEnabled(slider, false);
                SetControlEnabled(brightnessSlider, false);
                SetControlEnabled(speedSlider, false);
                SetControlEnabled(colorPreview, false);
                SetControlEnabled(txtR, false);
                SetControlEnabled(txtG, false);
                SetControlEnabled(txtB, false);
                SetControlEnabled(txtH, false);
                SetControlEnabled(txtS, false);
                SetControlEnabled(txtV, false);
                SetControlsEnabled(colorButtons, false);
                break;

            default:
                SetControlEnabled(cirThumb, true);
                SetControlEnabled(slider, true);
                SetControlEnabled(brightnessSlider, true);
                SetControlEnabled(speedSlider, true);
                SetControlEnabled(colorPreview, true);
                SetControlEnabled(txtR, true);
                SetControlEnabled(txtG, true);
                SetControlEnabled(txtB, true);
                SetControlEnabled(txtH, true);
                SetControlEnabled(txtS, true);
                SetControlEnabled(txtV, true);
                SetControlsEnabled(colorButtons, true);
                break;
        }
    }

    /// <summary>
    /// A disabled control is made both not enabled and not hit-testable, and drawn at half opacity;
    /// enabling restores full opacity. Null controls are skipped, so callers can pass the results
    /// of optional lookups directly.
    /// </summary>
    private void SetControlEnabled(Control? control, bool enabled)
    {
        if (control != null)
        {
            control.IsEnabled = enabled;
            control.IsHitTestVisible = enabled;
            
            if (!enabled)
            {
                control.Opacity = 0.5;
            }
            else
            {
                control.Opacity = 1.0;
            }
        }
    }

    private void SetControlsEnabled(IEnumerable<Control> controls, bool enabled)
    {
        foreach (var control in controls)
        {
            SetControlEnabled(control, enabled);
        }
    }

    /// <summary>
    /// Depth-first, pre-order walk of the visual tree that returns every descendant of type T at
    /// any depth, including matches nested inside other matches; the parent itself is not included.
    /// Only elements already in the visual tree are seen, so controls inside templates that have
    /// not been applied yet are missed.
    /// </summary>
    private List<T> FindVisualChildren<T>(DependencyObject parent) where T : DependencyObject
    {
        var result = new List<T>();

        for (int i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
        {
            var child = VisualTreeHelper.GetChild(parent, i);
            
            if (child is T childAsT)
            {
                result.Add(childAsT);
            }

            result.AddRange(FindVisualChildren<T>(child));
        }

        return result;
    }

    /// <summary>
    /// Takes the mode index from, in order: the view model's CurrentLightingMode, then the stored
    /// lightingModeConfig.LightingItem, then 0. Only the view-model path also sets the graphics
    /// controls, reading the model's _graphicsModeConfig field directly.
    /// </summary>
    private void InitializeControlStates()
    {
        try
        {
            var vm = DataContext as LightAdjustmentViewModel;
            if (vm != null)
            {
                UpdateControlVisibilityByMode(vm.CurrentLightingMode);
                LogMessage($"控件状态初始化完成，模式索引: {vm.CurrentLightingMode}");
                
                UpdateGraphicsControlVisibilityByMode(vm._graphicsModeConfig.SelectedMode);
            }
            else if (lightingModeConfig != null)
            {
                UpdateControlVisibilityByMode(lightingModeConfig.LightingItem);
                LogMessage($"控件状态初始化完成，模式索引: {lightingModeConfig.LightingItem}");
            }
            else
            {
                UpdateControlVisibilityByMode(0);
                LogMessage($"控件状态初始化完成，使用默认模式索引: 0");
            }
        }
        catch (Exception ex)
        {
            LogMessage($"控件状态初始化失败: {ex.Message}");
        }
    }

    /// <summary>
    /// Same retry scheme as the main-view version, up to 5 retries, but keyed by mode name. The
    /// name is first passed through NormalizeMemoryModeName, so English, Chinese and alias names
    /// land on one case. Brightness is enabled only for random flicker. Static allows color only.
    /// Breathing, flashing, chase fade and chase allow color and speed. Spectrum cycle and rainbow
    /// allow speed only. Off and unrecognized names disable everything.
    /// </summary>
    private void UpdateMemoryControlVisibilityByMode(string modeName, int retryCount = 0)
    {
        LogMessage($"UpdateMemoryControlVisibilityByMode调用: {modeName}");
        
        var memoryModeView = this.FindName("MemoryModeView") as MemoryModeView;
        if (memoryModeView == null)
        {
            if (retryCount < 5)
            {
                LogMessage($"MemoryModeView未找到，重试 {retryCount + 1}/{5}");
                Dispatcher.BeginInvoke(() =>
                {
                    UpdateMemoryControlVisibilityByMode(modeName, retryCount + 1);
                }, System.Windows.Threading.DispatcherPriority.Loaded);
            }
            else
            {
                LogMessage("MemoryModeView未找到，达到最大重试次数");
            }
            return;
        }

        var cirThumb = memoryModeView?.FindName("cirThumb") as MemoryCirThumb;
        var slider = memoryModeView?.FindName("transparentSlideblock") as MemoryColorSlider;
        // The memory view uses plain Slider controls, under different names from the main view's
        // progress bars, so these lookups cannot be shared with UpdateControlVisibilityByMode.
        var brightnessSlider = memoryModeView?.FindName("BrightnessProgressSlider") as Slider;
        var speedSlider = memoryModeView?.FindName("SpeedProgressSlider") as Slider;
        var colorPreview = memoryModeView?.FindName("ColorPreview") as Label;
        var txtR = memoryModeView?.FindName("txtR") as TextBox;
        var txtG = memoryModeView?.FindName("txtG") as TextBox;
        var txtB = memoryModeView?.FindName("txtB") as TextBox;
        var txtH = memoryModeView?.FindName("txtH") as TextBox;
        var txtS = memoryModeView?.FindName("txtS") as TextBox;
        var txtV = memoryModeView?.FindName("txtV") as TextBox;

        var colorButtons = this.FindVisualChildren<Button>(memoryModeView)
            .Where(b => b.Style?.TargetType == typeof(Button))
            .ToList();

        LogMessage($"控件查找结果 - cirThumb: {(cirThumb != null ? "找到" : "未找到")}, " +
                   $"brightnessSlider: {(brightnessSlider != null ? "找到" : "未找到")}, " +
                   $"speedSlider: {(speedSlider != null ? "找到" : "未找到")}, " +
                   $"transparentSlideblock: {(slider != null ? "找到" : "未找到")}");

        if (cirThumb == null || brightnessSlider == null || speedSlider == null)
        {
            if (retryCount < 5)
            {
                LogMessage($"内存关键控件未找到，重试 {retryCount + 1}/{5}");
                Dispatcher.BeginInvoke(() =>
                {
                    UpdateMemoryControlVisibilityByMode(modeName, retryCount + 1);
                }, System.Windows.Threading.DispatcherPriority.Loaded);
            }
            else
            {
                LogMessage($"内存关键控件未找到，达到最大重试次数");
            }
            return;
        }

        // Normalizing here lets callers pass a raw device name, a Chinese label or an
        // already-normalized key; all three reach the same case below.
        string normalizedName = NormalizeMemoryModeName(modeName);
        LogMessage($"设置内存模式控件状态(标准化): {normalizedName} (原始: {modeName})");
        
        switch (normalizedName)
        {
            case "off":
                SetControlEnabled(cirThumb, false);
                SetControlEnabled(slider, false);
                SetControlEnabled(brightnessSlider, false);
                SetControlEnabled(speedSlider, false);
                SetControlEnabled(colorPreview, false);
                SetControlEnabled(txtR, false);
                SetControlEnabled(txtG, false);
                SetControlEnabled(txtB, false);
                SetControlEnabled(txtH, false);
                SetControlEnabled(txtS, false);
                SetControlEnabled(txtV, false);
                SetControlsEnabled(colorButtons, false);
                LogMessage($"设置Off模式：所有控件禁用");
                break;

            case "static":
                SetControlEnabled(cirThumb, true);
                SetControlEnabled(slider, true);
                SetControlEnabled(brightnessSlider, false);
                SetControlEnabled(speedSlider, false);
                SetControlEnabled(colorPreview, true);
                SetControlEnabled(txtR, true);
                SetControlEnabled(txtG, true);
                SetControlEnabled(txtB, true);
                SetControlEnabled(txtH, true);
                SetControlEnabled(txtS, true);
                SetControlEnabled(txtV, true);
                SetControlsEnabled(colorButtons, true);
                LogMessage($"设置Static模式：颜色/明度可调，亮度/速度禁用 - 亮度滑块IsEnabled={brightnessSlider?.IsEnabled}, 速度滑块IsEnabled={speedSlider?.IsEnabled}");
                break;

            case "breathing":
                SetControlEnabled(cirThumb, true);
                SetControlEnabled(slider, true);
                SetControlEnabled(brightnessSlider, false);
                SetControlEnabled(speedSlider, true);
                SetControlEnabled(colorPreview, true);
                SetControlEnabled(txtR, true);
                SetControlEnabled(txtG, true);
                SetControlEnabled(txtB, true);
                SetControlEnabled(txtH, true);
                SetControlEnabled(txtS, true);
                SetControlEnabled(txtV, true);
                SetControlsEnabled(colorButtons, true);
                LogMessage($"设置Breathing模式：颜色/明度/速度可调，亮度禁用");
                break;

            case "flashing":
                SetControlEnabled(cirThumb, true);
                SetControlEnabled(slider, true);
                SetControlEnabled(brightnessSlider, false);
                SetControlEnabled(speedSlider, true);
                SetControlEnabled(colorPreview, true);
                SetControlEnabled(txtR, true);
                SetControlEnabled(txtG, true);
                SetControlEnabled(txtB, true);
                SetControlEnabled(txtH, true);
                SetControlEnabled(txtS, true);
                SetControlEnabled(txtV, true);
                SetControlsEnabled(colorButtons, true);
                LogMessage($"设置Flashing模式：颜色/明度/速度可调，亮度禁用");
                break;

            case "spectrum cycle":
                SetControlEnabled(cirThumb, false);
                SetControlEnabled(slider, false);
                SetControlEnabled(brightnessSlider, false);
                SetControlEnabled(speedSlider, true);
                SetControlEnabled(colorPreview, false);
                SetControlEnabled(txtR, false);
                SetControlEnabled(txtG, false);
                SetControlEnabled(txtB, false);
                SetControlEnabled(txtH, false);
                SetControlEnabled(txtS, false);
                SetControlEnabled(txtV, false);
                SetControlsEnabled(colorButtons, false);
                LogMessage($"设置Spectrum Cycle模式：速度可调，颜色/明度/亮度禁用");
                break;

            case "rainbow":
                SetControlEnabled(cirThumb, false);
                SetControlEnabled(slider, false);
                SetControlEnabled(brightnessSlider, false);
                SetControlEnabled(speedSlider, true);
                SetControlEnabled(colorPreview, false);
                SetControlEnabled(txtR, false);
                SetControlEnabled(txtG, false);
                SetControlEnabled(txtB, false);
                SetControlEnabled(txtH, false);
                SetControlEnabled(txtS, false);
                SetControlEnabled(txtV, false);
                SetControlsEnabled(colorButtons, false);
                LogMessage($"设置Rainbow模式：速度可调，颜色/明度/亮度禁用");
                break;

            case "chase fade":
                SetControlEnabled(cirThumb, true);
                SetControlEnabled(slider, true);
                SetControlEnabled(brightnessSlider, false);
                SetControlEnabled(speedSlider, true);
                SetControlEnabled(colorPreview, true);
                SetControlEnabled(txtR, true);
                SetControlEnabled(txtG, true);
                SetControlEnabled(txtB, true);
                SetControlEnabled(txtH, true);
                SetControlEnabled(txtS, true);
                SetControlEnabled(txtV, true);
                SetControlsEnabled(colorButtons, true);
                LogMessage($"设置Chase Fade模式：颜色/明度/速度可调，亮度禁用");
                break;

            case "chase":
                SetControlEnabled(cirThumb, true);
                SetControlEnabled(slider, true);
                SetControlEnabled(brightnessSlider, false);
                SetControlEnabled(speedSlider, true);
                SetControlEnabled(colorPreview, true);
                SetControlEnabled(txtR, true);
                SetControlEnabled(txtG, true);
                SetControlEnabled(txtB, true);
                SetControlEnabled(txtH, true);
                SetControlEnabled(txtS, true);
                SetControlEnabled(txtV, true);
                SetControlsEnabled(colorButtons, true);
                LogMessage($"设置Chase模式：颜色/明度/速度可调，亮度禁用");
                break;

            case "random flicker":
                SetControlEnabled(cirThumb, true);
                SetControlEnabled(slider, true);
                SetControlEnabled(brightnessSlider, true);
                SetControlEnabled(speedSlider, true);
                SetControlEnabled(colorPreview, true);
                SetControlEnabled(txtR, true);
                SetControlEnabled(txtG, true);
                SetControlEnabled(txtB, true);
                SetControlEnabled(txtH, true);
                SetControlEnabled(txtS, true);
                SetControlEnabled(txtV, true);
                SetControlsEnabled(colorButtons, true);
                LogMessage($"设置Random Flicker模式：所有控件启用");
                break;

            default:
                SetControlEnabled(cirThumb, false);
                SetControlEnabled(slider, false);
                SetControlEnabled(brightnessSlider, false);
                SetControlEnabled(speedSlider, false);
                SetControlEnabled(colorPreview, false);
                SetControlEnabled(txtR, false);
                SetControlEnabled(txtG, false);
                SetControlEnabled(txtB, false);
                SetControlEnabled(txtH, false);
                SetControlEnabled(txtS, false);
                SetControlEnabled(txtV, false);
                SetControlsEnabled(colorButtons, false);
                LogMessage($"设置未知模式 {modeName}：所有控件禁用");
                break;
        }
        
    }

    /// <summary>
    /// Reduces any mode label to one lower-case English name used by switches and comparisons.
    /// Empty or whitespace input means "off". Chinese labels are mapped first, then English
    /// aliases; for example, "  Twinkle " becomes "twinkle" and then "flashing", and "Spectrum"
    /// becomes "spectrum cycle". Anything else is returned trimmed and lower-cased, which the
    /// memory control switch treats as unknown.
    /// </summary>
    private string NormalizeMemoryModeName(string name)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            return "off";
        }

        string normalized = name.Trim().ToLowerInvariant();
        
        switch (normalized)
        {
            case "关闭": return "off";
            case "单色": return "static";
            case "呼吸": return "breathing";
            case "闪烁": return "flashing";
            case "频谱周期": return "spectrum cycle";
            case "彩虹": return "rainbow";
            case "追逐混淆": return "chase fade";
            case "追逐": return "chase";
            case "随机闪烁": return "random flicker";
        }
        
        if (normalized == "off") return "off";
        if (normalized == "static" || normalized == "single color" || normalized == "singlecolour") return "static";
        if (normalized == "breathing" || normalized == "breath") return "breathing";
        if (normalized == "flashing" || normalized == "twinkle" || normalized == "twinkling") return "flashing";
        if (normalized == "spectrum cycle" || normalized == "spectrum" || normalized == "spectrumcycle") return "spectrum cycle";
        if (normalized == "rainbow") return "rainbow";
        if (normalized == "chase fade" || normalized == "chasing fade") return "chase fade";
        if (normalized == "chase" || normalized == "chasing") return "chase";
        if (normalized == "random flicker" || normalized == "random") return "random flicker";
        
        return normalized;
    }

    /// <summary>
    /// Stores a new memory color into each affected device's config through GetMemoryModeConfig and
    /// SaveMemoryModeConfig, without touching the hardware. Unified control updates every option
    /// with a non-negative DeviceId; otherwise only checked options are updated. A null DataContext
    /// returns at the null check, while a DataContext of another type makes the direct cast throw,
    /// and the catch logs it.
    /// </summary>
    private void OnMemoryColorChanged(Color color)
    {
        try
        {
            var viewModel = (LightAdjustmentViewModel)DataContext;
            if (viewModel?.MemoryOptions == null) return;

            LogMessage($"内存颜色变化: RGB({color.R},{color.G},{color.B}) (仅更新UI，等待应用)");

            if (viewModel.IsUnifiedControl)
            {
                foreach (var memoryOption in viewModel.MemoryOptions)
                {
                    if (memoryOption.DeviceId >= 0)
                    {
                        var config = viewModel.GetMemoryModeConfig(memoryOption.DeviceId);
                        config.ColorR = color.R;
                        config.ColorG = color.G;
                        config.ColorB = color.B;
                        viewModel.SaveMemoryModeConfig(memoryOption.DeviceId, config);
                    }
                }
                LogMessage("统一设置：所有内存设备颜色配置已更新");
            }
            else
            {
                var checkedMemoryOptions = viewModel.MemoryOptions?.Where(m => m.IsChecked).ToList();
                if (checkedMemoryOptions != null)
                {
                    foreach (var memoryOption in checkedMemoryOptions)
                    {
                        if (memoryOption.DeviceId >= 0)
                        {
                            var config = viewModel.GetMemoryModeConfig(memoryOption.DeviceId);
                            config.ColorR = color.R;
                            config.ColorG = color.G;
                            config.ColorB = color.B;
                            viewModel.SaveMemoryModeConfig(memoryOption.DeviceId, config);
                        }
                    }
                    LogMessage($"分别设置：{checkedMemoryOptions.Count}个内存设备颜色配置已更新");
                }
            }
        }
        catch (Exception ex)
        {
            LogMessage($"内存颜色配置更新失败: {ex.Message}");
        }
    }

    /// <summary>
    /// Same device selection and save path as OnMemoryColorChanged, applied to speed.
    /// </summary>
    private void OnMemorySpeedChanged(double speed)
    {
        try
        {
            var viewModel = (LightAdjustmentViewModel)DataContext;
            if (viewModel?.MemoryOptions == null) return;

            LogMessage($"内存速度变化: {speed} (仅更新UI，等待应用)");

            // The slider value is divided by 2.5, clamped to 0 to 4, then truncated. For example,
            // 7 gives 2.8 and then 2; 10 gives 4; 12 gives 4.8, clamped to 4; a negative value
            // gives 0.
            int speedLevel = (int)Math.Max(0, Math.Min(4, speed / 2.5));
            
            if (viewModel.IsUnifiedControl)
            {
                foreach (var memoryOption in viewModel.MemoryOptions)
                {
                    if (memoryOption.DeviceId >= 0)
                    {
                        var config = viewModel.GetMemoryModeConfig(memoryOption.DeviceId);
                        config.Speed = speedLevel;
                        viewModel.SaveMemoryModeConfig(memoryOption.DeviceId, config);
                    }
                }
                LogMessage($"统一设置：所有内存设备速度配置已更新为 {speedLevel}");
            }
            else
            {
                var checkedMemoryOptions = viewModel.MemoryOptions?.Where(m => m.IsChecked).ToList();
                if (checkedMemoryOptions != null)
                {
                    foreach (var memoryOption in checkedMemoryOptions)
                    {
                        if (memoryOption.DeviceId >= 0)
                        {
                            var config = viewModel.GetMemoryModeConfig(memoryOption.DeviceId);
                            config.Speed = speedLevel;
                            viewModel.SaveMemoryModeConfig(memoryOption.DeviceId, config);
                        }
                    }
                    LogMessage($"分别设置：{checkedMemoryOptions.Count}个内存设备速度配置已更新为 {speedLevel}");
                }
            }
        }
        catch (Exception ex)
        {
            LogMessage($"内存速度配置更新失败: {ex.Message}");
        }
    }

    /// <summary>
    /// Memory brightness changes are only logged; no config is written.
    /// </summary>
    private async void OnMemoryBrightnessChanged(double brightness)
    {
        LogMessage($"内存模式不支持亮度调节，忽略亮度变化: {brightness}");
    }

    /// <summary>
    /// Writes the color into the ModeConfig object of each checked graphics device, then saves the
    /// first checked device's config under the selected effect key. With no selected effect, the
    /// in-memory configs still change but nothing is saved.
    /// </summary>
    private void OnGraphicsColorChanged(Color color)
    {
        try
        {
            var viewModel = (LightAdjustmentViewModel)DataContext;
            if (viewModel?.GraphicsOptions == null) return;

            LogMessage($"显卡颜色变化: RGB({color.R},{color.G},{color.B}) (仅更新UI，等待应用)");

            var selectedGraphicsDevices = viewModel.GraphicsOptions?.Where(g => g.IsChecked).ToList();
            if (selectedGraphicsDevices != null && selectedGraphicsDevices.Any())
            {
                foreach (var graphicsDevice in selectedGraphicsDevices)
                {
                    var modeConfig = graphicsDevice.ModeConfig;
                    modeConfig.ColorR = color.R;
                    modeConfig.ColorG = color.G;
                    modeConfig.ColorB = color.B;
                }

                var selectedEffect = viewModel.GraphicsLEDEffects?.FirstOrDefault(e => e.IsSelected);
                if (selectedEffect != null)
                {
                    // First() cannot throw here, because the Any() check above guarantees at least
                    // one checked device.
                    viewModel.SaveGraphicsModeConfig(selectedEffect.EffectKey, selectedGraphicsDevices.First().ModeConfig);
                }

                LogMessage($"显卡颜色配置已更新: RGB({color.R},{color.G},{color.B})，点击应用按钮生效");
            }
        }
        catch (Exception ex)
        {
            LogMessage($"显卡颜色变化处理失败: {ex.Message}");
        }
    }

    private void OnGraphicsSpeedChanged(double speed)
    {
        try
        {
            var viewModel = (LightAdjustmentViewModel)DataContext;
            if (viewModel?.GraphicsOptions == null) return;

            // Speed is clamped to 1 to 10, then truncated: 0.4 gives 1, 7.9 gives 7, and 15 gives
            // 10.
            int speedLevel = (int)Math.Max(1, Math.Min(10, speed));
            LogMessage($"显卡速度变化: {speedLevel} (仅更新UI，等待应用)");

            var selectedGraphicsDevices = viewModel.GraphicsOptions?.Where(g => g.IsChecked).ToList();
            if (selectedGraphicsDevices != null && selectedGraphicsDevices.Any())
            {
                foreach (var graphicsDevice in selectedGraphicsDevices)
                {
                    var modeConfig = graphicsDevice.ModeConfig;
                    modeConfig.Speed = speedLevel;
                }

                var selectedEffect = viewModel.GraphicsLEDEffects?.FirstOrDefault(e => e.IsSelected);
                if (selectedEffect != null)
                {
                    viewModel.SaveGraphicsModeConfig(selectedEffect.EffectKey, selectedGraphicsDevices.First().ModeConfig);
                }

                LogMessage($"显卡速度配置已更新: {speedLevel}，点击应用按钮生效");
            }
        }
        catch (Exception ex)
        {
            LogMessage($"显卡速度变化处理失败: {ex.Message}");
        }
    }

    /// <summary>
    /// Brightness is clamped and truncated to 1 to 10 the same way as speed, so 3.7 gives 3, and is
    /// written into each checked device's ModeConfig. Only those ModeConfig objects change; this
    /// handler makes no SaveGraphicsModeConfig call.
    /// </summary>
    private void OnGraphicsBrightnessChanged(double brightness)
    {
        try
        {
            var viewModel = (LightAdjustmentViewModel)DataContext;
            if (viewModel?.GraphicsOptions == null) return;

            int brightnessLevel = (int)Math.Max(1, Math.Min(10, brightness));
            LogMessage($"显卡亮度变化: {brightnessLevel} (仅更新UI，等待应用)");

            var selectedGraphicsDevices = viewModel.GraphicsOptions?.Where(g => g.IsChecked).ToList();
            if (selectedGraphicsDevices != null && selectedGraphicsDevices.Any())
            {
                foreach (var graphicsDevice in selectedGraphicsDevices)
                {
                    var modeConfig = graphicsDevice.ModeConfig;
                    modeConfig.Brightness = brightnessLevel;
                }
                LogMessage($"显卡亮度配置已更新: {brightnessLevel}，点击应用按钮生效");
            }
        }
        catch (Exception ex)
        {
            LogMessage($"显卡亮度变化处理失败: {ex.Message}");
        }
    }

    private void DeviceMainBoardGrid_RequestBringIntoView(object sender, RequestBringIntoViewEventArgs e)
    {
        // Marking the request handled stops it from bubbling up to an enclosing ScrollViewer, so
        // focusing or clicking an element inside the grid does not scroll the surrounding area.
        e.Handled = true;
    }

    /// <summary>
    /// On the three checkbox-based board kinds, the click is left to data binding. On other boards,
    /// it reapplies control states for CurrentLightingMode and marks only the LEDEffects entry at
    /// that index as selected; for example, mode 3 selects the fourth entry, and an index outside
    /// the list leaves none selected. The guard flag is reset in finally.
    /// </summary>
    private void InterfaceRadioButton_Click(object sender, RoutedEventArgs e)
    {
        if (_isProcessingInterfaceClick)
        {
            return;
        }

        _isProcessingInterfaceClick = true;

        try
        {
            var viewModel = DataContext as LightAdjustmentViewModel;
            if (viewModel != null)
            {
                if (viewModel.IsX870EMotherboard || viewModel.IsX870AMotherboard || viewModel.IsMA07Motherboard)
                {
                    LogMessage("X870E/X870A主板复选框变化已通过数据绑定处理");
                }
                else
                {
                    UpdateControlVisibilityByMode(viewModel.CurrentLightingMode);
                    var newModeIndex = viewModel.CurrentLightingMode;
                    for (int i = 0; i < viewModel.LEDEffects.Count; i++)
                    {
                        viewModel.LEDEffects[i].IsSelected = (i == newModeIndex);
                    }
                }
            }
        }
        catch (Exception ex)
        {
            LogMessage($"InterfaceRadioButton_Click异常: {ex.Message}");
        }
        finally
        {
            _isProcessingInterfaceClick = false;
        }
    }

    private void MemoryRadioButton_Click(object sender, RoutedEventArgs e)
    {
        // Logs the call and does nothing else.
        LogMessage("MemoryRadioButton_Click: 已废弃，忽略调用");
    }

    /// <summary>
    /// With a model present, the isVisible argument is ignored and the layout comes entirely from
    /// SyncPanelWithSelectedSource. Only without a model does the argument set the mainboard border
    /// and mode container directly.
    /// </summary>
    public void UpdateMainBoardArgbBorderVisibility(bool isVisible)
    {
        var viewModel = DataContext as LightAdjustmentViewModel;
        if (viewModel != null)
        {
            SyncPanelWithSelectedSource(viewModel);
            LogMessage($"UpdateMainBoardArgbBorderVisibility({isVisible}): 已转由SyncPanelWithSelectedSource统一处理");
        }
        else
        {
            if (MainBoardArgbBorder != null)
                MainBoardArgbBorder.Visibility = isVisible ? Visibility.Visible : Visibility.Collapsed;
            if (ModeContainer != null)
                ModeContainer.Visibility = isVisible ? Visibility.Visible : Visibility.Collapsed;
            LogMessage($"UpdateMainBoardArgbBorderVisibility({isVisible}): ViewModel为null，直接设置可见性");
        }
    }

    public void UpdateGradientContainerVisibility(bool isVisible)
    {
        // Does nothing when GradientContainer is null, and it does not touch any other panel.
        if (GradientContainer != null)
        {
            GradientContainer.Visibility = isVisible ? Visibility.Visible : Visibility.Collapsed;
            LogMessage($"更新GradientContainer可见性: {isVisible}");
        }
    }

    private void UpdateMemoryEffectParameters(MemoryLEDEffectItem effect)
    {
        // Only logs the effect name; no parameters are changed.
        LogMessage($"内存效果参数更新（临时禁用）: {effect.DisplayName}");
    }

    private void InitializeMemoryModeViewEvents()
    {
        // Only logs; no events are attached here, since memory view events are wired in
        // InitializeEventHandlers.
        LogMessage($"MemoryModeView事件初始化（临时禁用）");
    }

    /// <summary>
    /// Checks every memory option while the model's private _isUpdatingMemoryCheckboxes flag,
    /// reached by reflection, is set. Handlers that read the flag, including
    /// UpdateMemorySelectAllState and this one, skip while the loop runs. If the flag is already
    /// set, the event is treated as an echo of a batch update and ignored. The flag is cleared in
    /// finally, and the panels are resynced afterwards.
    /// </summary>
    private void MemorySelectAll_Checked(object sender, RoutedEventArgs e)
    {
        try
        {
            var viewModel = DataContext as LightAdjustmentViewModel;
            if (viewModel?.MemoryOptions != null)
            {
                var updateField = viewModel.GetType().GetField("_isUpdatingMemoryCheckboxes", 
                    System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
                // The unboxing cast expects the field to hold a bool; a field of any other type
                // would throw, and the catch below would log it.
                if (updateField != null && (bool)updateField.GetValue(viewModel)!)
                {
                    LogMessage("内存全选：已在批量更新中，跳过Checked事件");
                    return;
                }
                
                // Recording Memory as the last operated type happens before the batch loop, so the
                // model already knows the source when the checked options raise their change
                // notifications.
                viewModel.LastOperationDevice = LightAdjustmentViewModel.LastOperationDeviceType.Memory;
                LogMessage("内存全选：设置LastOperationDevice为Memory");
                
                LogMessage("内存全选：选中所有内存设备");
                
                // If the field cannot be found by name, updateField is null and the loop runs
                // without the batch flag.
                if (updateField != null)
                {
                    updateField.SetValue(viewModel, true);
                    LogMessage("设置批量更新标志为true");
                }
                try
                {
                    foreach (var option in viewModel.MemoryOptions)
                    {
                        option.IsChecked = true;
                    }
                    viewModel.IsMemorySelectAll = true;
                    LogMessage("手动设置IsMemorySelectAll为true");
                }
                finally
                {
                    if (updateField != null)
                    {
                        updateField.SetValue(viewModel, false);
                        LogMessage("设置批量更新标志为false");
                    }
                }
                
                SyncPanelWithSelectedSource(viewModel);
            }
        }
        catch (Exception ex)
        {
            LogMessage($"内存全选失败: {ex.Message}");
        }
    }

    /// <summary>
    /// Mirror of MemorySelectAll_Checked: unchecks every memory option and clears IsMemorySelectAll
    /// under the same reflected flag, then resyncs the panels.
    /// </summary>
    private void MemorySelectAll_Unchecked(object sender, RoutedEventArgs e)
    {
        try
        {
            var viewModel = DataContext as LightAdjustmentViewModel;
            if (viewModel?.MemoryOptions != null)
            {
                var updateField = viewModel.GetType().GetField("_isUpdatingMemoryCheckboxes", 
                    System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
                if (updateField != null && (bool)updateField.GetValue(viewModel)!)
                {
                    LogMessage("内存取消全选：已在批量更新中，跳过Unchecked事件");
                    return;
                }
                
                viewModel.LastOperationDevice = LightAdjustmentViewModel.LastOperationDeviceType.Memory;
                LogMessage("内存取消全选：设置LastOperationDevice为Memory");
                
                LogMessage("内存全选：取消选中所有内存设备");
                
                if (updateField != null)
                {
                    updateField.SetValue(viewModel, true);
                    LogMessage("设置批量更新标志为true");
                }
                try
                {
                    foreach (var option in viewModel.MemoryOptions)
                    {
                        option.IsChecked = false;
                    }
                    viewModel.IsMemorySelectAll = false;
                    LogMessage("手动设置IsMemorySelectAll为false");
                }
                finally
                {
                    // 清除标志
                    if (updateField != null)
                    {
                        updateField.SetValue(viewModel, false);
                        LogMessage("设置批量更新标志为false");
                    }
                }
                
                SyncPanelWithSelectedSource(viewModel);
            }
        }
        catch (Exception ex)
        {
            LogMessage($"内存取消全选失败: {ex.Message}");
        }
    }

    /// <summary>
    /// Marks the item checked, records Memory as the last operated device type, and resyncs the
    /// panels before the effects load, so the memory panel is already visible while its list fills.
    /// Finally, the select-all box is recalculated.
    /// </summary>
    private void MemoryDeviceCheckBox_Checked(object sender, RoutedEventArgs e)
    {
        try
        {
            var checkBox = sender as System.Windows.Controls.Primitives.ToggleButton;
            var memoryItem = checkBox?.DataContext as MemoryItem;
            if (memoryItem != null)
            {
                LogMessage($"内存设备复选框选中: {memoryItem.Name}");
                memoryItem.IsChecked = true;
                
                var viewModel = DataContext as LightAdjustmentViewModel;
                if (viewModel != null)
                {
                    viewModel.LastOperationDevice = LightAdjustmentViewModel.LastOperationDeviceType.Memory;
                    LogMessage("内存设备勾选：设置LastOperationDevice为Memory");
                    
                    LogMessage("内存设备勾选：通知同步面板状态");
                    
                    SyncPanelWithSelectedSource(viewModel);
                }
                
                // The load runs on a thread-pool task whose result is discarded, so this handler
                // returns without waiting. Failures are logged inside LoadMemoryEffectsAsync.
                _ = Task.Run(async () =>
                {
                    await LoadMemoryEffectsAsync(memoryItem);
                    LogMessage($"内存设备 {memoryItem.Name} 的模式列表已加载");
                });
                
                UpdateMemorySelectAllState();
            }
        }
        catch (Exception ex)
        {
            LogMessage($"内存设备复选框选中失败: {ex.Message}");
        }
    }

    /// <summary>
    /// Same as the checked handler, but clears IsChecked and does not load effects.
    /// </summary>
    private void MemoryDeviceCheckBox_Unchecked(object sender, RoutedEventArgs e)
    {
        try
        {
            var checkBox = sender as System.Windows.Controls.Primitives.ToggleButton;
            var memoryItem = checkBox?.DataContext as MemoryItem;
            if (memoryItem != null)
            {
                LogMessage($"内存设备复选框取消选中: {memoryItem.Name}");
                memoryItem.IsChecked = false;
                
                var viewModel = DataContext as LightAdjustmentViewModel;
                if (viewModel != null)
                {
                    viewModel.LastOperationDevice = LightAdjustmentViewModel.LastOperationDeviceType.Memory;
                    LogMessage("内存设备取消勾选：设置LastOperationDevice为Memory");
                    
                    SyncPanelWithSelectedSource(viewModel);
                }
                
                UpdateMemorySelectAllState();
            }
        }
        catch (Exception ex)
        {
            LogMessage($"内存设备复选框取消选中失败: {ex.Message}");
        }
    }

    /// <summary>
    /// Recomputes IsMemorySelectAll as "every option checked and at least one option exists": 3 of
    /// 3 gives true, 2 of 3 gives false, and 0 of 0 gives false. The property is written only when
    /// the value differs, and the whole check is skipped during a batch update, so a half-finished
    /// loop cannot flip the select-all box.
    /// </summary>
    private void UpdateMemorySelectAllState()
    {
        try
        {
            var viewModel = DataContext as LightAdjustmentViewModel;
            if (viewModel?.MemoryOptions != null)
            {
                var updateField = viewModel.GetType().GetField("_isUpdatingMemoryCheckboxes", 
                    System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
                if (updateField != null && (bool)updateField.GetValue(viewModel)!)
                {
                    LogMessage("内存全选状态更新：已在批量更新中，跳过状态更新");
                    return;
                }
                
                var totalCount = viewModel.MemoryOptions.Count;
                var selectedCount = viewModel.MemoryOptions.Count(m => m.IsChecked);
                
                var isAllSelected = selectedCount == totalCount && totalCount > 0;
                if (viewModel.IsMemorySelectAll != isAllSelected)
                {
                    viewModel.IsMemorySelectAll = isAllSelected;
                    LogMessage($"更新内存全选状态: {selectedCount}/{totalCount}, IsMemorySelectAll={viewModel.IsMemorySelectAll}");
                }
            }
        }
        catch (Exception ex)
        {
            LogMessage($"更新内存全选状态失败: {ex.Message}");
        }
    }

    /// <summary>
    /// Converts a display name into an index and an English name, and stores both in each affected
    /// device's config, using the same device selection rule as the other memory handlers. For
    /// example, "呼吸" gives index 2 and the name "Breathing". In separate-control mode with nothing
    /// checked, nothing is saved.
    /// </summary>
    private void SaveMemoryModeToConfig(LightAdjustmentViewModel viewModel, string selectedModeDisplayName)
    {
        try
        {
            int modeIndex = GetMemoryModeIndex(selectedModeDisplayName);
            string modeName = MapChineseToModeName(selectedModeDisplayName);
            
            if (viewModel.IsUnifiedControl)
            {
                foreach (var memoryOption in viewModel.MemoryOptions)
                {
                    if (memoryOption.DeviceId >= 0)
                    {
                        var config = viewModel.GetMemoryModeConfig(memoryOption.DeviceId);
                        config.SelectedModeIndex = modeIndex;
                        config.SelectedModeName = modeName;
                        viewModel.SaveMemoryModeConfig(memoryOption.DeviceId, config);
                    }
                }
                LogMessage($"统一设置：所有内存设备模式配置已保存 - 索引:{modeIndex}, 模式:{modeName}");
            }
            else
            {
                var checkedMemoryOptions = viewModel.MemoryOptions?.Where(m => m.IsChecked).ToList();
                if (checkedMemoryOptions != null && checkedMemoryOptions.Any())
                {
                    foreach (var memoryOption in checkedMemoryOptions)
                    {
                        if (memoryOption.DeviceId >= 0)
                        {
                            var config = viewModel.GetMemoryModeConfig(memoryOption.DeviceId);
                            config.SelectedModeIndex = modeIndex;
                            config.SelectedModeName = modeName;
                            viewModel.SaveMemoryModeConfig(memoryOption.DeviceId, config);
                        }
                    }
                    LogMessage($"分别设置：{checkedMemoryOptions.Count}个内存设备模式配置已保存 - 索引:{modeIndex}, 模式:{modeName}");
                }
            }
        }
        catch (Exception ex)
        {
            LogMessage($"保存内存模式配置失败: {ex.Message}");
        }
    }

    /// <summary>
    /// Chinese labels become English, are then normalized, and are finally mapped to a fixed index
    /// from 0 to 8; unknown names fall back to 1, the static index. An empty name normalizes to
    /// "off" and gives 0. "Twinkle" becomes "flashing" and gives 3.
    /// </summary>
    private int GetMemoryModeIndex(string modeDisplayName)
    {
        string modeName = MapChineseToModeName(modeDisplayName);
        var normalizedName = NormalizeMemoryModeName(modeName).ToLower();
        return normalizedName switch
        {
            "off" => 0,
            "static" => 1,
            "breathing" => 2,
            "flashing" => 3,
            "spectrum cycle" => 4,
            "rainbow" => 5,
            "chase fade" => 6,
            "chase" => 7,
            "random flicker" => 8,
            _ => 1
        };
    }

    /// <summary>
    /// Graphics counterpart of MemorySelectAll_Checked, using the model's
    /// _isUpdatingGraphicsCheckboxes flag: it checks every graphics option, sets
    /// IsGraphicsSelectAll, and resyncs the panels.
    /// </summary>
    private void GraphicsSelectAll_Checked(object sender, RoutedEventArgs e)
    {
        try
        {
            var viewModel = DataContext as LightAdjustmentViewModel;
            if (viewModel?.GraphicsOptions != null)
            {
                var updateField = viewModel.GetType().GetField("_isUpdatingGraphicsCheckboxes", 
                    System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
                if (updateField != null && (bool)updateField.GetValue(viewModel)!)
                {
                    LogMessage("显卡全选：已在批量更新中，跳过Checked事件");
                    return;
                }
                
                viewModel.LastOperationDevice = LightAdjustmentViewModel.LastOperationDeviceType.Graphics;
                LogMessage("显卡全选：设置LastOperationDevice为Graphics");
                
                LogMessage("显卡全选：选中所有显卡设备");
                
                if (updateField != null)
                {
                    updateField.SetValue(viewModel, true);
                    LogMessage("设置批量更新标志为true");
                }
                try
                {
                    foreach (var option in viewModel.GraphicsOptions)
                    {
                        option.IsChecked = true;
                    }
                    viewModel.IsGraphicsSelectAll = true;
                    LogMessage("手动设置IsGraphicsSelectAll为true");
                }
                finally
                {
                    if (updateField != null)
                    {
                        updateField.SetValue(viewModel, false);
                        LogMessage("设置批量更新标志为false");
                    }
                }
                
                SyncPanelWithSelectedSource(viewModel);
            }
        }
        catch (Exception ex)
        {
            LogMessage($"显卡全选失败: {ex.Message}");
        }
    }

    /// <summary>
    /// Mirror of GraphicsSelectAll_Checked: unchecks every graphics option and clears
    /// IsGraphicsSelectAll under the same reflected flag, then resyncs the panels.
    /// </summary>
    private void GraphicsSelectAll_Unchecked(object sender, RoutedEventArgs e)
    {
        try
        {
            var viewModel = DataContext as LightAdjustmentViewModel;
            if (viewModel?.GraphicsOptions != null)
            {
                var updateField = viewModel.GetType().GetField("_isUpdatingGraphicsCheckboxes", 
                    System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
                if (updateField != null && (bool)updateField.GetValue(viewModel)!)
                {
                    LogMessage("显卡取消全选：已在批量更新中，跳过Unchecked事件");
                    return;
                }
                
                viewModel.LastOperationDevice = LightAdjustmentViewModel.LastOperationDeviceType.Graphics;
                LogMessage("显卡取消全选：设置LastOperationDevice为Graphics");
                
                LogMessage("显卡全选：取消选中所有显卡设备");
                
                if (updateField != null)
                {
                    updateField.SetValue(viewModel, true);
                    LogMessage("设置批量更新标志为true");
                }
                try
                {
                    foreach (var option in viewModel.GraphicsOptions)
                    {
                        option.IsChecked = false;
                    }
                    viewModel.IsGraphicsSelectAll = false;
                    LogMessage("手动设置IsGraphicsSelectAll为false");
                }
                finally
                {
                    if (updateField != null)
                    {
                        updateField.SetValue(viewModel, false);
                        LogMessage("设置批量更新标志为false");
                    }
                }
                
                SyncPanelWithSelectedSource(viewModel);
            }
        }
        catch (Exception ex)
        {
            LogMessage($"显卡取消全选失败: {ex.Message}");
        }
    }

    /// <summary>
    /// Turns on all three per-type select-all flags while the model's _isUpdatingAllDevicesCheckbox
    /// flag is set. Only those flags are written here; individual options are not touched, and no
    /// panel resync is called.
    /// </summary>
    private void AllDevicesSelectAll_Checked(object sender, RoutedEventArgs e)
    {
        try
        {
            var viewModel = DataContext as LightAdjustmentViewModel;
            if (viewModel != null)
            {
                var updateField = viewModel.GetType().GetField("_isUpdatingAllDevicesCheckbox", 
                    System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
                if (updateField != null && (bool)updateField.GetValue(viewModel)!)
                {
                    LogMessage("所有设备全选：已在批量更新中，跳过Checked事件");
                    return;
                }
                
                LogMessage("所有设备全选：选中所有设备类型和设备");
                
                if (updateField != null)
                {
                    updateField.SetValue(viewModel, true);
                    LogMessage("设置批量更新标志为true");
                }
                try
                {
                    viewModel.IsMainboardSelectAll = true;
                    viewModel.IsMemorySelectAll = true;
                    viewModel.IsGraphicsSelectAll = true;
                    LogMessage("所有设备全选：已同步所有设备类型全选状态");
                }
                finally
                {
                    if (updateField != null)
                    {
                        updateField.SetValue(viewModel, false);
                        LogMessage("设置批量更新标志为false");
                    }
                }
                
                LogMessage("所有设备全选：选中完成");
            }
        }
        catch (Exception ex)
        {
            LogMessage($"所有设备全选选中失败: {ex.Message}");
        }
    }

    /// <summary>
    /// Mirror of AllDevicesSelectAll_Checked: turns off all three per-type select-all flags under
    /// the same reflected flag.
    /// </summary>
    private void AllDevicesSelectAll_Unchecked(object sender, RoutedEventArgs e)
    {
        try
        {
            var viewModel = DataContext as LightAdjustmentViewModel;
            if (viewModel != null)
            {
                var updateField = viewModel.GetType().GetField("_isUpdatingAllDevicesCheckbox", 
                    System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
                if (updateField != null && (bool)updateField.GetValue(viewModel)!)
                {
                    LogMessage("所有设备全选：已在批量更新中，跳过Unchecked事件");
                    return;
                }
                
                LogMessage("所有设备全选：取消选中所有设备类型和设备");
                
                if (updateField != null)
                {
                    updateField.SetValue(viewModel, true);
                    LogMessage("设置批量更新标志为true");
                }
                try
                {
                    viewModel.IsMainboardSelectAll = false;
                    viewModel.IsMemorySelectAll = false;
                    viewModel.IsGraphicsSelectAll = false;
                    LogMessage("所有设备全选：已同步所有设备类型全选状态");
                }
                finally
                {
                    if (updateField != null)
                    {
                        updateField.SetValue(viewModel, false);
                        LogMessage("设置批量更新标志为false");
                    }
                }
                
                LogMessage("所有设备全选：取消选中完成");
            }
        }
        catch (Exception ex)
        {
            LogMessage($"所有设备全选取消选中失败: {ex.Message}");
        }
    }

    /// <summary>
    /// Applies the model's three enablement flags for the combined panel to the AllDevices lighting
    /// view: color wheel parts, swatch canvas, speed bar and brightness bar. Disabled parts are
    /// dimmed to 0.3 opacity; unlike SetControlEnabled, hit testing is left alone. It ends by
    /// replaying the color slider handler, so the view reflects its current slider value.
    /// </summary>
    private void UpdateAllDevicesControlStates()
    {
        try
        {
            var viewModel = DataContext as LightAdjustmentViewModel;
            if (viewModel == null) return;

            var allDevicesView = AllDevicesLightingModeView;
            if (allDevicesView == null)
            {
                LogMessage("UpdateAllDevicesControlStates: AllDevicesLightingModeView未找到");
                return;
            }

            bool isColorEnabled = viewModel.IsAllDevicesColorEnabled;
            bool isSpeedEnabled = viewModel.IsAllDevicesSpeedEnabled;
            bool isBrightnessEnabled = viewModel.IsAllDevicesBrightnessEnabled;

            LogMessage($"UpdateAllDevicesControlStates: 颜色={isColorEnabled}, 速度={isSpeedEnabled}, 亮度={isBrightnessEnabled}");

            var colorImage = allDevicesView?.FindName("img") as Image;
            var cirThumb = allDevicesView?.FindName("cirThumb") as FrameworkElement;
            var ellipseMask = allDevicesView?.FindName("ellipesMask") as System.Windows.Shapes.Ellipse;
            var speedSlider = allDevicesView?.FindName("SpeedBar") as FrameworkElement;
            var brightnessSlider = allDevicesView?.FindName("BrightnessBar") as FrameworkElement;

            if (colorImage != null)
            {
                colorImage.IsEnabled = isColorEnabled;
                colorImage.Opacity = isColorEnabled ? 1.0 : 0.3;
            }

            if (cirThumb != null)
            {
                cirThumb.IsEnabled = isColorEnabled;
                cirThumb.Opacity = isColorEnabled ? 1.0 : 0.3;
            }

            if (ellipseMask != null)
            {
                ellipseMask.IsEnabled = isColorEnabled;
                ellipseMask.Opacity = isColorEnabled ? 1.0 : 0.3;
            }

            // The swatch container is taken to be the first Canvas, in visual-tree order, whose
            // first child is a Button; only that one canvas is changed.
            foreach (var colorButtons in FindVisualChildren<Canvas>(allDevicesView))
            {
                if (colorButtons.Children.Count > 0 && colorButtons.Children[0] is Button)
                {
                    colorButtons.IsEnabled = isColorEnabled;
                    colorButtons.Opacity = isColorEnabled ? 1.0 : 0.3;
                    break;
                }
            }

            if (speedSlider != null)
            {
                speedSlider.IsEnabled = isSpeedEnabled;
                speedSlider.Opacity = isSpeedEnabled ? 1.0 : 0.3;
            }

            if (brightnessSlider != null)
            {
                brightnessSlider.IsEnabled = isBrightnessEnabled;
                brightnessSlider.Opacity = isBrightnessEnabled ? 1.0 : 0.3;
            }

            LoadColorConfigurationToAllDevices(allDevicesView, viewModel);

            LogMessage($"UpdateAllDevicesControlStates: 控件状态已更新");
        }
        catch (Exception ex)
        {
            LogMessage($"UpdateAllDevicesControlStates异常: {ex.Message}");
        }
    }

    /// <summary>
    /// Calls the view's private transparentSlideblock_ValueChanged handler through reflection,
    /// passing the slider's current value as both the old and new value. This re-runs whatever the
    /// handler derives from the slider without moving it. A missing slider or method is only
    /// logged. Exceptions thrown inside the handler arrive wrapped in TargetInvocationException and
    /// are logged by the catch.
    /// </summary>
    private void LoadColorConfigurationToAllDevices(LightingModeView allDevicesView, LightAdjustmentViewModel viewModel)
    {
        try
        {
            LogMessage("LoadColorConfigurationToAllDevices: 开始加载颜色配置");
            
            var colorSlider = allDevicesView?.FindName("transparentSlideblock") as ColorSlider;
            if (colorSlider != null)
            {
                LogMessage($"LoadColorConfigurationToAllDevices: 找到transparentSlideblock，当前值={colorSlider.Value}");
                
                var methodInfo = allDevicesView.GetType().GetMethod("transparentSlideblock_ValueChanged", 
                    System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
                
                if (methodInfo != null)
                {
                    var eventArgs = new RoutedPropertyChangedEventArgs<double>(colorSlider.Value, colorSlider.Value);
                    methodInfo.Invoke(allDevicesView, new object[] { colorSlider, eventArgs });
                    
                    LogMessage($"LoadColorConfigurationToAllDevices: 已触发transparentSlideblock_ValueChanged事件，值={colorSlider.Value}");
                }
                else
                {
                    LogMessage($"LoadColorConfigurationToAllDevices: 警告 - transparentSlideblock_ValueChanged方法未找到");
                }
            }
            else
            {
                LogMessage($"LoadColorConfigurationToAllDevices: 警告 - transparentSlideblock控件未找到");
            }
        }
        catch (Exception ex)
        {
            LogMessage($"LoadColorConfigurationToAllDevices异常: {ex.Message}");
            LogMessage($"异常详情: {ex.StackTrace}");
        }
    }

    /// <summary>
    /// Marks the graphics item checked, records Graphics as the last operated type and resyncs the
    /// panels. No effect list is loaded here, unlike the memory checkbox handler.
    /// </summary>
    private void GraphicsDeviceCheckBox_Checked(object sender, RoutedEventArgs e)
    {
        try
        {
            var checkBox = sender as System.Windows.Controls.Primitives.ToggleButton;
            var graphicsItem = checkBox?.DataContext as GraphicsItem;
            if (graphicsItem != null)
            {
                LogMessage($"显卡设备复选框选中: {graphicsItem.Name}");
                graphicsItem.IsChecked = true;
                
                var viewModel = DataContext as LightAdjustmentViewModel;
                if (viewModel != null)
                {
                    viewModel.LastOperationDevice = LightAdjustmentViewModel.LastOperationDeviceType.Graphics;
                    LogMessage("显卡设备勾选：设置LastOperationDevice为Graphics");
                    LogMessage("显卡设备勾选：通知同步面板状态");
                    SyncPanelWithSelectedSource(viewModel);
                }
            }
        }
        catch (Exception ex)
        {
            LogMessage($"显卡设备复选框选中失败: {ex.Message}");
        }
    }

    /// <summary>
    /// Same as the checked handler, but clears IsChecked on the graphics item.
    /// </summary>
    private void GraphicsDeviceCheckBox_Unchecked(object sender, RoutedEventArgs e)
    {
        try
        {
            var checkBox = sender as System.Windows.Controls.Primitives.ToggleButton;
            var graphicsItem = checkBox?.DataContext as GraphicsItem;
            if (graphicsItem != null)
            {
                LogMessage($"显卡设备复选框取消选中: {graphicsItem.Name}");
                graphicsItem.IsChecked = false;
                
                var viewModel = DataContext as LightAdjustmentViewModel;
                if (viewModel != null)
                {
                    viewModel.LastOperationDevice = LightAdjustmentViewModel.LastOperationDeviceType.Graphics;
                    LogMessage("显卡设备取消勾选：设置LastOperationDevice为Graphics");
                    LogMessage("显卡设备取消勾选：通知同步面板状态");
                    SyncPanelWithSelectedSource(viewModel);
                }
            }
        }
        catch (Exception ex)
        {
            LogMessage($"显卡设备取消勾选失败: {ex.Message}");
        }
    }

    /// <summary>
    /// Makes the chosen graphics effect the only selected one, both in the model's list and in
    /// every graphics device's own effect list, whether the device is checked or not. It also sets
    /// each device's SelectedMode and loads its stored parameters for the effect key. The checked
    /// devices are captured before that loop; the first of them then drives the queued slider
    /// update and the saved config.
    /// </summary>
    private void GraphicsEffect_Checked(object sender, RoutedEventArgs e)
    {
        try
        {
            var radioButton = sender as RadioButton;
            var graphicsEffect = radioButton.DataContext as GraphicsLEDEffectItem;
            
            // ModeValue is printed as at least two hex digits, so a value of 5 appears as 0x05.
            LogMessage($"显卡灯效选中: {graphicsEffect.DisplayName} (ModeValue=0x{graphicsEffect.ModeValue:X2})");

            if (DataContext is LightAdjustmentViewModel viewModel)
            {
                graphicsEffect.IsSelected = true;
                
                if (viewModel.GraphicsLEDEffects != null)
                {
                    foreach (var effect in viewModel.GraphicsLEDEffects)
                    {
                        if (effect != graphicsEffect)
                        {
                            effect.IsSelected = false;
                        }
                    }
                }

                var selectedGraphicsDevices = viewModel.GraphicsOptions?.Where(g => g.IsChecked).ToList();
                
                if (viewModel.GraphicsOptions != null)
                {
                    foreach (var graphicsDevice in viewModel.GraphicsOptions)
                    {
                        if (graphicsDevice.LedEffects != null)
                        {
                            foreach (var effect in graphicsDevice.LedEffects)
                            {
                                effect.IsSelected = effect.EffectKey == graphicsEffect.EffectKey;
                            }
                        }
                        
                        graphicsDevice.SelectedMode = graphicsEffect.DisplayName;
                        
                        viewModel.LoadGraphicsModeParameters(graphicsDevice, graphicsEffect.EffectKey);
                    }
                }

                Dispatcher.BeginInvoke(() =>
                {
                    UpdateGraphicsControlVisibilityByMode(graphicsEffect.EffectKey);
                    if (selectedGraphicsDevices != null && selectedGraphicsDevices.Any())
                    {
                        var graphicsItem = selectedGraphicsDevices.First();
                        UpdateGraphicsModeViewParameters(graphicsItem, graphicsEffect.EffectKey);
                    }
                }, System.Windows.Threading.DispatcherPriority.Loaded);

                if (selectedGraphicsDevices != null && selectedGraphicsDevices.Any())
                {
                    var graphicsItem = selectedGraphicsDevices.First();
                    viewModel.SaveGraphicsModeConfig(graphicsEffect.EffectKey, graphicsItem.ModeConfig);
                }

                LogMessage($"显卡灯效UI状态已更新: {graphicsEffect.DisplayName}，点击应用按钮生效");
            }
        }
        catch (Exception ex)
        {
            LogMessage($"显卡灯效选中失败: {ex.Message}");
        }
    }

    /// <summary>
    /// Copies stored values into the graphics view's sliders for one effect. The four speed modes
    /// set the speed slider to ModeConfig.Speed. Customize sets brightness on an inverted 0 to 100
    /// scale. OFF and unknown keys change nothing. While the view, or the slider needed for that
    /// mode, is missing, it retries at Loaded priority up to 5 times.
    /// </summary>
    private void UpdateGraphicsModeViewParameters(GraphicsItem graphicsItem, string effectKey, int retryCount = 0)
    {
        try
        {
            var graphicsModeView = this.FindName("GraphicsModeView") as GraphicsModeView;
            if (graphicsModeView == null)
            {
                if (retryCount < 5)
                {
                    LogMessage($"GraphicsModeView未找到，参数更新重试 {retryCount + 1}/{5}");
                    Dispatcher.BeginInvoke(() =>
                    {
                        UpdateGraphicsModeViewParameters(graphicsItem, effectKey, retryCount + 1);
                    }, System.Windows.Threading.DispatcherPriority.Loaded);
                }
                else
                {
                    LogMessage("UpdateGraphicsModeViewParameters: GraphicsModeView未找到，达到最大重试次数");
                }
                return;
            }
            
            var brightnessSlider = graphicsModeView?.FindName("BrightnessProgressSlider") as BrightnessProgressBar;
            var speedSlider = graphicsModeView?.FindName("SpeedProgressSlider") as Slider;

            // This set must match the speed cases in the switch below; a mode listed there but not
            // here would skip the readiness check for the speed slider.
            bool isSpeedMode = effectKey == "Rainbow" || effectKey == "Runway" || effectKey == "OneColor" || effectKey == "Seria";
            bool isCustomizeMode = effectKey == "Customize";

            if ((isSpeedMode && speedSlider == null) ||
                (isCustomizeMode && brightnessSlider == null))
            {
                if (retryCount < 5)
                {
                    LogMessage($"显卡参数滑块未就绪，重试 {retryCount + 1}/{5}");
                    Dispatcher.BeginInvoke(() =>
                    {
                        UpdateGraphicsModeViewParameters(graphicsItem, effectKey, retryCount + 1);
                    }, System.Windows.Threading.DispatcherPriority.Loaded);
                }
                else
                {
                    LogMessage("UpdateGraphicsModeViewParameters: 参数滑块未就绪，达到最大重试次数");
                }
                return;
            }

            switch (effectKey)
            {
                case "Rainbow":
                case "Runway":
                case "OneColor":
                case "Seria":
                    if (speedSlider != null)
                    {
                        speedSlider.Value = graphicsItem.ModeConfig.Speed;
                        LogMessage($"显卡模式 {effectKey} 速度滑块已更新: {graphicsItem.ModeConfig.Speed}档");
                    }
                    break;
                    
                case "Customize":
                    if (brightnessSlider != null)
                    {
                        // Inverted scale: level 1 shows 100, level 5 shows 60, and level 10 shows
                        // 10. A level of 0 would give 110, which the clamp cuts to 100.
                        double displayValue = (11 - graphicsItem.ModeConfig.Brightness) * 10;
                        brightnessSlider.Value = Math.Max(0, Math.Min(100, displayValue));
                    }
                    break;
                    
                case "OFF":
                    break;
            }
        }
        catch (Exception ex)
        {
            LogMessage($"更新显卡模式视图参数失败: {ex.Message}");
        }
    }

    /// <summary>
    /// Keys are exact, case-sensitive strings, so "Off" falls into default, which disables
    /// everything just as "OFF" does. Rainbow, Runway, OneColor and Seria allow only speed.
    /// Customize allows everything except speed. The brightness and speed sliders must exist, or
    /// the method retries up to 5 times; the color wheel parts are looked up as memory control
    /// types and are optional.
    /// </summary>
    private void UpdateGraphicsControlVisibilityByMode(string effectKey, int retryCount = 0)
    {
        LogMessage($"UpdateGraphicsControlVisibilityByMode调用: {effectKey}");
        
        var graphicsModeView = this.FindName("GraphicsModeView") as GraphicsModeView;
        if (graphicsModeView == null)
        {
            if (retryCount < 5)
            {
                LogMessage($"GraphicsModeView未找到，重试 {retryCount + 1}/{5}");
                Dispatcher.BeginInvoke(() =>
                {
                    UpdateGraphicsControlVisibilityByMode(effectKey, retryCount + 1);
                }, System.Windows.Threading.DispatcherPriority.Loaded);
            }
            else
            {
                LogMessage("GraphicsModeView未找到，达到最大重试次数");
            }
            return;
        }

        var cirThumb = graphicsModeView?.FindName("cirThumb") as MemoryCirThumb;
        var slider = graphicsModeView?.FindName("transparentSlideblock") as MemoryColorSlider;
        var brightnessSlider = graphicsModeView?.FindName("BrightnessProgressSlider") as BrightnessProgressBar;
        var speedSlider = graphicsModeView?.FindName("SpeedProgressSlider") as Slider;
        var colorPreview = graphicsModeView?.FindName("ColorPreview") as Label;
        var txtR = graphicsModeView?.FindName("txtR") as TextBox;
        var txtG = graphicsModeView?.FindName("txtG") as TextBox;
        var txtB = graphicsModeView?.FindName("txtB") as TextBox;
        var txtH = graphicsModeView?.FindName("txtH") as TextBox;
        var txtS = graphicsModeView?.FindName("txtS") as TextBox;
        var txtV = graphicsModeView?.FindName("txtV") as TextBox;

        var colorButtons = this.FindVisualChildren<Button>(graphicsModeView)
            .Where(b => b.Style?.TargetType == typeof(Button))
            .ToList();

        if (brightnessSlider == null || speedSlider == null)
        {
            if (retryCount < 5)
            {
                LogMessage($"显卡关键控件未找到，重试 {retryCount + 1}/{5}");
                Dispatcher.BeginInvoke(() =>
                {
                    UpdateGraphicsControlVisibilityByMode(effectKey, retryCount + 1);
                }, System.Windows.Threading.DispatcherPriority.Loaded);
            }
            else
            {
                LogMessage($"显卡关键控件未找到，达到最大重试次数");
            }
            return;
        }

        LogMessage($"设置显卡模式控件状态: {effectKey}");
        
        // Same name as brightnessSlider, so both variables refer to the same element, and setting
        // it twice in each case has the effect of a single call.
        var brightnessBar = graphicsModeView?.FindName("BrightnessProgressSlider") as BrightnessProgressBar;
        
        switch (effectKey)
        {
            case "Rainbow":
                SetControlEnabled(cirThumb, false);
                SetControlEnabled(slider, false);
                SetControlEnabled(brightnessBar, false);
                SetControlEnabled(brightnessSlider, false);
                SetControlEnabled(speedSlider, true);
                SetControlEnabled(colorPreview, false);
                SetControlEnabled(txtR, false);
                SetControlEnabled(txtG, false);
                SetControlEnabled(txtB, false);
                SetControlEnabled(txtH, false);
                SetControlEnabled(txtS, false);
                SetControlEnabled(txtV, false);
                SetControlsEnabled(colorButtons, false);
                LogMessage($"设置Rainbow模式：只能拉动速度条");
                break;

            case "Runway":
                SetControlEnabled(cirThumb, false);
                SetControlEnabled(slider, false);
                SetControlEnabled(brightnessBar, false);
                SetControlEnabled(brightnessSlider, false);
                SetControlEnabled(speedSlider, true);
                SetControlEnabled(colorPreview, false);
                SetControlEnabled(txtR, false);
                SetControlEnabled(txtG, false);
                SetControlEnabled(txtB, false);
                SetControlEnabled(txtH, false);
                SetControlEnabled(txtS, false);
                SetControlEnabled(txtV, false);
                SetControlsEnabled(colorButtons, false);
                LogMessage($"设置Runway模式：只能拉动速度条");
                break;

            case "OneColor":
                SetControlEnabled(cirThumb, false);
                SetControlEnabled(slider, false);
                SetControlEnabled(brightnessBar, false);
                SetControlEnabled(brightnessSlider, false);
                SetControlEnabled(speedSlider, true);
                SetControlEnabled(colorPreview, false);
                SetControlEnabled(txtR, false);
                SetControlEnabled(txtG, false);
                SetControlEnabled(txtB, false);
                SetControlEnabled(txtH, false);
                SetControlEnabled(txtS, false);
                SetControlEnabled(txtV, false);
                SetControlsEnabled(colorButtons, false);
                LogMessage($"设置OneColor模式：只能拉动速度条");
                break;

            case "Seria":
                SetControlEnabled(cirThumb, false);
                SetControlEnabled(slider, false);
                SetControlEnabled(brightnessBar, false);
                SetControlEnabled(brightnessSlider, false);
                SetControlEnabled(speedSlider, true);
                SetControlEnabled(colorPreview, false);
                SetControlEnabled(txtR, false);
                SetControlEnabled(txtG, false);
                SetControlEnabled(txtB, false);
                SetControlEnabled(txtH, false);
                SetControlEnabled(txtS, false);
                SetControlEnabled(txtV, false);
                SetControlsEnabled(colorButtons, false);
                LogMessage($"设置Seria模式：只能拉动速度条");
                break;

            case "Customize":
                SetControlEnabled(cirThumb, true);
                SetControlEnabled(slider, true);
                SetControlEnabled(brightnessBar, true);
                SetControlEnabled(brightnessSlider, true);
                SetControlEnabled(speedSlider, false);
                SetControlEnabled(colorPreview, true);
                SetControlEnabled(txtR, true);
                SetControlEnabled(txtG, true);
                SetControlEnabled(txtB, true);
                SetControlEnabled(txtH, true);
                SetControlEnabled(txtS, true);
                SetControlEnabled(txtV, true);
                SetControlsEnabled(colorButtons, true);
                LogMessage($"设置Customize模式：禁用速度条，其它控件能控制");
                break;

            case "OFF":
                SetControlEnabled(cirThumb, false);
                SetControlEnabled(slider, false);
                SetControlEnabled(brightnessBar, false);
                SetControlEnabled(brightnessSlider, false);
                SetControlEnabled(speedSlider, false);
                SetControlEnabled(colorPreview, false);
                SetControlEnabled(txtR, false);
                SetControlEnabled(txtG, false);
                SetControlEnabled(txtB, false);
                SetControlEnabled(txtH, false);
                SetControlEnabled(txtS, false);
                SetControlEnabled(txtV, false);
                SetControlsEnabled(colorButtons, false);
                LogMessage($"设置OFF模式：所有参数控件不能控制");
                break;

            default:
                SetControlEnabled(cirThumb, false);
                SetControlEnabled(slider, false);
                SetControlEnabled(brightnessBar, false);
                SetControlEnabled(brightnessSlider, false);
                SetControlEnabled(speedSlider, false);
                SetControlEnabled(colorPreview, false);
                SetControlEnabled(txtR, false);
                SetControlEnabled(txtG, false);
                SetControlEnabled(txtB, false);
                SetControlEnabled(txtH, false);
                SetControlEnabled(txtS, false);
                SetControlEnabled(txtV, false);
                SetControlsEnabled(colorButtons, false);
                LogMessage($"未知模式: {effectKey}，所有控件禁用");
                break;
        }
    }

    /// <summary>
    /// 在核心提示区域显示错误信息
    /// </summary>
    public void SetCoreHintError(string message)
    {
        CoreHintText.Text = message;
    }
}
