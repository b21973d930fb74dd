/*
 * Holds the bindable state of the LED lighting page and decides where the lighting-mode settings
 * are read from and written to. Loading and saving check the X870E, X870A and MA07 flags in that
 * order: a matching board keeps its mode in the MultiDeviceConfiguration section of its own device
 * config, and any other board uses the general lighting-mode file. The select-all properties form
 * two levels: the mainboard, memory and graphics flags feed IsAllDevicesSelectAll, and the
 * _isUpdating… flags stop a change that passes between the levels from coming back in a loop. Some
 * view refreshes call non-public methods of the View by reflection on the UI dispatcher.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Threading;
using Newtonsoft.Json;
using Prism.Commands;
using Prism.Mvvm;
using JALRELIX.V2.Config.LightAdjustment;
using JALRELIX.V2.Services;
using JALRELIX.V2.Services.LightAdjustment;
using JALRELIX.V2.Views.LightAdjustment;
using GraphicsModeConfig = JALRELIX.V2.Config.LightAdjustment.GraphicsModeConfig;
using LightingModeConfig = JALRELIX.V2.Config.LightAdjustment.LightingModeConfig;
using MemoryDeviceConfig = JALRELIX.V2.Config.LightAdjustment.MemoryDeviceConfig;
using SettingConfig = JALRELIX.V2.Config.LightAdjustment.SettingConfig;

namespace JALRELIX.V2.ViewModels.LightAdjustment;

/// <summary>
/// LightAdjustment界面的ViewModel类，负责处理LED灯效控制界面的数据和逻辑
/// </summary>
public partial class LightAdjustmentViewModel : BindableBase
{
    private ConfigurationItem _selectedConfiguration;

    private bool _isSettingsVisible;

    /// <summary>
    /// Prism's SetProperty stores the value and raises PropertyChanged only when the new value
    /// differs from the old one, so assigning the same item again does not notify the view.
    /// </summary>
    public ConfigurationItem SelectedConfiguration
    {
        get => _selectedConfiguration;
        set
        {
            SetProperty(ref _selectedConfiguration, value);
        }
    }

    public bool IsSettingsVisible
    {
        get => _isSettingsVisible;
        set
        {
            SetProperty(ref _isSettingsVisible, value);
        }
    }

    // 配置变更标志
    private bool _hasUnsavedChanges = false;

    public bool HasUnsavedChanges
    {
        get => _hasUnsavedChanges;
        // The setter is private, so only this class can raise or clear the unsaved-changes flag,
        // while bindings can still read it.
        private set
        {
            SetProperty(ref _hasUnsavedChanges, value);
        }
    }

    // 设置配置类，用于管理按钮点击时的可用性，当点击按钮将复位为-1，代表默认可点击
    private SettingConfig settingConfig;

    // 配置管理器
    private readonly ConfigurationManager _configurationManager;

    // 当前页面配置数据
    private ConfigurationPageData _currentPageData;

    // 实时控制开关状态
    private bool _enableRealtimeControl = false;

    // 灯效模式配置
    private LightingModeConfig lightingModeConfig = new LightingModeConfig();

    // 判断是否为X870E主板的标志
    private bool _isX870EMotherboard;

    // X870A主板检测
    private bool _isX870AMotherboard;

    /// <summary>
    /// 获取一个值，指示当前是否为X870E主板
    /// </summary>
    public bool IsX870EMotherboard
    {
        get => _isX870EMotherboard;
        // These board flags choose the branch in LoadLightingModeConfiguration,
        // SaveLightingModeConfiguration, GetDeviceConfigPaths and GetMultiDeviceConfigPath, so
        // they must be set before any of those run.
        private set => SetProperty(ref _isX870EMotherboard, value);
    }

    /// <summary>
    /// 获取一个值，指示当前是否为X870A主板
    /// </summary>
    public bool IsX870AMotherboard
    {
        get => _isX870AMotherboard;
        private set => SetProperty(ref _isX870AMotherboard, value);
    }

    // MA07主板检测
    private bool _isMA07Motherboard;

    /// <summary>
    /// 获取一个值，指示当前是否为MA07主板
    /// </summary>
    public bool IsMA07Motherboard
    {
        get => _isMA07Motherboard;
        private set => SetProperty(ref _isMA07Motherboard, value);
    }

    // B850A-Phantom Link主板检测
    private bool _isB850APhantomLinkMotherboard;

    /// <summary>
    /// 获取一个值，指示当前是否为B850A-Phantom Link主板
    /// </summary>
    public bool IsB850APhantomLinkMotherboard
    {
        get => _isB850APhantomLinkMotherboard;
        // This flag is not checked by the load or save routing in this file, so a board marked
        // only by it takes the general lighting-mode file path.
        private set => SetProperty(ref _isB850APhantomLinkMotherboard, value);
    }
    /// <summary>
    /// File path for the memory device config, fixed at construction because the field is readonly.
    /// </summary>
    private readonly string _memoryDeviceConfigFilePath;
    private MemoryDeviceConfig _memoryDeviceConfig; // 内存设备配置，包含每个设备的颜色设置
    private readonly string _memorySoftMemoryConfigFilePath;
    /// <summary>
    /// Loaded and saved separately from the lighting-mode routing below, which never touches it.
    /// </summary>
    private MemorySoftMemoryConfig _memorySoftMemoryConfig; // Soft-Memory 软硬件交互配置
    public Config.LightAdjustment.GraphicsModeConfig _graphicsModeConfig; // 显卡设备配置，包含每个设备的颜色设置和公共特效参数
    /// <summary>
    /// For X870E boards, the MultiDeviceConfiguration section of this object replaces the general
    /// lighting-mode file: Load reads from it and Save overwrites it.
    /// </summary>
    private X870EDeviceConfig _x870EDeviceConfig; // X870E设备配置，包含主板上各灯效设备的详细配置
    private X870ADeviceConfig _x870ADeviceConfig; // X870A设备配置，包含主板上各灯效设备的详细配置
    private MA07DeviceConfig _ma07DeviceConfig; // MA07设备配置，包含主板上各灯效设备的详细配置

    // 加载灯效模式配置，特定主板从设备配置中读取，其它主板使用通用配置文件
    private void LoadLightingModeConfiguration()
    {
        // The order of the checks matters. If more than one flag were set, the first match among
        // X870E, X870A and MA07 wins, and every board branch returns before the general path.
        if (IsX870EMotherboard)
        {
            LogService.Debug("==== X870E主板配置加载流程开始 ====");
            LogService.Debug("从X870E设备配置加载灯效模式配置");
            // The device config is reloaded first so that the null check below sees the current
            // file contents rather than an older object.
            LoadX870EDeviceConfig();
            // The null-conditional covers both a device config that failed to load and a config
            // that lacks the lighting section, and both cases take the fallback.
            if (_x870EDeviceConfig?.MultiDeviceConfiguration != null)
            {
                // The conversion builds a new object, so edits to lightingModeConfig do not reach
                // the device config until SaveLightingModeConfiguration replaces its section.
                lightingModeConfig = ConvertFromDeviceLightingConfig(_x870EDeviceConfig.MultiDeviceConfiguration);
                LogService.Debug($"成功从X870E设备配置加载灯效模式配置: LightingItem={_x870EDeviceConfig.MultiDeviceConfiguration.LightingItem}");
                return;
            }
            LogService.Warning("X870E设备配置中没有MultiDeviceConfiguration，使用默认配置");
            LogService.Debug("!!! X870E主板回退到通用配置文件: " + _lightingModeFilePath + " !!!");
            // This fallback reads the general file but writes nothing back. The next save on this
            // board stores the mode into the device config's section, as long as that config is
            // not null.
            lightingModeConfig = LightingModeConfig.Load(_lightingModeFilePath);
            return;
        }

        if (IsX870AMotherboard)
        {
            LogService.Debug("==== X870A主板配置加载流程开始 ====");
            LogService.Debug("从X870A设备配置加载灯效模式配置");
            LoadX870ADeviceConfig();
            // Same pattern as the X870E branch: reload, convert if the section exists, otherwise
            // read the general file.
            if (_x870ADeviceConfig?.MultiDeviceConfiguration != null)
            {
                lightingModeConfig = ConvertFromDeviceLightingConfig(_x870ADeviceConfig.MultiDeviceConfiguration);
                LogService.Debug($"成功从X870A设备配置加载灯效模式配置: LightingItem={_x870ADeviceConfig.MultiDeviceConfiguration.LightingItem}");
                return;
            }
            LogService.Warning("X870A设备配置中没有MultiDeviceConfiguration，使用默认配置");
            LogService.Debug("!!! X870A主板回退到通用配置文件: " + _lightingModeFilePath + " !!!");
            lightingModeConfig = LightingModeConfig.Load(_lightingModeFilePath);
            return;
        }

        if (IsMA07Motherboard)
        {
            LogService.Debug("==== MA07主板配置加载流程开始 ====");
            LogService.Debug("从MA07设备配置加载灯效模式配置");
            LoadMA07DeviceConfig();
            // Same pattern for MA07 boards, with the same fallback to the general file.
            if (_ma07DeviceConfig?.MultiDeviceConfiguration != null)
            {
                lightingModeConfig = ConvertFromDeviceLightingConfig(_ma07DeviceConfig.MultiDeviceConfiguration);
                LogService.Debug($"成功从MA07设备配置加载灯效模式配置: LightingItem={_ma07DeviceConfig.MultiDeviceConfiguration.LightingItem}");
                return;
            }
            LogService.Warning("MA07设备配置中没有MultiDeviceConfiguration，使用默认配置");
            LogService.Debug("!!! MA07主板回退到通用配置文件: " + _lightingModeFilePath + " !!!");
            lightingModeConfig = LightingModeConfig.Load(_lightingModeFilePath);
            return;
        }

        // This path is reached only when none of the three board flags is set.
        LogService.Debug("==== 普通主板配置加载流程开始 ====");
        LogService.Debug("普通主板使用通用配置文件: " + _lightingModeFilePath);
        lightingModeConfig = LightingModeConfig.Load(_lightingModeFilePath);
    }

    // 将设备灯效配置转换为灯效模式配置
    private LightingModeConfig ConvertFromDeviceLightingConfig(DeviceLightingConfig deviceConfig)
    {
        // Each field is copied as is, with no range checks in this direction. Any
        // LightingModeConfig field left out of this initializer keeps the default that the
        // constructor gives it.
        return new LightingModeConfig
        {
            LightingItem = deviceConfig.LightingItem,
            SelectedBrightness = deviceConfig.SelectedBrightness,
            SelectedSpeed = deviceConfig.SelectedSpeed,
            SelectedColorR = deviceConfig.SelectedColorR,
            SelectedColorG = deviceConfig.SelectedColorG,
            SelectedColorB = deviceConfig.SelectedColorB,

            // 各特效亮度
            SingleColorBrightness = deviceConfig.SingleColorBrightness,
            RainbowBrightness = deviceConfig.RainbowBrightness,
            SerialBrightness = deviceConfig.SerialBrightness,
            BreathBrightness = deviceConfig.BreathBrightness,
            Music1Brightness = deviceConfig.Music1Brightness,
            TwinkBrightness = deviceConfig.TwinkBrightness,
            ShootingStarBrightness = deviceConfig.ShootingStarBrightness,
            PulsationBrightness = deviceConfig.PulsationBrightness,
            AuroraBrightness = deviceConfig.AuroraBrightness,

            // 各特效速度
            RainbowSpeed = deviceConfig.RainbowSpeed,
            SerialSpeed = deviceConfig.SerialSpeed,
            BreathSpeed = deviceConfig.BreathSpeed,
            Music1Speed = deviceConfig.Music1Speed,
            TwinkSpeed = deviceConfig.TwinkSpeed,
            ShootingStarSpeed = deviceConfig.ShootingStarSpeed,
            PulsationSpeed = deviceConfig.PulsationSpeed,
            AuroraSpeed = deviceConfig.AuroraSpeed,

            // 各特效颜色
            SingleColorR = deviceConfig.SingleColorR,
            SingleColorG = deviceConfig.SingleColorG,
            SingleColorB = deviceConfig.SingleColorB,
            BreathR = deviceConfig.BreathR,
            BreathG = deviceConfig.BreathG,
            BreathB = deviceConfig.BreathB,
            TwinkR = deviceConfig.TwinkR,
            TwinkG = deviceConfig.TwinkG,
            TwinkB = deviceConfig.TwinkB,
            PulsationR = deviceConfig.PulsationR,
            PulsationG = deviceConfig.PulsationG,
            PulsationB = deviceConfig.PulsationB,
            AuroraR = deviceConfig.AuroraR,
            AuroraG = deviceConfig.AuroraG,
            AuroraB = deviceConfig.AuroraB,

            // 取色盘状态
            HSVBrightness = deviceConfig.HSVBrightness,
            CirThumbPointX = deviceConfig.CirThumbPointX,
            CirThumbPointY = deviceConfig.CirThumbPointY
        };
    }

    // 保存灯效模式配置，特定主板写入设备配置，其它主板写入通用配置文件
    private void SaveLightingModeConfiguration()
    {
        LogService.Debug("==== SaveLightingModeConfiguration 被调用 ====");
        LogService.Debug($"主板类型: X870E={IsX870EMotherboard}, X870A={IsX870AMotherboard}, MA07={IsMA07Motherboard}");
        LogService.Debug($"当前LightingItem={lightingModeConfig.LightingItem}");

        // The branch order matches LoadLightingModeConfiguration, so a board reads and writes the
        // same store.
        if (IsX870EMotherboard)
        {
            LogService.Debug(">>> X870E主板保存流程 <<<");
            // If the device config is null, the save is dropped after logging. Unlike loading,
            // there is no fallback to the general file, so the edits are lost on this path.
            if (_x870EDeviceConfig != null)
            {
                // The whole lighting section is replaced by a freshly converted object before the
                // device-config save is called, so fields set only on the old section object are
                // not carried over.
                _x870EDeviceConfig.MultiDeviceConfiguration = ConvertToDeviceLightingConfig(lightingModeConfig);
                SaveX870EDeviceConfig();
                LogService.Debug("✓ 成功保存X870E灯效模式配置到设备配置文件");
                return;
            }
            // Returns without writing the general file, so this board's settings never mix into
            // the shared file.
            LogService.Error("✗ X870E设备配置为null，无法保存");
            return;
        }

        if (IsX870AMotherboard)
        {
            LogService.Debug(">>> X870A主板保存流程 <<<");
            if (_x870ADeviceConfig != null)
            {
                _x870ADeviceConfig.MultiDeviceConfiguration = ConvertToDeviceLightingConfig(lightingModeConfig);
                SaveX870ADeviceConfig();
                LogService.Debug("✓ 成功保存X870A灯效模式配置到设备配置文件");
                return;
            }
            LogService.Error("✗ X870A设备配置为null，无法保存");
            return;
        }

        // MA07 follows the same replace-then-save steps and the same null handling as the two
        // branches above.
        if (IsMA07Motherboard)
        {
            LogService.Debug(">>> MA07主板保存流程 <<<");
            if (_ma07DeviceConfig != null)
            {
                _ma07DeviceConfig.MultiDeviceConfiguration = ConvertToDeviceLightingConfig(lightingModeConfig);
                SaveMA07DeviceConfig();
                LogService.Debug("✓ 成功保存MA07灯效模式配置到设备配置文件");
                return;
            }
            LogService.Error("✗ MA07设备配置为null，无法保存");
            return;
        }

        LogService.Debug(">>> 普通主板保存流程 <<<");
        LogService.Debug("保存路径: " + _lightingModeFilePath);
        // Other boards write the full LightingModeConfig to the path that
        // LoadLightingModeConfiguration reads, so a save followed by a load round-trips.
        lightingModeConfig.Save(_lightingModeFilePath);
        LogService.Debug("✓ 成功保存普通主板灯效模式配置到独立文件");
    }

    // 将灯效模式配置转换为设备灯效配置，颜色分量限制在0-255之间
    private DeviceLightingConfig ConvertToDeviceLightingConfig(LightingModeConfig lightingConfig)
    {
        // Clamping comes before the cast because an unchecked byte cast wraps around. For example,
        // 300 becomes Min(255, 300) = 255, while a direct cast would give 44, and -5 becomes
        // Max(0, -5) = 0. A value of 128 passes unchanged.
        byte ToByte(int value) => (byte)Math.Max(0, Math.Min(255, value));

        // Only the colour channels are clamped. Brightness, speed, HSVBrightness and the
        // colour-wheel thumb coordinates are copied without limits.
        return new DeviceLightingConfig
        {
            LightingItem = lightingConfig.LightingItem,
            SelectedBrightness = lightingConfig.SelectedBrightness,
            SelectedSpeed = lightingConfig.SelectedSpeed,
            SelectedColorR = ToByte(lightingConfig.SelectedColorR),
            SelectedColorG = ToByte(lightingConfig.SelectedColorG),
            SelectedColorB = ToByte(lightingConfig.SelectedColorB),

            // 各特效亮度
            SingleColorBrightness = lightingConfig.SingleColorBrightness,
            RainbowBrightness = lightingConfig.RainbowBrightness,
            SerialBrightness = lightingConfig.SerialBrightness,
            BreathBrightness = lightingConfig.BreathBrightness,
            Music1Brightness = lightingConfig.Music1Brightness,
            TwinkBrightness = lightingConfig.TwinkBrightness,
            ShootingStarBrightness = lightingConfig.ShootingStarBrightness,
            PulsationBrightness = lightingConfig.PulsationBrightness,
            AuroraBrightness = lightingConfig.AuroraBrightness,

            // 各特效速度
            RainbowSpeed = lightingConfig.RainbowSpeed,
            SerialSpeed = lightingConfig.SerialSpeed,
            BreathSpeed = lightingConfig.BreathSpeed,
            Music1Speed = lightingConfig.Music1Speed,
            TwinkSpeed = lightingConfig.TwinkSpeed,
            ShootingStarSpeed = lightingConfig.ShootingStarSpeed,
            PulsationSpeed = lightingConfig.PulsationSpeed,
            AuroraSpeed = lightingConfig.AuroraSpeed,

            // 各特效颜色
            SingleColorR = ToByte(lightingConfig.SingleColorR),
            SingleColorG = ToByte(lightingConfig.SingleColorG),
            SingleColorB = ToByte(lightingConfig.SingleColorB),
            BreathR = ToByte(lightingConfig.BreathR),
            BreathG = ToByte(lightingConfig.BreathG),
            BreathB = ToByte(lightingConfig.BreathB),
            TwinkR = ToByte(lightingConfig.TwinkR),
            TwinkG = ToByte(lightingConfig.TwinkG),
            TwinkB = ToByte(lightingConfig.TwinkB),
            PulsationR = ToByte(lightingConfig.PulsationR),
            PulsationG = ToByte(lightingConfig.PulsationG),
            PulsationB = ToByte(lightingConfig.PulsationB),
            AuroraR = ToByte(lightingConfig.AuroraR),
            AuroraG = ToByte(lightingConfig.AuroraG),
            AuroraB = ToByte(lightingConfig.AuroraB),

            // 取色盘状态
            HSVBrightness = lightingConfig.HSVBrightness,
            CirThumbPointX = lightingConfig.CirThumbPointX,
            CirThumbPointY = lightingConfig.CirThumbPointY
        };
    }

    /// <summary>
    /// 获取当前灯效模式
    /// </summary>
    public int CurrentLightingMode
    {
        get
        {
            // Reports mode 0 when lightingModeConfig is null rather than throwing, so bindings can
            // read this property before a configuration is loaded.
            return lightingModeConfig?.LightingItem ?? 0;
        }
    }

    #region 命令定义

    // 初始化命令
    public DelegateCommand<ConfigurationItem> SelectConfigurationCommand { get; }
    /// <summary>
    /// Each command is exposed with a getter only, so it must be assigned once in a constructor and
    /// cannot be swapped later.
    /// </summary>
    public DelegateCommand<ConfigurationItem> ConfirmCommand { get; }
    public DelegateCommand<ConfigurationItem> DeleteCommand { get; }
    public DelegateCommand AddConfigurationCommand { get; }
    public DelegateCommand ConfirmLightingSettingsCommand { get; }
    public DelegateCommand ApplyLightingSettingsCommand { get; }

    #endregion

    // 添加LED特效列表属性
    private ObservableCollection<LEDEffectItem> _ledEffects;
    public ObservableCollection<LEDEffectItem> LEDEffects
    {
        get => _ledEffects;
        // Replacing the collection raises PropertyChanged for LEDEffects. Adding or removing items
        // in place is reported by the ObservableCollection itself instead.
        set => SetProperty(ref _ledEffects, value);
    }

    // 内存灯效特效列表
    private ObservableCollection<MemoryLEDEffectItem> _memoryLedEffects;
    public ObservableCollection<MemoryLEDEffectItem> MemoryLEDEffects
    {
        get => _memoryLedEffects;
        set => SetProperty(ref _memoryLedEffects, value);
    }

    // 显卡灯效特效列表
    private ObservableCollection<GraphicsLEDEffectItem> _graphicsLedEffects;
    public ObservableCollection<GraphicsLEDEffectItem> GraphicsLEDEffects
    {
        get => _graphicsLedEffects;
        set => SetProperty(ref _graphicsLedEffects, value);
    }

    // 接口选项列表 - 使用ObservableCollection允许动态添加/移除
    private ObservableCollection<InterfaceItem> _interfaceOptions;
    public ObservableCollection<InterfaceItem> InterfaceOptions
    {
        get => _interfaceOptions;
        // The setter is private. NotifyUIToSwitchToMainboard uses it to force a rebind by setting
        // null and then the same instance again.
        private set => SetProperty(ref _interfaceOptions, value);
    }

    // 内存选项列表
    private ObservableCollection<MemoryItem> _memoryOptions;
    public ObservableCollection<MemoryItem> MemoryOptions
    {
        get => _memoryOptions;
        private set
        {
            // The device-presence state is recomputed after every assignment, even when
            // SetProperty finds no change, because its return value is not checked.
            SetProperty(ref _memoryOptions, value);
            // Only whole-collection assignment passes through here. Adding or removing items in
            // the existing collection does not update HasMemoryDevices on this path.
            UpdateHasMemoryDevicesState();
        }
    }

    // 内存设备存在状态
    private bool _hasMemoryDevices;
    public bool HasMemoryDevices
    {
        get => _hasMemoryDevices;
        private set
        {
            // Logs every assignment, including ones equal to the current value, while SetProperty
            // notifies only on a real change.
            LogService.Debug($"HasMemoryDevices属性变更: {_hasMemoryDevices} -> {value}");
            SetProperty(ref _hasMemoryDevices, value);
        }
    }

    // 内存选择全选状态
    private bool _isMemorySelectAll;
    public bool IsMemorySelectAll
    {
        get => _isMemorySelectAll;
        // Unlike IsMainboardSelectAll, this setter only stores and notifies. Checking or clearing
        // the individual memory items has to happen elsewhere.
        set => SetProperty(ref _isMemorySelectAll, value);
    }

    // 内存全选状态更新标志，避免循环触发
    private bool _isUpdatingMemoryCheckboxes = false;

    // 显卡选项列表
    private ObservableCollection<GraphicsItem> _graphicsOptions;
    public ObservableCollection<GraphicsItem> GraphicsOptions
    {
        get => _graphicsOptions;
        private set
        {
            SetProperty(ref _graphicsOptions, value);
            // Same pattern as MemoryOptions: only whole-collection assignment updates
            // HasGraphicsDevice.
            UpdateHasGraphicsDeviceState();
        }
    }

    // 显卡设备存在状态
    private bool _hasGraphicsDevice;
    public bool HasGraphicsDevice
    {
        get => _hasGraphicsDevice;
        private set
        {
            LogService.Debug($"HasGraphicsDevice属性变更: {_hasGraphicsDevice} -> {value}");
            SetProperty(ref _hasGraphicsDevice, value);
        }
    }

    // 显卡选择全选状态
    private bool _isGraphicsSelectAll;
    public bool IsGraphicsSelectAll
    {
        get => _isGraphicsSelectAll;
        set => SetProperty(ref _isGraphicsSelectAll, value);
    }

    // 显卡全选状态更新标志，避免循环触发
    private bool _isUpdatingGraphicsCheckboxes = false;

    // 显卡状态还原标志，避免在Loaded事件中期间触发相互排斥逻辑
    private bool _isRestoringGraphicsState = false;

    // 显卡面板展开状态，确保窗口重新打开时状态持久化
    public bool IsGraphicsPanelExpanded
    {
        // The expanded state lives in the view model, so it survives when the window is closed and
        // reopened against the same instance.
        get => _isGraphicsPanelExpanded;
        set => SetProperty(ref _isGraphicsPanelExpanded, value);
    }

    // 所有设备全选标志
    private bool _isAllDevicesSelectAll;
    public bool IsAllDevicesSelectAll
    {
        get => _isAllDevicesSelectAll;
        set
        {
            // The change handler runs only when the value actually changes.
            // UpdateAllDevicesSelectAllState bypasses this setter on purpose.
            if (SetProperty(ref _isAllDevicesSelectAll, value))
            {
                // Pushes the new value down to the mainboard, memory and graphics select-all
                // flags.
                OnAllDevicesSelectAllChanged();
            }
        }
    }

    // 所有设备全选状态更新标志，避免循环触发
    private bool _isUpdatingAllDevicesCheckbox = false;

    // 底部控制面板的灯效列表
    private ObservableCollection<LEDEffectItem> _allDevicesLEDEffects;
    public ObservableCollection<LEDEffectItem> AllDevicesLEDEffects
    {
        get => _allDevicesLEDEffects;
        set => SetProperty(ref _allDevicesLEDEffects, value);
    }

    // 所有设备彩色开关状态
    public bool IsAllDevicesColorEnabled
    {
        get => _isAllDevicesColorEnabled;
        set
        {
            // The view's control states are refreshed only on a real change, so setting the same
            // value again does no reflective call.
            if (SetProperty(ref _isAllDevicesColorEnabled, value))
            {
                // 当所有设备彩色开关状态变更时，通知UI更新控件状态
                NotifyAllDevicesControlStatesChanged();
            }
        }
    }

    // 所有设备速度开关状态
    private bool _isAllDevicesSpeedEnabled;
    public bool IsAllDevicesSpeedEnabled
    {
        get => _isAllDevicesSpeedEnabled;
        set
        {
            if (SetProperty(ref _isAllDevicesSpeedEnabled, value))
            {
                // 当所有设备速度开关状态变更时，通知UI更新控件状态
                NotifyAllDevicesControlStatesChanged();
            }
        }
    }

    // 所有设备亮度开关状态
    private bool _isAllDevicesBrightnessEnabled;
    public bool IsAllDevicesBrightnessEnabled
    {
        get => _isAllDevicesBrightnessEnabled;
        set
        {
            if (SetProperty(ref _isAllDevicesBrightnessEnabled, value))
            {
                // 当所有设备亮度开关状态变更时，通知UI更新控件状态
                NotifyAllDevicesControlStatesChanged();
            }
        }
    }

    // 当所有设备彩色开关状态变更时，通知UI更新控件状态
    private void NotifyAllDevicesControlStatesChanged()
    {
        // Nothing happens when no View is attached. Dispatcher.Invoke runs the lambda on the UI
        // thread and blocks the caller until it finishes.
        if (View != null)
        {
            // 通过反射调用View的UpdateAllDevicesControlStates方法
            Application.Current.Dispatcher.Invoke(() =>
            {
                // Only non-public instance methods match these binding flags. If the method is
                // renamed or made public, the lookup returns null and the refresh is silently
                // skipped.
                var method = View.GetType().GetMethod("UpdateAllDevicesControlStates",
                    System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);

                // Passing null as the arguments requires the matched method to take no parameters.
                method?.Invoke(View, null);
            });
        }
    }

    // 当所有设备全选状态变更时，同步所有子选项的全选状态
    private void OnAllDevicesSelectAllChanged()
    {
        // Setting IsMainboardSelectAll below runs OnMainboardSelectAllChanged, which calls
        // UpdateAllDevicesSelectAllState. With this flag set, that call returns early instead of
        // overwriting the parent value in the middle of the sync.
        if (!_isUpdatingAllDevicesCheckbox)
        {
            _isUpdatingAllDevicesCheckbox = true;
            try
            {
                LogService.Debug($"所有设备全选状态变化: {IsAllDevicesSelectAll}");

                // 同步所有设备类型的全选状态
                IsMainboardSelectAll = IsAllDevicesSelectAll;
                // These two setters only store and notify, so this method by itself does not check
                // or clear any memory or graphics items.
                IsMemorySelectAll = IsAllDevicesSelectAll;
                IsGraphicsSelectAll = IsAllDevicesSelectAll;

                LogService.Debug($"已同步所有设备类型全选状态为: {IsAllDevicesSelectAll}");
            }
            finally
            {
                // Resetting in finally keeps the guard from staying stuck on true if a setter
                // above throws, which would otherwise block all later syncs.
                _isUpdatingAllDevicesCheckbox = false;
            }
        }
    }

    // 更新所有设备全选状态的方法
    private void UpdateAllDevicesSelectAllState()
    {
        // Skipped while OnAllDevicesSelectAllChanged is pushing values down, so the parent is not
        // recomputed from half-updated children.
        if (!_isUpdatingAllDevicesCheckbox)
        {
            _isUpdatingAllDevicesCheckbox = true;
            try
            {
                // 全选状态为：所有板块全选 AND 所有内存条全选 AND 所有显卡全选
                bool newState = IsMainboardSelectAll &&
                               IsMemorySelectAll &&
                               IsGraphicsSelectAll;

                // A worked example: mainboard true, memory true and graphics false gives false.
                // Nothing changes if that matches the stored value.
                if (_isAllDevicesSelectAll != newState)
                {
                    // Writing the backing field and raising the notification by hand avoids the
                    // property setter. This stops the derived value from being pushed back down to
                    // the children.
                    _isAllDevicesSelectAll = newState;
                    RaisePropertyChanged(nameof(IsAllDevicesSelectAll));

                    LogService.Debug($"更新所有设备全选状态: {newState}");
                }
            }
            finally
            {
                _isUpdatingAllDevicesCheckbox = false;
            }
        }
    }

    // 更新内存设备是否存在的方法
    private void UpdateHasMemoryDevicesState()
    {
        // A null collection and an empty collection both count as no memory devices.
        bool hasDevices = MemoryOptions != null && MemoryOptions.Count > 0;
        LogService.Debug($"UpdateHasMemoryDevicesState: MemoryOptions.Count={MemoryOptions?.Count}, 设置HasMemoryDevices={hasDevices}");
        HasMemoryDevices = hasDevices;
    }

    // 更新显卡设备是否存在的方法
    private void UpdateHasGraphicsDeviceState()
    {
        bool hasDevices = GraphicsOptions != null && GraphicsOptions.Count > 0;
        LogService.Debug($"UpdateHasGraphicsDeviceState: GraphicsOptions.Count={GraphicsOptions?.Count}, 设置HasGraphicsDevice={hasDevices}");
        HasGraphicsDevice = hasDevices;
    }

    // 更新内存全选状态的方法
    private void UpdateMemorySelectAllState()
    {
        // Any exception is logged and swallowed, so a failure here does not reach the caller that
        // changed a checkbox.
        try
        {
            // 如果正在批量更新，跳过状态检查
            if (_isUpdatingMemoryCheckboxes)
            {
                // A bulk update sets _isUpdatingMemoryCheckboxes so that the state is not
                // recomputed once per item while items change one at a time.
                LogService.Debug("正在批量更新内存设备，跳过全选状态更新");
                return;
            }

            // 内存全选状态：只有当所有内存条都被选中时才全选
            if (MemoryOptions != null && MemoryOptions.Count > 0)
            {
                // With no memory modules, this block is skipped and IsMemorySelectAll keeps its
                // current value.
                int totalCount = MemoryOptions.Count;
                int selectedCount = MemoryOptions.Count(m => m.IsChecked);

                // 只有当全部被选中时才设置为True，否则为False
                bool newState = (selectedCount == totalCount);
                if (IsMemorySelectAll != newState)
                {
                    // Assigns through the property so that bindings get PropertyChanged.
                    IsMemorySelectAll = newState; // 触发PropertyChanged
                    LogService.Debug($"更新内存全选状态: {selectedCount}/{totalCount}, IsMemorySelectAll={IsMemorySelectAll}");
                }
            }

            // 当内存全选状态更新时，检查所有设备全选状态
            UpdateAllDevicesSelectAllState();
        }
        catch (Exception ex)
        {
            LogService.Error("更新内存全选状态失败: " + ex.Message);
        }
    }

    // 通知界面切换到主板模式的方法
    private void NotifyUIToSwitchToMainboard()
    {
        // 强制触发InterfaceOptions的PropertyChanged，让UI更新DataContext
        var tempOptions = InterfaceOptions;
        // SetProperty ignores assigning an equal value, so assigning the same instance directly
        // would raise nothing. Setting null first makes both assignments count as changes, and
        // bindings re-read the unchanged collection.
        InterfaceOptions = null;  // 先设置为null
        InterfaceOptions = tempOptions;  // 再设置回来，触发PropertyChanged

        LogService.Debug("通知界面切换到主板模式");
    }

    // 灯效控制器
    private LightingEffectController _lightingController;

    // 添加EneLedService属性
    public EneLedService EneLedService => _eneLedService;
    /// <summary>
    /// Readonly, so the service instance is fixed for the life of the view model and is shared
    /// through the EneLedService property.
    /// </summary>
    private readonly EneLedService _eneLedService;

    // 统一控制开关属性
    private bool _isUnifiedControl;
    public bool IsUnifiedControl
    {
        get => _isUnifiedControl;
        set => SetProperty(ref _isUnifiedControl, value);
    }

    // 标志：正在加载配置，防止传感器读取覆盖配置
    private bool _isLoadingConfiguration = false;
    
    // 添加面板展开状态属性
    public bool IsMainPanelExpanded
    {
        get => _isMainPanelExpanded;
        set
        {
            // Only the flag is stored; expanding or collapsing the panel is left to whatever binds
            // to it.
            SetProperty(ref _isMainPanelExpanded, value);
        }
    }

    // 内存面板展开状态，确保窗口重新打开时状态持久化
    public bool IsMemoryPanelExpanded
    {
        get => _isMemoryPanelExpanded;
        set
        {
            SetProperty(ref _isMemoryPanelExpanded, value);
        }
    }

    // 添加一个枚举类型定义最后操作的设备类型
    public enum LastOperationDeviceType
    {
        /// <summary>
        /// None is the starting value, used before any device group has been operated on.
        /// </summary>
        None,
        Mainboard,
        Memory,
        Graphics
    }

    // 添加最后操作设备属性
    private LastOperationDeviceType _lastOperationDevice = LastOperationDeviceType.None;
    /// <summary>
    /// OnMainboardSelectAllChanged sets this to Mainboard before it decides whether to sync the
    /// panel to the mainboard.
    /// </summary>
    public LastOperationDeviceType LastOperationDevice
    {
        get => _lastOperationDevice;
        set => SetProperty(ref _lastOperationDevice, value);
    }

    // 添加IsMainboardSelectAll属性
    private bool _isMainboardSelectAll;
    public bool IsMainboardSelectAll
    {
        get => _isMainboardSelectAll;
        set
        {
            // The handler runs only on a real change. Assigning the same value does not re-check
            // the interfaces or save the configs.
            if (SetProperty(ref _isMainboardSelectAll, value))
            {
                OnMainboardSelectAllChanged();
            }
        }
    }

    // 主板全选状态变化时，同步所有主板接口的选中状态并保存设备配置
    private void OnMainboardSelectAllChanged()
    {
        // When InterfaceOptions is null the new value is stored, but no items are updated and no
        // configs are saved.
        if (!_isUpdatingCheckboxes && InterfaceOptions != null)
        {
            // While this flag is true, the handler will not run again if an item change feeds back
            // into IsMainboardSelectAll.
            _isUpdatingCheckboxes = true;
            try
            {
                LastOperationDevice = LastOperationDeviceType.Mainboard;
                LogService.Debug("主板全选状态变化，设置LastOperationDevice为Mainboard");

                foreach (var item in InterfaceOptions)
                {
                    // Every interface takes the new select-all value, so clearing select-all also
                    // clears each interface.
                    item.IsChecked = IsMainboardSelectAll;
                }

                // The parent all-devices flag is recomputed after the children change, so it
                // reflects the new mainboard state.
                UpdateAllDevicesSelectAllState();

                // Switching to the mainboard view happens only when selecting, not when clearing,
                // and only when a memory collection exists.
                if (IsMainboardSelectAll && MemoryOptions != null)
                {
                    if (LastOperationDevice == LastOperationDeviceType.Mainboard)
                    {
                        // Rebinds InterfaceOptions before the panel sync, so the view reads the
                        // current mainboard data.
                        NotifyUIToSwitchToMainboard();

                        if (View != null)
                        {
                            // 通过反射调用View的SyncPanelWithSelectedSource方法
                            Application.Current.Dispatcher.Invoke(() =>
                            {
                                // The lookup needs a non-public instance method that takes one
                                // argument, which receives this view model.
                                var method = View.GetType().GetMethod("SyncPanelWithSelectedSource",
                                    System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);

                                // A missing method is skipped without logging, so the panel simply
                                // stays as it was.
                                if (method != null)
                                {
                                    method.Invoke(View, new object[] { this });
                                    LogService.Debug("OnMainboardSelectAllChanged: 直接调用SyncPanelWithSelectedSource完成");
                                }
                            });
                        }
                    }
                    else
                    {
                        LogService.Debug("主板全选：最后操作为内存设备，跳过清除内存选择");
                    }
                }

                // The border visibility is updated before saving so that the saved configs and the
                // view agree on the new selection.
                UpdateMainBoardArgbBorderVisibility();
                // The three device-config saves are called one after another with no board-flag
                // check here.
                SaveX870EDeviceConfig();
                SaveX870ADeviceConfig();
                SaveMA07DeviceConfig();
            }
            finally
            {
                // Released in finally so that a failed save does not leave later select-all
                // changes ignored.
                _isUpdatingCheckboxes = false;
            }
        }
    }

    // 主板全选状态更新标志，避免循环触发
    private bool _isUpdatingCheckboxes = false;

    // 添加选中的MemoryItem属性
    private MemoryItem _selectedMemoryItem;

    // 速度与亮度字段
    private double _selectedSpeed;
    private double _selectedBrightness;

    // 添加标志来防止循环同步
    private bool _isLoadingColorConfiguration = false;

    // 添加当前单选模式的设备类型跟踪
    private string _currentSingleSelectedDevice; // "Mainboard"、"Memory" 或 "Graphics"

    private Dictionary<string, string> GetDeviceConfigPaths()
    {
        // The check order here is X870A, X870E, then MA07, which differs from the X870E-first
        // order used when loading and saving the lighting mode.
        if (IsX870AMotherboard)
        {
            return _x870ADeviceConfigPaths;
        }
        else if (IsX870EMotherboard)
        {
            return _x870EDeviceConfigPaths;
        }
        else if (IsMA07Motherboard)
        {
            return _ma07DeviceConfigPaths;
        }
        else
        {
            // Other boards get a new empty dictionary on each call, so a loop over it does nothing
            // and any entries added to it are discarded.
            return new Dictionary<string, string>();
        }
    }

    private string GetMultiDeviceConfigPath()
    {
        // Uses the same X870A, X870E, MA07 order as GetDeviceConfigPaths.
        if (IsX870AMotherboard)
        {
            return _x870AMultiDeviceConfigPath;
        }
        else if (IsX870EMotherboard)
        {
            return _x870EMultiDeviceConfigPath;
        }
        else if (IsMA07Motherboard)
        {
            return _ma07MultiDeviceConfigPath;
        }
        else
        {
            // Other boards get an empty string, so callers need to check for it before using the
            // result as a file path.
            return "";
        }
    }
}
