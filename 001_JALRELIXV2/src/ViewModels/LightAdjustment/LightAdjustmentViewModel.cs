/*
 * Builds the lighting page's view model. The constructor loads the profile list from
 * lightingSetting_config.json, or creates three default profiles, and wires the profile commands.
 * It then detects the board flags, loads mode configuration and builds the option collections and
 * subscriptions. Finally it starts two background tasks, one for startup hardware mode setup and
 * one for memory device scanning. Profile names key the per-page data kept by
 * ConfigurationManager, so the add and rename paths keep names unique. Device check changes go
 * through OnDeviceCheckChanged, which is guarded against re-entry and ends by saving to a
 * board-specific file. OnViewAttached matters because several steps do nothing while View is null.
 */
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using Newtonsoft.Json;
using System.Threading.Tasks;

using JALRELIX.V2.Config.LightAdjustment;
using JALRELIX.V2.Extension;
using JALRELIX.V2.Services;
using JALRELIX.V2.Services.LightAdjustment;
using JALRELIX.V2.ViewModels;
using JALRELIX.V2.Views.LightAdjustment;

/// <summary>
/// 灯光调整ViewModel
/// 负责灯光调整工具页面的数据绑定和业务逻辑处理
/// 包括配置管理、灯光模式设置、UI交互等功能
/// </summary>
namespace JALRELIX.V2.ViewModels.LightAdjustment
{
    /// <summary>
    /// 灯光调整ViewModel
    /// 实现MVVM模式的视图模型，处理灯光调整页面的所有业务逻辑
    /// </summary>
    public partial class LightAdjustmentViewModel : BindableBase
    {
        #region 字段

        /// <summary>
        /// 配置项集合
        /// </summary>
        public ObservableCollection<ConfigurationItem> Configurations { get; } = new ObservableCollection<ConfigurationItem>();

        private readonly string _configFilePath = "lightingSetting_config.json";
        /// <summary>
        /// An empty name means no profile page is loaded. Several methods test it together with
        /// _currentPageData to decide whether page data or lightingModeConfig drives the colors.
        /// </summary>
        private string _currentConfigurationName = "";
        
        private readonly string _lightingModeFilePath = "lightingMode_config.json";
        private readonly string _x870ELightingModeFilePath = "x870e_lighting_mode_config.json";
        private readonly string _x870ALightingModeFilePath = "x870a_lighting_mode_config.json";
        
        // 内存配置存储目录：所有相关文件统一存储到 MemoryService 目录
        private readonly string _memoryConfigDirectory = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "MemoryService");
        
        // 显卡配置存储路径：保存到根目录 graphics_mode_config.json
        private readonly string _graphicsModeConfigFilePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "graphics_mode_config.json");
        
        // X870E设备配置文件路径：5V ARGB 1、5V ARGB 2、5V ARGB 3、MOS 5VARGB
        private readonly string _x870EDeviceConfigFilePath = "x870e_device_config.json";  // 保持向后兼容
        private readonly string _x870ADeviceConfigFilePath = "x870a_device_config.json";  // X870A初始状态为空，用户需要手动配置和应用，因为X870A软件上没有"选择全部设备"复选功能
        /// <summary>
        /// Keyed by interface identifier. The ARGB keys recur in the X870A and MA07 maps; among the
        /// maps here, only this one also has MOS_5VARGB.
        /// </summary>
        private readonly Dictionary<string, string> _x870EDeviceConfigPaths = new Dictionary<string, string>
        {
            { "5V_ARGB_1", "x870e_5v_argb_1_config.json" },
            { "5V_ARGB_2", "x870e_5v_argb_2_config.json" },
            { "5V_ARGB_3", "x870e_5v_argb_3_config.json" },
            { "MOS_5VARGB", "x870e_mos_5vargb_config.json" }
        };
        
        // X870A设备配置文件路径：5V ARGB 1、5V ARGB 2、5V ARGB 3（支持全部设备类型）
        private readonly Dictionary<string, string> _x870ADeviceConfigPaths = new Dictionary<string, string>
        {
            { "5V_ARGB_1", "x870a_5v_argb_1_config.json" },
            { "5V_ARGB_2", "x870a_5v_argb_2_config.json" },
            { "5V_ARGB_3", "x870a_5v_argb_3_config.json" }
        };
        
        // X870E全部设备配置文件路径
        private readonly string _x870EMultiDeviceConfigPath = "x870e_multi_device_config.json";
        
        // X870A全部设备配置文件路径（支持所有设备类型：ARGB、MOS、Buzzer、XMP）
        private readonly string _x870AMultiDeviceConfigPath = "x870a_multi_device_config.json";
        private readonly Dictionary<string, JALRELIX.V2.Config.LightAdjustment.DeviceLightingConfig> _deviceConfigurations = new Dictionary<string, JALRELIX.V2.Config.LightAdjustment.DeviceLightingConfig>();
        private readonly string _ma07DeviceConfigFilePath = "ma07_device_config.json";
        /// <summary>
        /// The MA07 map has only the first two ARGB interfaces, under the same key names as the
        /// other boards' maps.
        /// </summary>
        private readonly Dictionary<string, string> _ma07DeviceConfigPaths = new Dictionary<string, string>
        {
            { "5V_ARGB_1", "ma07_5v_argb_1_config.json" },
            { "5V_ARGB_2", "ma07_5v_argb_2_config.json" }
        };
        
        // MA07全部设备配置文件路径
        private readonly string _ma07MultiDeviceConfigPath = "ma07_multi_device_config.json";
        
        // 显卡面板展开状态
        private bool _isGraphicsPanelExpanded = true;
        
        // 所有灯效设备全局开关状态（对应"应用到全部设备"的复选框）
        private bool _isAllDevicesColorEnabled = true;

        // 主板/内存/显卡面板展开状态（箭头控制）
        private bool _isMainPanelExpanded = true;
        private bool _isMemoryPanelExpanded = true;

        // 当前选中的颜色
        private System.Windows.Media.Color _selectedColor = System.Windows.Media.Colors.White;

        #endregion

        #region 公共属性

        /// <summary>
        /// 设备勾选状态变化时的处理逻辑
        /// 处理设备选择的状态变更，更新UI状态和配置
        /// </summary>
        private void OnDeviceCheckChanged()
        {
            // _isUpdatingCheckboxes makes the handler non-reentrant. Any call that arrives while
            // it is set, for example from property changes raised inside this block, returns at
            // once.
            if (!_isUpdatingCheckboxes && InterfaceOptions != null)
            {
                _isUpdatingCheckboxes = true;
                
                try
                {
                    int selectedCount = InterfaceOptions.Count(item => item.IsChecked);
                    int totalCount = InterfaceOptions.Count;
                    
                    // 【关键】设备被勾选时，强制设置LastOperationDevice为Mainboard
                    LastOperationDevice = LastOperationDeviceType.Mainboard;
                    LogService.Debug($"主板设备状态变化，设置LastOperationDevice为Mainboard");
                    
                    // Only the selectedCount > 0 branch resyncs the View; the else-if branch only
                    // logs. Further down, select-all becomes true only when the count equals the
                    // total and is non-zero, so 3 of 3 gives true and 0 of 0 gives false.
                    if (selectedCount > 0)
                    {
                        // 只要有主板设备被勾选，就直接切换到主板模式
                        LogService.Debug($"主板设备被选中，立即切换到主板模式（保持内存设备勾选状态）");
                        
                        // 在UI线程直接调用View的SyncPanelWithSelectedSource方法，而不是依赖PropertyChanged事件
                        if (View != null)
                        {
                            // SyncPanelWithSelectedSource is a non-public View method found by
                            // reflection and passed this view model. A rename makes GetMethod
                            // return null, and the sync is then skipped with no log.
                            // Dispatcher.Invoke is synchronous, so the sync finishes before the
                            // InterfaceOptions notification is raised.
                            Application.Current.Dispatcher.Invoke(() =>
                            {
                                // 使用反射获取private方法，同步面板状态
                                var method = View.GetType().GetMethod("SyncPanelWithSelectedSource", 
                                    System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
                                if (method != null)
                                {
                                    method.Invoke(View, new object[] { this });
                                    LogService.Debug($"OnDeviceCheckChanged: 直接调用SyncPanelWithSelectedSource完成");
                                }
                            });
                        }
                        
                        // 同时触发属性变更通知，让View中的其他绑定更新
                        RaisePropertyChanged(nameof(InterfaceOptions));
                    }
                    else if (selectedCount == 0)
                    {
                        // 没有主板设备被勾选，但内存设备可能仍然勾选
                        LogService.Debug($"主板设备全部取消选中，保持当前界面状态");
                    }
                    
                    // 更新主板全选状态（独立于接口选项检查）
                    // 只有在有设备且全部选中时才设置为true
                    IsMainboardSelectAll = selectedCount > 0 && selectedCount == totalCount;
                    
                    // 更新全局AURA LIGHTING SYNC的选中状态
                    UpdateAllDevicesSelectAllState();
                    
                    // 更新MainBoardArgbBorder的Visibility（如果有视图）
                    UpdateMainBoardArgbBorderVisibility();
                    
                    // 保存配置到对应主板的JSON文件
                    if (IsX870EMotherboard)
                    {
                        // Exactly one save runs, chosen in flag order: X870E, then X870A, then
                        // MA07, and finally the generic lighting-mode file.
                        SaveX870EDeviceConfig();
                    }
                    else if (IsX870AMotherboard)
                    {
                        SaveX870ADeviceConfig();
                    }
                    else if (IsMA07Motherboard)
                    {
                        SaveMA07DeviceConfig();
                    }
                    else
                    {
                        SaveLightingModeConfiguration();
                    }
                    
                    // This runs after the save in every branch.
                    HandleDeviceConfigurationChange();
                }
                finally
                {
                    // The flag is cleared even if a save throws; the exception itself still
                    // propagates to the caller.
                    _isUpdatingCheckboxes = false;
                }
            }
        }

        /// <summary>
        /// 更新MainBoardArgbBorder的Visibility
        /// </summary>
        private void UpdateMainBoardArgbBorderVisibility()
        {
            if (InterfaceOptions != null)
            {
                int checkedCount = InterfaceOptions.Count(item => item.IsChecked);
                int memoryCheckedCount = MemoryOptions?.Count(item => item.IsChecked) ?? 0;
                // The mainboard border depends only on checked interfaces, while the gradient
                // container also shows when only memory devices are checked. For example, 0
                // interfaces and 1 memory device gives a hidden border and a visible gradient.
                bool shouldShowMainBoard = checkedCount > 0;
                bool shouldShowGradient = checkedCount > 0 || memoryCheckedCount > 0;

                // 必须在UI线程执行
                if (View != null)
                {
                    // 使用Dispatcher确保在UI线程执行
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        // Both updates run inside one synchronous dispatcher call; from the UI
                        // thread, Invoke runs the delegate inline.
                        View.UpdateMainBoardArgbBorderVisibility(shouldShowMainBoard);
                        
                        // 现在同时控制灰色背景容器和渐变容器
                        View.UpdateGradientContainerVisibility(shouldShowGradient);
                    });
                }
                else
                {
                    // With no View the computed visibility is discarded. For the three flagged
                    // boards, OnViewAttached calls this method again once View is set.
                    LogService.Debug($"View未设置，无法更新MainBoardArgbBorder可见性，checkedCount={checkedCount}");
                }
            }
        }

        /// <summary>
        /// View附加时调用（在View.cs的DataContextChanged中调用）
        /// </summary>
        public void OnViewAttached()
        {
            // 仅X870E/X870A/MA07主板需要加载初始配置页面
            if (IsX870EMotherboard || IsX870AMotherboard || IsMA07Motherboard)
            {
                // The border visibility could not be applied before View existed, so it is pushed
                // now.
                UpdateMainBoardArgbBorderVisibility();
                LogService.Debug($"View已设置，更新MainBoardArgbBorder可见性");

                // 加载初始配置页面
                if (settingConfig != null && settingConfig.Configurations?.Count > 0)
                {
                    // This uses the same choice as the constructor: the profile flagged
                    // IsSelected, otherwise the first profile.
                    var firstConfig = settingConfig.Configurations.FirstOrDefault(c => c.IsSelected) ?? settingConfig.Configurations.FirstOrDefault();
                    if (firstConfig != null)
                    {
                        LoadConfigurationPage(firstConfig.Name);
                        LogService.Debug($"加载默认配置页面: {firstConfig.Name}");
                    }
                }
            }
            
            // 同步颜色UI与SelectedColor属性
            SyncColorUIWithViewModel();
            
            LogService.Debug($"OnViewAttached调用成功");
        }

        private void SyncColorUIWithViewModel()
        {
            try
            {
                if (View != null)
                {
                    LogService.Debug($"SyncColorUIWithViewModel: 开始同步颜色UI，当前SelectedColor=RGB({_selectedColor.R},{_selectedColor.G},{_selectedColor.B})");
                    
                    var lightingModeView = View.FindName("lightingModeView") as LightingModeView;
                    if (lightingModeView != null)
                    {
                        // The flag marks the RGB and thumb updates as programmatic, and the
                        // finally clears it even if a view call throws. Brightness is not touched
                        // here.
                        _isLoadingColorConfiguration = true;
                        try
                        {
                            lightingModeView.UpdateColorRGB(_selectedColor.R, _selectedColor.G, _selectedColor.B);
                            
                            LogService.Debug($"SyncColorUIWithViewModel: RGB文本框已更新");
                            
                            // The position is derived from the color on a wheel with center
                            // (140,140) and radius 140, the same geometry
                            // LoadColorConfigurationInternal uses.
                            var position = Utility.GetPointLocationBySolidColorBrush(new SolidColorBrush(_selectedColor), new Point(140, 140), 140);

                            var cirThumb = lightingModeView.FindName("cirThumb") as JALRELIX.V2.Common.CirThumb;
                            if (cirThumb != null)
                            {
                                cirThumb.SetPosition(position);
                                LogService.Debug($"SyncColorUIWithViewModel: 调色盘位置已更新到 ({position.X:F1},{position.Y:F1})");
                            }
                        }
                        finally
                        {
                            _isLoadingColorConfiguration = false;
                        }
                    }
                    else
                    {
                        LogService.Warning($"SyncColorUIWithViewModel: lightingModeView为null，延迟同步");
                        // Each retry reschedules itself if the view is still missing. Retries
                        // continue every 200 ms while View is set but lightingModeView cannot be
                        // found, and a null View ends the chain without logging.
                        Task.Delay(200).ContinueWith(_ =>
                        {
                            Application.Current.Dispatcher.Invoke(() => SyncColorUIWithViewModel());
                        });
                    }
                }
            }
            catch (Exception ex)
            {
                LogService.Error($"SyncColorUIWithViewModel失败: {ex.Message}");
            }
        }
        #endregion

        /// <summary>
        /// 初始化
        /// </summary>
        public LightAdjustmentViewModel(JALRELIX.V2.Services.LightAdjustment.EneLedService eneLedService)
        {
            _eneLedService = eneLedService;
            // The memory files are placed under the MemoryService folder of the application base
            // directory.
            _memoryDeviceConfigFilePath = Path.Combine(_memoryConfigDirectory, "memory_device_config.json");
            _memorySoftMemoryConfigFilePath = Path.Combine(_memoryConfigDirectory, "memory_soft_memory_config.json");

            _configurationManager = new ConfigurationManager();

            // 加载主板配置文件（如果存在）
            settingConfig = JALRELIX.V2.Config.LightAdjustment.SettingConfig.Load(_configFilePath);
            // Saved profiles are copied in when present. Otherwise three profiles are created from
            // the Profile resource text plus 1..3, with the first one selected; a resource text P
            // gives P1, P2 and P3.
            if (settingConfig.Configurations != null && settingConfig.Configurations.Count > 0)
            {
                Configurations.Clear();
                foreach (var config in settingConfig.Configurations)
                {
                    Configurations.Add(config);
                }
            }
            else
            {
                for (int i = 1; i <= 3; i++)
                {
                    Configurations.Add(new ConfigurationItem
                    {
                        Name = $"{(string)Application.Current.FindResource("Profile")}{i}",
                        IsSelected = i == 1
                    });
                }
            }
            
            // 加载首页内容
            if (Configurations.Count > 0)
            {
                // This first page load happens before DetectMotherboardType and
                // LoadLightingModeConfiguration run further down. Because of it,
                // LoadInitialConfiguration later skips the saved LightingItem.
                var selectedConfig = Configurations.FirstOrDefault(c => c.IsSelected) ?? Configurations[0];
                SelectedConfiguration = selectedConfig;
                LoadConfigurationPage(selectedConfig.Name);
            }
            
            // 选择配置命令
            SelectConfigurationCommand = new DelegateCommand<ConfigurationItem>(config =>
            {
                // 切换Profile时保存当前页数据
                if (HasUnsavedChanges && !string.IsNullOrEmpty(_currentConfigurationName))
                {
                    // Unsaved edits are written to the outgoing profile before any selection flag
                    // changes. Choosing the profile that is already selected still reloads its
                    // page.
                    SaveCurrentPageDataToConfiguration();
                }

                foreach (var c in Configurations)
                    c.IsSelected = false;

                config.IsSelected = true;
                SelectedConfiguration = config;

                // 加载选中配置页数据
                LoadConfigurationPage(config.Name);
            }); 

            // 确认
            ConfirmCommand = new DelegateCommand<ConfigurationItem>(item =>
            {
                // A rename is accepted only for non-blank Value text whose trimmed form matches no
                // other profile's Name; renaming a profile to its own current name passes.
                if (!string.IsNullOrWhiteSpace(item?.Value)
                    && !Configurations.Any(c => c != item && c.Name == item.Value.Trim()))
                {
                    // 配置页文件以名称为键（新名称不与其他配置重复）：页面数据随新名称保存，正在使用的配置改名后仍在使用
                    var pageData = _configurationManager.LoadConfiguration(item.Name);
                    if (item.Name == _currentConfigurationName)
                        _currentConfigurationName = _currentPageData.ConfigurationName = item.Value.Trim();
                    item.Name = pageData.ConfigurationName = item.Value.Trim();
                    _configurationManager.SaveConfiguration(pageData);
                    item.Value = string.Empty;
                    SaveConfig();
                }
            });

            // 删除
            DeleteCommand = new DelegateCommand<ConfigurationItem>(item =>
            {
                // The execute body and the CanExecute predicate both require more than one
                // profile, so this command never removes the last one. When the selected profile
                // is removed, the first remaining profile is selected and its page is loaded.
                // Remove also fires the CollectionChanged handler, which saves, so SaveConfig runs
                // twice.
                if (Configurations.Count > 1)
                {
                    Configurations.Remove(item);
                    if (SelectedConfiguration == item && Configurations.Count > 0)
                    {
                        Configurations[0].IsSelected = true;
                        SelectedConfiguration = Configurations[0];
                        LoadConfigurationPage(Configurations[0].Name);
                    }
                    SaveConfig();
                }
            },
            item => item != null && Configurations.Count > 1);

            // 添加配置命令
            AddConfigurationCommand = new DelegateCommand(() =>
            {
                // The list is capped at 7 profiles. The number starts at count + 1 and steps past
                // names already taken; for example, with P1 and P3 present (count 2), it tries P3,
                // finds it taken and adds P4.
                if (Configurations.Count < 7)
                {
                    // 名称不与已有配置重复（配置页文件以名称为键）
                    var profile = (string)Application.Current.FindResource("Profile");
                    var number = Configurations.Count + 1;
                    while (Configurations.Any(c => c.Name == $"{profile}{number}"))
                        number++;
                    var newConfig = new ConfigurationItem
                    {
                        Name = $"{profile}{number}",
                        Value = string.Empty
                    };
                    // Add fires the CollectionChanged handler, which hooks Item_PropertyChanged
                    // and saves; SaveConfig then runs a second time.
                    Configurations.Add(newConfig);
                    SaveConfig();
                }
            });

            // 确认灯光设置命令
            ConfirmLightingSettingsCommand = new DelegateCommand(ExecuteConfirmLightingSettings);

            // 应用灯光设置命令
            ApplyLightingSettingsCommand = new DelegateCommand(ExecuteApplyLightingSettings);

            // 监听集合变化本身
            Configurations.CollectionChanged += (s, e) =>
            {
                // Add and Remove keep the Item_PropertyChanged subscription in step with
                // membership. Every change action, whatever its kind, saves and re-evaluates the
                // delete command's CanExecute.
                if (e.Action == NotifyCollectionChangedAction.Add)
                {
                    foreach (ConfigurationItem item in e.NewItems)
                    {
                        item.PropertyChanged += Item_PropertyChanged;
                    }
                }
                else if (e.Action == NotifyCollectionChangedAction.Remove)
                {
                    foreach (ConfigurationItem item in e.OldItems)
                    {
                        item.PropertyChanged -= Item_PropertyChanged;
                    }
                }
                SaveConfig();
                DeleteCommand.RaiseCanExecuteChanged();
            };
            // The initial profiles were added before the handler above existed, so they are
            // subscribed here. Without this loop, edits to them would not reach
            // Item_PropertyChanged.
            foreach (var c in Configurations)
                c.PropertyChanged += Item_PropertyChanged;
            
            // 初始化灯光控制器
            _lightingController = new JALRELIX.V2.Services.LightAdjustment.LightingEffectController();
            
            // 初始化灯效模式配置
            LogService.Debug($"==== 开始主板类型检测 ====");
            // The board flags are set before mode configuration and the option collections are
            // built, so everything after this point can branch on them.
            DetectMotherboardType();
            LogService.Debug($"主板检测完成: X870E={IsX870EMotherboard}, X870A={IsX870AMotherboard}, MA07={IsMA07Motherboard}");
            
            LogService.Debug($"==== 开始加载灯效模式配置 ====");
            LoadLightingModeConfiguration();
            
            InitializeLEDEffects();

            // 初始化接口选项
            InitializeInterfaceOptions();
            
            // 初始化内存选项  
            InitializeMemoryOptions();
            
            // 初始化显卡选项
            InitializeGraphicsOptions();
            
            // 初始化内存配置系统
            LogService.Debug($"==== 开始初始化内存配置系统 ====");
            // This must run before the next line, which reads IsMemorySelectAll from
            // _memoryDeviceConfig.
            InitializeMemoryConfig();

            // 恢复内存设备全选状态
            IsMemorySelectAll = _memoryDeviceConfig.IsMemorySelectAll;
            LogService.Debug($"内存全选状态恢复: IsMemorySelectAll={IsMemorySelectAll}");
            
            // 初始化内存LED效果
            MemoryLEDEffects = new ObservableCollection<MemoryLEDEffectItem>();
            
            // 初始化显卡配置系统
            LogService.Debug($"==== 开始初始化显卡配置系统 ====");
            InitializeGraphicsConfig();
            
            // 初始化显卡LED效果（不加载配置，让UI保持默认状态）
            InitializeGraphicsLEDEffects();
            
            // 初始化所有灯效设备的灯效项
            InitializeAllDevicesLEDEffects();

            // 【关键】订阅属性变更
            SubscribeToEvents();

            // 先加载配置，LightingItem会被正确设置
            LoadInitialConfiguration();

            // Two fire-and-forget tasks start only after LoadInitialConfiguration has set the
            // selected mode. They run concurrently on the thread pool, each logs and swallows its
            // own failures, and the constructor returns before either finishes.
            _ = Task.Run(async () =>
            {
                try
                {
                    await InitializeLightingModeAsync();
                    LogService.Debug($"主板灯效初始化完成");
                }
                catch (Exception ex)
                {
                    LogService.Error($"主板灯效初始化失败: {ex.Message}");
                }
            });

            _ = Task.Run(async () =>
            {
                try
                {
                    // Memory options are scanned only after the LED service has finished its own
                    // initialization.
                    await _eneLedService.InitializeAsync();
                    await InitializeMemoryOptionsAsync();
                    LogService.Debug($"内存设备扫描完成");
                }
                catch (Exception ex)
                {
                    LogService.Error($"内存设备扫描失败: {ex.Message}");
                }
            });
        }
        
        /// <summary>
        /// 设置内存选项数据
        /// </summary>
        public void SetMemoryOptions(IEnumerable<MemoryItem> memoryItems)
        {
            // This replaces the whole collection instance instead of refilling the existing one.
            MemoryOptions = new ObservableCollection<MemoryItem>(memoryItems);
        }
        
        // 内存选中项
        public MemoryItem SelectedMemoryItem
        {
            get => _selectedMemoryItem;
            set => SetProperty(ref _selectedMemoryItem, value);
        }
        
        /// <summary>
        /// 加载初始配置
        /// </summary>
        private void LoadInitialConfiguration()
        {
            try
            {
                // 【关键】如果ConfigurationPageData已经设置过，不要再覆盖
                if (_currentPageData != null && !string.IsNullOrEmpty(_currentConfigurationName))
                {
                    // A profile page loaded by the constructor takes precedence, and the saved
                    // LightingItem and its color are not applied.
                    LogService.Debug($"配置页数据已加载，跳过初始配置加载");
                    return;
                }
                
                // 【重要】直接从已经加载的lightingModeConfig读取，不要重新加载文件
                int savedLightingItemIndex = lightingModeConfig.LightingItem;
                LogService.Debug($"LoadInitialConfiguration: 从lightingModeConfig读取LightingItem={savedLightingItemIndex}");

                // 确保索引有效
                if (savedLightingItemIndex < 0 || savedLightingItemIndex >= LEDEffects.Count)
                {
                    // An index below zero or not less than LEDEffects.Count, for example -1, falls
                    // back to effect 0.
                    savedLightingItemIndex = 0;
                    LogService.Warning($"无效的灯光索引，使用默认值: {savedLightingItemIndex}");
                }
                
                // 【默认模式】确保UI选中状态匹配保存的索引
                for (int i = 0; i < LEDEffects.Count; i++)
                {
                    // Exactly one effect ends up selected, the one at the saved index.
                    LEDEffects[i].IsSelected = (i == savedLightingItemIndex);
                }

                // 初始化SelectedColor，根据当前模式从配置中加载颜色值
                InitializeSelectedColorFromConfig(savedLightingItemIndex);

           LogService.Debug($"初始UI配置加载完成: 模式={savedLightingItemIndex}");
           // 注意：不在这里刷新硬件模式，避免启动时冲突
            }
            catch (Exception ex)
            {
                LogService.Error($"初始UI配置加载失败: {ex.Message}");
            }
        }

        /// <summary>
        /// 根据配置初始化SelectedColor
        /// </summary>
        private void InitializeSelectedColorFromConfig(int modeIndex)
        {
            try
            {
                LogService.Debug($"InitializeSelectedColorFromConfig: 初始化模式{modeIndex}的SelectedColor");

                int r, g, b;

                switch (modeIndex)
                {
                    // Unlike LoadColorConfigurationInternal, each channel falls back to 255 on its
                    // own. Stored -1,0,0 gives 255,0,0 here, while that loader would switch to its
                    // whole default color.
                    case 0: // SingleColor
                        r = lightingModeConfig.SingleColorR >= 0 ? lightingModeConfig.SingleColorR : 255;
                        g = lightingModeConfig.SingleColorG >= 0 ? lightingModeConfig.SingleColorG : 255;
                        b = lightingModeConfig.SingleColorB >= 0 ? lightingModeConfig.SingleColorB : 255;
                        LogService.Debug($"InitializeSelectedColorFromConfig: SingleColor模式 - RGB({r},{g},{b})");
                        break;
                    case 3: // Breath
                        r = lightingModeConfig.BreathR >= 0 ? lightingModeConfig.BreathR : 255;
                        g = lightingModeConfig.BreathG >= 0 ? lightingModeConfig.BreathG : 255;
                        b = lightingModeConfig.BreathB >= 0 ? lightingModeConfig.BreathB : 255;
                        LogService.Debug($"InitializeSelectedColorFromConfig: Breath模式 - RGB({r},{g},{b})");
                        break;
                    case 4: // Twinkling
                        r = lightingModeConfig.TwinkR >= 0 ? lightingModeConfig.TwinkR : 255;
                        g = lightingModeConfig.TwinkG >= 0 ? lightingModeConfig.TwinkG : 255;
                        b = lightingModeConfig.TwinkB >= 0 ? lightingModeConfig.TwinkB : 255;
                        LogService.Debug($"InitializeSelectedColorFromConfig: Twink模式 - RGB({r},{g},{b})");
                        break;
                    case 6: // Pulsation
                        r = lightingModeConfig.PulsationR >= 0 ? lightingModeConfig.PulsationR : 255;
                        g = lightingModeConfig.PulsationG >= 0 ? lightingModeConfig.PulsationG : 255;
                        b = lightingModeConfig.PulsationB >= 0 ? lightingModeConfig.PulsationB : 255;
                        LogService.Debug($"InitializeSelectedColorFromConfig: Pulsation模式 - RGB({r},{g},{b})");
                        break;
                    case 7: // Aurora
                        r = lightingModeConfig.AuroraR >= 0 ? lightingModeConfig.AuroraR : 255;
                        g = lightingModeConfig.AuroraG >= 0 ? lightingModeConfig.AuroraG : 255;
                        b = lightingModeConfig.AuroraB >= 0 ? lightingModeConfig.AuroraB : 255;
                        LogService.Debug($"InitializeSelectedColorFromConfig: Aurora模式 - RGB({r},{g},{b})");
                        break;
                    default:
                        r = lightingModeConfig.SelectedColorR >= 0 ? lightingModeConfig.SelectedColorR : 255;
                        g = lightingModeConfig.SelectedColorG >= 0 ? lightingModeConfig.SelectedColorG : 255;
                        b = lightingModeConfig.SelectedColorB >= 0 ? lightingModeConfig.SelectedColorB : 255;
                        LogService.Debug($"InitializeSelectedColorFromConfig: 默认模式 - RGB({r},{g},{b})");
                        break;
                }

                // The backing field is written so startup does not run the setter's config writes,
                // save or hardware send.
                _selectedColor = System.Windows.Media.Color.FromRgb((byte)r, (byte)g, (byte)b);
                
                LogService.Debug($"InitializeSelectedColorFromConfig: SelectedColor初始化完成 - RGB({r},{g},{b})");
            }
            catch (Exception ex)
            {
                LogService.Error($"InitializeSelectedColorFromConfig失败: {ex.Message}");
                // Any failure while reading the configuration leaves the selected color white.
                _selectedColor = System.Windows.Media.Colors.White;
            }
        }


        /// <summary>
        /// 初始化灯效模式，主板被勾选时下发启动硬件配置
        /// </summary>
        private async Task InitializeLightingModeAsync()
        {
            try
            {
                // 读取配置文件保存的索引
                int savedIndex = lightingModeConfig.LightingItem;
                
                // 确保索引有效
                if (savedIndex < 0 || savedIndex >= LEDEffects.Count)
                {
                    savedIndex = 0;
                    LogService.Warning($"无效的灯光索引，使用默认值: {savedIndex}");
                }
                
                // 【关键】首先加载当前选择模式的所有配置（覆盖LightingModeConfig）
                LoadModeConfiguration(savedIndex);
                
                // 更新UI选中状态
                for (int i = 0; i < LEDEffects.Count; i++)
                {
                    // This reapplies the same single selection LoadInitialConfiguration made, now
                    // after LoadModeConfiguration has reloaded the mode's settings.
                    LEDEffects[i].IsSelected = (i == savedIndex);
                }
                
                // 只有在主板被选中的情况下才应用灯效硬件配置
                if (InterfaceOptions?.Any(i => i.IsChecked) == true)
                {
                    // 硬件初始化 - 仅在应用启动时发送一次配置，使用统一的灯光模式管理器
                    await PerformStartupHardwareInitialization(savedIndex);
                    
                    // 记录最终的配置值
                    LogService.Debug($"启动初始化完成: 模式={savedIndex}, 亮度={SelectedBrightness}, 速度={SelectedSpeed}");
                }
                else
                {
                    // Reached when no interface is checked or InterfaceOptions is null, because a
                    // null-conditional result compared with == true is false.
                    LogService.Debug($"启动时主板未勾选，跳过主板硬件模式与参数下发");
                }
            }
            catch (Exception ex)
            {
                // Exceptions are caught here, so the catch in the constructor's Task.Run sees only
                // failures thrown outside this method.
                LogService.Error($"初始化灯效失败: {ex.Message}");
            }
        }
    }
}
