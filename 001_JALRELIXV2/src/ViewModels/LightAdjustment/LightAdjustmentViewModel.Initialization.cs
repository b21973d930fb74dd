// LightAdjustmentViewModel模块 - 灯光控制核心功能模块
// 功能: 同步所有模块灯光效果(DRAM、显卡、固态、风扇、主板等)和窗口层控制
// 包含: 内存灯光控制、显卡灯光特效、风扇灯光管理、固态硬盘灯光效果
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Threading.Tasks;
using System.Windows.Threading;
using System.Management;
using Prism.Commands;
using Prism.Mvvm;
using JALRELIX.V2.Services.LightAdjustment;
using JALRELIX.V2.Extension;
using JALRELIX.V2.Config.LightAdjustment;
using JALRELIX.V2.Services;

namespace JALRELIX.V2.ViewModels.LightAdjustment
{
    /// <summary>
    /// 灯光调整视图模型 - 管理所有硬件灯光效果和同步控制
    /// 核心功能：多模式灯效(流水/渐变/呼吸/随机/音乐/光谱)、配置持久化、多窗口同步
    /// 支持设备：内存、显卡、固态硬盘、风扇、主板
    /// </summary>
    public partial class LightAdjustmentViewModel : BindableBase
    {
        /// <summary>
        /// 使用硬件初始化执行模式设置 - 与键盘操作完全一致
        /// 先设置模式和参数，再依次发送颜色、速度、亮度命令
        /// </summary>
        private async System.Threading.Tasks.Task PerformStartupHardwareInitialization(int modeIndex)
        {
            // Any exception from a controller call or helper ends the rest of the command sequence
            // for that mode and is only logged, so the caller always completes normally and never
            // sees the failure.
            try
            {
                LogService.Debug($"开始启动硬件初始化: 模式={modeIndex}");

                // 先设置模式和默认参数，再依次发送颜色、速度、亮度
                // 这与键盘操作完全一致，确保硬件正确初始化
                
                switch (modeIndex)
                {
                    // Static follows the same order as every effect mode here: music mode off,
                    // then the mode's parameters, then brightness, and the mode-enable command
                    // last, with a 10 ms pause between commands.
                    case 0: // Static单色
                        // Every branch starts by turning music mode off before any of its effect
                        // parameters are sent.
                        await _lightingController.EnableMusicModeAsync(false).ConfigureAwait(false);
                        await Task.Delay(10).ConfigureAwait(false);
                        // 获取完整的RGB颜色值
                        var fullStaticColor = GetCurrentModeColor(0);
                        // On the custom boards, GetCurrentModeColor can return _selectedColor
                        // unchanged, alpha included; only the R, G and B channels are sent here.
                        await _lightingController.SetSingleColorAsync(fullStaticColor.R, fullStaticColor.G, fullStaticColor.B).ConfigureAwait(false);
                        await Task.Delay(10).ConfigureAwait(false);
                        // SelectedBrightness goes through ConvertBrightnessToRegisterValue before
                        // it is sent, and that same conversion is used in every branch except OFF.
                        await _lightingController.SetBrightnessAsync(ConvertBrightnessToRegisterValue(SelectedBrightness)).ConfigureAwait(false);
                        await Task.Delay(10).ConfigureAwait(false);
                        // The single-colour mode is switched on only after its colour and
                        // brightness have been written.
                        await _lightingController.EnableSingleColorModeAsync().ConfigureAwait(false);
                        break;

                    // Rainbow sends no colour. It only sets speed and brightness before the mode
                    // is enabled.
                    case 1: // Rainbow彩虹
                        await _lightingController.EnableMusicModeAsync(false).ConfigureAwait(false);
                        await Task.Delay(10).ConfigureAwait(false);
                        // The speed helper takes the mode index as its second argument, so each
                        // mode can map the same SelectedSpeed differently. The uint result is then
                        // cast to byte, which keeps only the low 8 bits; for example, 300 would be
                        // sent as 44.
                        uint rainbowSpeedPercent = (uint)ConvertSpeedLevelToPercentage(SelectedSpeed, 1);
                        await _lightingController.SetRainbowSpeedAsync((byte)rainbowSpeedPercent).ConfigureAwait(false);
                        await Task.Delay(10).ConfigureAwait(false);
                        await _lightingController.SetBrightnessAsync(ConvertBrightnessToRegisterValue(SelectedBrightness)).ConfigureAwait(false);
                        await Task.Delay(10).ConfigureAwait(false);
                        await _lightingController.EnableRainbowModeAsync().ConfigureAwait(false);
                        break;

                    // Serial has the same shape as Rainbow: no colour, then speed, brightness and
                    // the enable command.
                    case 2: // Cycle渐变 (Serial)
                        await _lightingController.EnableMusicModeAsync(false).ConfigureAwait(false);
                        await Task.Delay(10).ConfigureAwait(false);
                        uint serialSpeedPercent = (uint)ConvertSpeedLevelToPercentage(SelectedSpeed, 2);
                        await _lightingController.SetSerialSpeedAsync((byte)serialSpeedPercent).ConfigureAwait(false);
                        await Task.Delay(10).ConfigureAwait(false);
                        await _lightingController.SetBrightnessAsync(ConvertBrightnessToRegisterValue(SelectedBrightness)).ConfigureAwait(false);
                        await Task.Delay(10).ConfigureAwait(false);
                        await _lightingController.EnableSerialModeAsync().ConfigureAwait(false);
                        break;

                    // Unlike Static, Breath sends its colour through UpdateColorForEffectModeAsync
                    // with the mode index 3 rather than SetSingleColorAsync, and no pause follows
                    // the music-off command.
                    case 3: // Breath呼吸 - 实时获取当前选中颜色，支持多色
                        await _lightingController.EnableMusicModeAsync(false).ConfigureAwait(false);
                        // 使用当前SelectedColor而不是硬编码白色
                        var currentBreathColor = GetCurrentModeColor(3);
                        LogService.Debug($"PerformStartupHardwareInitialization: Breath模式设置颜色 - RGB({currentBreathColor.R},{currentBreathColor.G},{currentBreathColor.B})");

                        // 使用UpdateColorForEffectModeAsync设置特效颜色
                        await _lightingController.UpdateColorForEffectModeAsync(currentBreathColor.R, currentBreathColor.G, currentBreathColor.B, 3).ConfigureAwait(false);
                        // This pause separates the colour command from the speed command.
                        await Task.Delay(10).ConfigureAwait(false);
                        // The speed is converted with mode index 3, matching the case label.
                        uint breathSpeedPercent = (uint)ConvertSpeedLevelToPercentage(SelectedSpeed, 3);
                        await _lightingController.SetBreathSpeedAsync((byte)breathSpeedPercent).ConfigureAwait(false);
                        await Task.Delay(10).ConfigureAwait(false);
                        await _lightingController.SetBrightnessAsync(ConvertBrightnessToRegisterValue(SelectedBrightness)).ConfigureAwait(false);
                        await Task.Delay(10).ConfigureAwait(false);
                        await _lightingController.EnableBreathModeAsync().ConfigureAwait(false);
                        break;

                    // Twink uses the same sequence as Breath, with mode index 4 passed to both the
                    // colour and the speed conversion calls.
                    case 4: // Smart红黑色
                        await _lightingController.EnableMusicModeAsync(false).ConfigureAwait(false);
                        // 使用当前SelectedColor而不是硬编码红黑色
                        var currentTwinkColor = GetCurrentModeColor(4);
                        // The colour is logged before it is sent, so the log shows what was
                        // requested even if the send then throws.
                        LogService.Debug($"PerformStartupHardwareInitialization: Twink模式设置颜色 - RGB({currentTwinkColor.R},{currentTwinkColor.G},{currentTwinkColor.B})");

                        // 使用UpdateColorForEffectModeAsync设置特效颜色
                        await _lightingController.UpdateColorForEffectModeAsync(currentTwinkColor.R, currentTwinkColor.G, currentTwinkColor.B, 4).ConfigureAwait(false);
                        await Task.Delay(10).ConfigureAwait(false);
                        uint twinkSpeedPercent = (uint)ConvertSpeedLevelToPercentage(SelectedSpeed, 4);
                        await _lightingController.SetTwinkSpeedAsync((byte)twinkSpeedPercent).ConfigureAwait(false);
                        await Task.Delay(10).ConfigureAwait(false);
                        await _lightingController.SetBrightnessAsync(ConvertBrightnessToRegisterValue(SelectedBrightness)).ConfigureAwait(false);
                        await Task.Delay(10).ConfigureAwait(false);
                        await _lightingController.EnableTwinkModeAsync().ConfigureAwait(false);
                        break;

                    // Meteor sends no colour and goes straight from music-off to the speed
                    // command, without a pause.
                    case 5: // Meteor流星
                        await _lightingController.EnableMusicModeAsync(false).ConfigureAwait(false);
                        uint meteorSpeedPercent = (uint)ConvertSpeedLevelToPercentage(SelectedSpeed, 5);
                        await _lightingController.SetShootingStarSpeedAsync((byte)meteorSpeedPercent).ConfigureAwait(false);
                        await Task.Delay(10).ConfigureAwait(false);
                        await _lightingController.SetBrightnessAsync(ConvertBrightnessToRegisterValue(SelectedBrightness)).ConfigureAwait(false);
                        await Task.Delay(10).ConfigureAwait(false);
                        await _lightingController.EnableShootingStarModeAsync().ConfigureAwait(false);
                        break;

                    // Pulsation reads the SelectedColor property directly instead of calling
                    // GetCurrentModeColor, so neither the custom-board check nor the channel
                    // resync in that helper applies here.
                    case 6: // Pulsation心跳 - 使用当前选中颜色（与创建新窗口时一致）
                        await _lightingController.EnableMusicModeAsync(false).ConfigureAwait(false);
                        var currentPulsationColor = SelectedColor; // 使用当前SelectedColor（包括自定义渐变）
                        // The log text names a different method; the values logged are the ones
                        // sent on the next line.
                        LogService.Debug($"ReEnableCurrentModeAsync: Pulsation模式使用SelectedColor设置颜色 - RGB({currentPulsationColor.R},{currentPulsationColor.G},{currentPulsationColor.B})");
                        await _lightingController.UpdateColorForEffectModeAsync(currentPulsationColor.R, currentPulsationColor.G, currentPulsationColor.B, 6).ConfigureAwait(false);
                        await Task.Delay(10).ConfigureAwait(false);
                        uint pulsationSpeedPercent = (uint)ConvertSpeedLevelToPercentage(SelectedSpeed, 6);
                        await _lightingController.SetPulsationSpeedAsync((byte)pulsationSpeedPercent).ConfigureAwait(false);
                        await Task.Delay(10).ConfigureAwait(false);
                        await _lightingController.SetBrightnessAsync(ConvertBrightnessToRegisterValue(SelectedBrightness)).ConfigureAwait(false);
                        await Task.Delay(10).ConfigureAwait(false);
                        await _lightingController.EnablePulsationModeAsync().ConfigureAwait(false);
                        break;

                    // Aurora mirrors Pulsation: SelectedColor is read directly, and the colour is
                    // sent with mode index 7 before speed and brightness.
                    case 7: // Pictures极光 - 使用当前选中颜色（与创建新窗口时一致）
                        await _lightingController.EnableMusicModeAsync(false).ConfigureAwait(false);
                        var currentAuroraColor = SelectedColor; // 使用当前SelectedColor（包括自定义渐变）
                        LogService.Debug($"ReEnableCurrentModeAsync: Aurora模式使用SelectedColor设置颜色 - RGB({currentAuroraColor.R},{currentAuroraColor.G},{currentAuroraColor.B})");
                        await _lightingController.UpdateColorForEffectModeAsync(currentAuroraColor.R, currentAuroraColor.G, currentAuroraColor.B, 7).ConfigureAwait(false);
                        await Task.Delay(10).ConfigureAwait(false);
                        uint auroraSpeedPercent = (uint)ConvertSpeedLevelToPercentage(SelectedSpeed, 7);
                        await _lightingController.SetAuroraSpeedAsync((byte)auroraSpeedPercent).ConfigureAwait(false);
                        await Task.Delay(10).ConfigureAwait(false);
                        await _lightingController.SetBrightnessAsync(ConvertBrightnessToRegisterValue(SelectedBrightness)).ConfigureAwait(false);
                        await Task.Delay(10).ConfigureAwait(false);
                        await _lightingController.EnableAuroraModeAsync().ConfigureAwait(false);
                        break;

                    // OFF sends only music-off and the close command; no colour, speed or
                    // brightness is written.
                    case 8: // OFF关灯
                        await _lightingController.EnableMusicModeAsync(false).ConfigureAwait(false);
                        await Task.Delay(10).ConfigureAwait(false);
                        await _lightingController.EnableCloseModeAsync().ConfigureAwait(false);
                        break;
                }
                
                // A modeIndex outside 0 to 8 matches no case, so no command is sent, but both the
                // start and the completion lines are still logged.
                LogService.Debug($"硬件初始化完成: 模式={modeIndex}");
            }
            catch (Exception ex)
            {
                // Only the exception message is logged; the stack trace and inner exceptions are
                // dropped.
                LogService.Error($"硬件初始化失败: {ex.Message}");
            }
        }

        // ✅ 从当前颜色获取模式颜色
        private Color GetCurrentModeColor(int modeIndex)
        {
            // 🎯 X870A/X870E/MA07主板：直接使用配置页面数据对应的颜色
            if (IsX870AMotherboard || IsX870EMotherboard || IsMA07Motherboard)
            {
                // The early return happens only when a board flag is set and both _currentPageData
                // and a non-empty _currentConfigurationName are present; otherwise custom boards
                // fall through to the same path as generic boards.
                if (_currentPageData != null && !string.IsNullOrEmpty(_currentConfigurationName))
                {
                    // X870A主板优先使用配置页面数据对应的颜色
                    LogService.Debug($"GetCurrentModeColor: X870A/X870E主板使用配置页面数据，返回当前SelectedColor - RGB({_selectedColor.R},{_selectedColor.G},{_selectedColor.B})");
                    // This path returns the stored colour with its own alpha, while the path below
                    // always builds an opaque colour.
                    return _selectedColor;
                }
            }
            
            var r = _selectedColor.R >= 0 ? _selectedColor.R : 255;
            var g = _selectedColor.G >= 0 ? _selectedColor.G : 255;
            var b = _selectedColor.B >= 0 ? _selectedColor.B : 255;
            
            // The channels are copied into bytes and used to build the returned colour below.
            byte validR = (byte)r;
            byte validG = (byte)g;
            byte validB = (byte)b;
            
            // The mode index is used only in this log line; the colour returned does not depend on
            // it.
            LogService.Debug($"GetCurrentModeColor: 模式{modeIndex}最终返回颜色 - RGB({validR},{validG},{validB})");

            // 同步更新_selectedColor以确保UI显示一致
            var finalColor = System.Windows.Media.Color.FromRgb(validR, validG, validB);
            if (_selectedColor.R != validR || _selectedColor.G != validG || _selectedColor.B != validB)
            {
                LogService.Debug($"GetCurrentModeColor: 同步更新SelectedColor从RGB({_selectedColor.R},{_selectedColor.G},{_selectedColor.B})到RGB({validR},{validG},{validB})");
                _selectedColor = finalColor;
            }

            // Color.FromRgb gives alpha 255, so on this path a stored colour with alpha 128 comes
            // back as fully opaque.
            return finalColor;
        }

        // 监听新的LED效果项目变化
        private void SubscribeToEvents()
        {
            // This handler keeps OnEffectSelectionChanged attached only to items in LEDEffects: it
            // subscribes each added item and unsubscribes each removed one. Items already in the
            // collection are subscribed separately after this handler is set up.
            LEDEffects.CollectionChanged += (s, e) =>
            {
                if (e.NewItems != null)
                {
                    // Each new element is cast to LEDEffectItem; any other element type would
                    // throw InvalidCastException inside the handler.
                    foreach (LEDEffectItem item in e.NewItems)
                        item.PropertyChanged += OnEffectSelectionChanged;
                }
                if (e.OldItems != null)
                {
                    foreach (LEDEffectItem item in e.OldItems)
                        item.PropertyChanged -= OnEffectSelectionChanged;
                }
            };

            // 为现有项目添加事件监听
            foreach (var item in LEDEffects)
                item.PropertyChanged += OnEffectSelectionChanged;
        }

        // 主板类型检测

        private void DetectMotherboardType()
        {
            // On every failure path all four board flags end up false, so the code after this
            // treats the machine as a generic board.
            try
            {
                // ==================== 基于系统主板信息的检测 ====================
                var systemInfo = MainBoardSystemInfo.GetSystemInfo();

                if (systemInfo != null)
                {
                    // Null hardware strings become empty strings, so every Contains check below
                    // returns false instead of throwing.
                    string productName = systemInfo.HwProductName ?? "";
                    string manufacturer = systemInfo.HwManufacturer ?? "";

                    // The vendor check is case-insensitive and passes if the string appears in
                    // either the product name or the manufacturer.
                    bool isSapphire = productName.Contains("SAPPHIRE", StringComparison.OrdinalIgnoreCase) ||
                                      manufacturer.Contains("SAPPHIRE", StringComparison.OrdinalIgnoreCase);

                    // 检测B850A PhantomLink主板（使用X870E逻辑）
                    IsB850APhantomLinkMotherboard = isSapphire &&
                        productName.Contains("B850A", StringComparison.OrdinalIgnoreCase) &&
                        productName.Contains("PhantomLink", StringComparison.OrdinalIgnoreCase);

                    // 更严格的X870E/X870A主板检测
                    // B850A PhantomLink使用X870E逻辑
                    IsX870EMotherboard = IsB850APhantomLinkMotherboard ||
                        (isSapphire && productName.Contains("X870E", StringComparison.OrdinalIgnoreCase));
                    // The X870A flag is set independently of the X870E flag, so a product name
                    // containing both strings sets both. The PhantomLink match always sets the
                    // X870E flag as well.
                    IsX870AMotherboard = isSapphire && productName.Contains("X870A", StringComparison.OrdinalIgnoreCase);

                    // 检测MA07主板（B850M-E或B850M-I）
                    IsMA07Motherboard = productName.Contains("B850M-E", StringComparison.OrdinalIgnoreCase) ||
                                        productName.Contains("B850M-I", StringComparison.OrdinalIgnoreCase);

                    // The MA07 flag, set just above, needs no vendor match: only the B850M-E or
                    // B850M-I substring in the product name.
                    LogService.Debug("==== 主板检测结果 ====");
                    LogService.Debug("制造商: " + manufacturer);
                    LogService.Debug("产品名: " + productName);
                    LogService.Debug($"isSapphire: {isSapphire}");
                    LogService.Debug($"是否为X870E主板: {IsX870EMotherboard}");
                    LogService.Debug($"是否为X870A主板: {IsX870AMotherboard}");
                    LogService.Debug($"是否为MA07主板: {IsMA07Motherboard}");
                    LogService.Debug($"是否为B850A PhantomLink主板: {IsB850APhantomLinkMotherboard}");

                    // The log chain checks PhantomLink first, because a PhantomLink board also has
                    // IsX870EMotherboard set and would otherwise be logged as X870E.
                    if (IsB850APhantomLinkMotherboard)
                        LogService.Debug(">>> 检测为B850A PhantomLink主板，使用X870E逻辑（UI隐藏MOS设备）<<<");
                    else if (IsX870EMotherboard)
                        LogService.Debug(">>> 检测为X870E主板，将使用设备配置文件和神光同步功能 <<<");
                    else if (IsX870AMotherboard)
                        LogService.Debug(">>> 检测为X870A主板，将使用设备配置文件 <<<");
                    else if (IsMA07Motherboard)
                        LogService.Debug(">>> 检测为MA07主板，将使用设备配置文件 <<<");
                    else
                        LogService.Debug(">>> 检测为普通主板，将使用通用配置文件 <<<");
                }
                else
                {
                    LogService.Debug("无法获取系统信息，默认为非定制主板");
                    IsX870EMotherboard = false;
                    IsX870AMotherboard = false;
                    IsMA07Motherboard = false;
                    IsB850APhantomLinkMotherboard = false;
                }
            }
            catch (Exception ex)
            {
                LogService.Error("主板类型检测失败: " + ex.Message);
                IsX870EMotherboard = false;
                IsX870AMotherboard = false;
                IsMA07Motherboard = false;
                IsB850APhantomLinkMotherboard = false;
            }
        }
        
        /// <summary>
        /// 初始化主板接口选项 - 加载设备配置和勾选状态
        /// 支持X870E、X870A、MA07和通用主板的初始化模式
        /// </summary>
        private void InitializeInterfaceOptions()
        {
            // The branches run in the order X870E, X870A, MA07, then generic, so when several
            // flags are set the first match decides which device configuration is used.
            List<InterfaceItem> interfaceItems;

            // Each custom-board branch loads its own device configuration, copies Name and
            // IsChecked into new InterfaceItem objects, and restores that configuration's
            // select-all flag.
            if (IsX870EMotherboard)
            {
                // 加载X870E设备配置
                LoadX870EDeviceConfig();
                
                // 基于配置创建接口项目
                interfaceItems = new List<InterfaceItem>();
                // This iterates the Devices list of the configuration loaded just above.
                foreach (var device in _x870EDeviceConfig.Devices)
                {
                    // IsChecked is set in the initializer before any handler is attached, so
                    // building the list does not call OnDeviceCheckChanged.
                    interfaceItems.Add(new InterfaceItem
                    {
                        Name = device.Name,
                        IsChecked = device.IsChecked // 设置勾选状态
                    });
                }
                
                // 为每个接口项目添加属性变化监听
                foreach (var item in interfaceItems)
                {
                    // Only IsChecked changes reach OnDeviceCheckChanged; changes to other
                    // InterfaceItem properties are ignored.
                    item.PropertyChanged += (sender, e) => 
                    {
                        if (e.PropertyName == nameof(InterfaceItem.IsChecked))
                        {
                            OnDeviceCheckChanged();
                        }
                    };
                }
                
                // 恢复主板全选状态
                this.IsMainboardSelectAll = _x870EDeviceConfig.IsMainboardSelectAll;
            }
            else if (IsX870AMotherboard)
            {
                // 使用X870A设备配置
                LoadX870ADeviceConfig();
                // X870A follows the same steps as X870E, reading _x870ADeviceConfig instead.
                interfaceItems = new List<InterfaceItem>();

                foreach (var device in _x870ADeviceConfig.Devices)
                {
                    interfaceItems.Add(new InterfaceItem
                    {
                        Name = device.Name,
                        IsChecked = device.IsChecked
                    });
                }

                // 为每个接口项目添加属性变化监听
                foreach (var item in interfaceItems)
                {
                    // The same IsChecked-only filter is applied to each X870A item.
                    item.PropertyChanged += (sender, e) =>
                    {
                        if (e.PropertyName == nameof(InterfaceItem.IsChecked))
                        {
                            OnDeviceCheckChanged();
                        }
                    };
                }

                // 恢复主板全选状态
                this.IsMainboardSelectAll = _x870ADeviceConfig.IsMainboardSelectAll;
            }
            else if (IsMA07Motherboard)
            {
                // MA07: 使用MA07設備配置（簡化顯示版本）
                LoadMA07DeviceConfig();
                // MA07 repeats the pattern using _ma07DeviceConfig.
                interfaceItems = new List<InterfaceItem>();

                foreach (var device in _ma07DeviceConfig.Devices)
                {
                    interfaceItems.Add(new InterfaceItem
                    {
                        Name = device.Name,
                        IsChecked = device.IsChecked
                    });
                }

                // 為每個接口項目添加屬性變化監聽
                foreach (var item in interfaceItems)
                {
                    // The same IsChecked-only filter is applied to each MA07 item.
                    item.PropertyChanged += (sender, e) =>
                    {
                        if (e.PropertyName == nameof(InterfaceItem.IsChecked))
                        {
                            OnDeviceCheckChanged();
                        }
                    };
                }

                // 恢復主板全選狀態
                this.IsMainboardSelectAll = _ma07DeviceConfig.IsMainboardSelectAll;
            }
            else
            {
                // 非定制主板显示通用接口
                interfaceItems = new List<InterfaceItem>
                {
                    new InterfaceItem { Name = "5V_ARGB", IsSelected = false, IsChecked = false }
                };
            }

            // The collection is replaced, not cleared, so bindings to InterfaceOptions see a new
            // instance.
            InterfaceOptions = new ObservableCollection<InterfaceItem>(interfaceItems);

            // 非定制主板处理
            if (!IsX870EMotherboard && !IsX870AMotherboard && !IsMA07Motherboard && InterfaceOptions.Any())
            {
                // For a generic board the handlers are attached before saved state is restored
                // below, so the restore can itself raise OnDeviceCheckChanged.
                foreach (var genericItem in InterfaceOptions)
                {
                    genericItem.PropertyChanged += (sender, e) =>
                    {
                        if (e.PropertyName == nameof(InterfaceItem.IsChecked))
                        {
                            LogService.Debug($"通用主板设备 {genericItem.Name} 勾选状态变化: {genericItem.IsChecked}");
                            OnDeviceCheckChanged();
                        }
                    };
                }
                
                // 检查是否有保存的设备状态需要恢复
                bool foundMatch = false;
                // Restore runs only when the page data has a non-empty SelectedDevices list.
                if (_currentPageData?.SelectedDevices != null && _currentPageData.SelectedDevices.Count > 0)
                {
                    foreach (var item in InterfaceOptions)
                    {
                        // Saved devices are matched by exact name; for example, a saved entry
                        // named 5V_ARGB restores the single generic item.
                        var savedDevice = _currentPageData.SelectedDevices.FirstOrDefault(d => d.Name == item.Name);
                        if (savedDevice != null)
                        {
                            // Only IsChecked is restored from the saved entry; IsSelected keeps
                            // the value set when the item was created.
                            item.IsChecked = savedDevice.IsChecked;
                            foundMatch = true;
                        }
                    }
                    
                    // The select-all flag is taken from the page data only when at least one saved
                    // name matched a current item.
                    if (foundMatch)
                    {
                        // 恢复全选状态
                        this.IsMainboardSelectAll = _currentPageData.IsMainboardSelectAll;
                        LogService.Debug($"普通主板设备状态已从配置页恢复: {string.Join(", ", InterfaceOptions.Select(i => $"{i.Name}={i.IsChecked}"))}, IsMainboardSelectAll={IsMainboardSelectAll}");
                    }
                }
                
                // With no match, or with no saved list at all, select-all is forced to false.
                if (!foundMatch)
                {
                    // 默认全选状态为false
                    this.IsMainboardSelectAll = false;
                }
            }
        }
        
        /// <summary>
        /// 初始化内存模块选项 - 使用空集合（UI直接绑定内存灯效配置）
        /// </summary>
        private void InitializeMemoryOptions()
        {
            // The collection is created empty on every call, and nothing is added to it here.
            MemoryOptions = new ObservableCollection<MemoryItem>();
        }

        /// <summary>
        /// 初始化显卡选项 - 检测並创建显卡设备项目
        /// 核心設備：VEN_1002&DEV_7550
        /// </summary>
        private void InitializeGraphicsOptions()
        {
            // If detection fails or throws, this list stays empty, so GraphicsOptions is empty and
            // no handlers are attached.
            var graphicsItems = new List<GraphicsItem>();

            try
            {
                LogService.Debug("=== 开始检测显卡设备 ===");

                // 检测显卡设备（VEN_1002&DEV_7550）
                bool hasGraphics = DetectGraphicsDevice();

                if (hasGraphics)
                {
                    LogService.Debug("显卡设备（VEN_1002&DEV_7550），添加显卡选项");
                    // At most one item is added, always with DeviceId 0 and unchecked.
                    graphicsItems.Add(new GraphicsItem
                    {
                        Name = "GPU",
                        IsChecked = false,
                        DeviceId = 0
                    });
                }
                else
                {
                    LogService.Debug("未检测到显卡设备（VEN_1002&DEV_7550）");
                }
            }
            catch (Exception ex)
            {
                LogService.Error("初始化显卡选项失败: " + ex.Message);
            }

            // The handlers below are attached to the items of this collection only.
            GraphicsOptions = new ObservableCollection<GraphicsItem>(graphicsItems);

            // 监听显卡设备的属性变化
            foreach (var graphicsItem in GraphicsOptions)
            {
                // When IsChecked changes, three steps run in order: the select-all state is
                // recomputed, the check state is saved, and the effect list is loaded only if the
                // item is now checked.
                graphicsItem.PropertyChanged += (sender, e) =>
                {
                    if (e.PropertyName == nameof(GraphicsItem.IsChecked))
                    {
                        LogService.Debug($"显卡设备 {graphicsItem.Name} IsChecked状态变化: {graphicsItem.IsChecked}");
                        UpdateGraphicsSelectAllState();

                        // 显卡勾选状态变化时，保存配置状态
                        OnGraphicsDeviceCheckChanged(); // 保存显卡勾选状态

                        // Each check rebuilds the item's effect list from GraphicsLEDEffects;
                        // unchecking leaves the existing LedEffects in place.
                        if (graphicsItem.IsChecked)
                        {
                            LoadGraphicsEffects(graphicsItem);
                        }
                    }
                };
            }
        }

        /// <summary>
        /// 初始化显卡配置 - 加载显卡灯效配置文件
        /// </summary>
        private void InitializeGraphicsConfig()
        {
            // This must run after InitializeGraphicsOptions, because it reads GraphicsOptions to
            // restore check state.
            try
            {
                LogService.Debug($"加载显卡配置文件: {_graphicsModeConfigFilePath}");
                // The configuration is read from _graphicsModeConfigFilePath; the log falls back
                // to the text Rainbow when the result or its mode is null.
                _graphicsModeConfig = Config.LightAdjustment.GraphicsModeConfig.Load(_graphicsModeConfigFilePath);
                LogService.Debug($"显卡配置加载完成: SelectedMode={_graphicsModeConfig?.SelectedMode ?? "Rainbow"}, IsGraphicsSelectAll={_graphicsModeConfig?.IsGraphicsSelectAll}");
            }
            catch (Exception ex)
            {
                LogService.Error($"初始化显卡配置失败: {ex.Message}");
                // When loading throws, a default GraphicsModeConfig object is used, so the code
                // below has an object to read.
                _graphicsModeConfig = new Config.LightAdjustment.GraphicsModeConfig();
            }

            // When select-all was saved as true, every detected device is checked, and each
            // assignment goes through the IsChecked handler attached in InitializeGraphicsOptions.
            if (_graphicsModeConfig.IsGraphicsSelectAll)
            {
                if (GraphicsOptions?.Count > 0)
                {
                    // 🎯 设置恢复标志
                    _isRestoringGraphicsState = true;
                    foreach (var graphicsDevice in GraphicsOptions)
                    {
                        graphicsDevice.IsChecked = true;
                    }
                    _isRestoringGraphicsState = false;
                    LogService.Debug("从配置恢复显卡设备选中状态: GPU=true");
                }
            }

            // Select-all is assigned from the configuration after the loop, overriding any value
            // the IsChecked handlers computed during it. With no detected devices, this still
            // copies the saved flag.
            IsGraphicsSelectAll = _graphicsModeConfig.IsGraphicsSelectAll;
            LogService.Debug($"显卡全选状态恢复: IsGraphicsSelectAll={IsGraphicsSelectAll}");
        }

        /// <summary>
        /// 保存显卡配置 - 持久化灯效参数到配置文件
        /// </summary>
        private void SaveGraphicsConfig()
        {
            // Nothing is written when no configuration object exists, and a failed save is only
            // logged.
            try
            {
                if (_graphicsModeConfig != null)
                {
                    _graphicsModeConfig.Save(_graphicsModeConfigFilePath);
                    LogService.Debug($"显卡配置保存成功: SelectedMode={_graphicsModeConfig.SelectedMode}");
                }
            }
            catch (Exception ex)
            {
                LogService.Error($"保存显卡配置失败: {ex.Message}");
            }
        }

        /// <summary>
        /// 初始化显卡灯光效果列表 - 定义GPU支持的所有灯效模式
        /// 从配置文件读取默认选择，支持用户自定义设置持久化
        /// </summary>
        private void InitializeGraphicsLEDEffects()
        {
            // 硬件支持的灯效模式
            var graphicsEffects = new List<GraphicsLEDEffectItem>
            {
                new GraphicsLEDEffectItem
                {
                    // ModeValue is not the list index: Customize, the fifth entry, uses 6 and OFF
                    // uses 7. The values 4 and 5 are not used.
                    DisplayName = GetLocalizedGraphicsString("GraphicsRainbow"),
                    EffectKey = "Rainbow",
                    ModeValue = 0x00 // RAINBOW
                },
                new GraphicsLEDEffectItem
                {
                    DisplayName = GetLocalizedGraphicsString("GraphicsRunway"),
                    EffectKey = "Runway",
                    ModeValue = 0x01 // RUNNING_WATER
                },
                new GraphicsLEDEffectItem
                {
                    DisplayName = GetLocalizedGraphicsString("GraphicsOneColor"),
                    EffectKey = "OneColor",
                    ModeValue = 0x02 // ONE_COLOR
                },
                new GraphicsLEDEffectItem
                {
                    DisplayName = GetLocalizedGraphicsString("GraphicsSeria"),
                    EffectKey = "Seria",
                    ModeValue = 0x03 // CYCLE (Serial mode)
                },
                new GraphicsLEDEffectItem
                {
                    DisplayName = GetLocalizedGraphicsString("GraphicsCustomize"),
                    EffectKey = "Customize",
                    ModeValue = 0x06 // Customize uses 6
                },
                new GraphicsLEDEffectItem
                {
                    DisplayName = GetLocalizedGraphicsString("GraphicsOFF"),
                    EffectKey = "OFF",
                    ModeValue = 0x07 // OFF uses 7
                }
            };

            // The collection is replaced on each call, so previously attached effect handlers stay
            // on the old items.
            GraphicsLEDEffects = new ObservableCollection<GraphicsLEDEffectItem>(graphicsEffects);

            // 从配置文件读取默认选择模式
            string selectedModeKey = _graphicsModeConfig?.SelectedMode ?? "Rainbow";
            // The saved key is compared exactly and case-sensitively against EffectKey; an unknown
            // key such as rainbow falls back to the first entry.
            var targetEffect = GraphicsLEDEffects.FirstOrDefault(e => e.EffectKey == selectedModeKey);

            if (targetEffect != null)
            {
                // Selection is set before the handlers below are attached, so startup does not
                // call OnGraphicsEffectSelectionChanged.
                targetEffect.IsSelected = true;
                LogService.Debug($"从配置文件加载显卡模式: {targetEffect.DisplayName}");
            }
            else
            {
                // This index assumes the list is non-empty, which holds because six entries are
                // added above.
                GraphicsLEDEffects[0].IsSelected = true;
                LogService.Debug("使用默认显卡模式: Rainbow");
            }

            // 为每个效果添加事件处理
            foreach (var effect in GraphicsLEDEffects)
            {
                // Each master entry routes only IsSelected changes to the shared selection
                // handler.
                effect.PropertyChanged += (sender, e) =>
                {
                    if (e.PropertyName == nameof(GraphicsLEDEffectItem.IsSelected))
                    {
                        OnGraphicsEffectSelectionChanged(effect);
                    }
                };
            }
        }

        /// <summary>
        /// 获取本地化字符串（简化版）
        /// </summary>
        private static string GetLocalizedGraphicsString(string resourceKey)
        {
            // 简化的本地化方案
            var resourceText = System.Windows.Application.Current.TryFindResource(resourceKey) as string;
            // The switch binds tighter than ??, so it runs only when the resource is missing or is
            // not a string. An unmapped key falls through and is returned unchanged as its own
            // display text.
            return resourceText ?? resourceKey switch
            {
                "GraphicsRainbow" => "Rainbow",
                "GraphicsRunway" => "Runway",
                "GraphicsOneColor" => "One Color",
                "GraphicsSeria" => "Seria",
                "GraphicsCustomize" => "Customize",
                "GraphicsOFF" => "OFF",
                _ => resourceKey
            };
        }

        /// <summary>
        /// 加载显卡设备的灯效模式 - 为显卡创建灯效列表
        /// </summary>
        /// <param name="graphicsItem">显卡设备项目</param>
        private void LoadGraphicsEffects(GraphicsItem graphicsItem)
        {
            // A new LedEffects collection replaces the device's previous one on every call, and
            // the copies carry each master entry's current IsSelected.
            try
            {
                LogService.Debug($"加载显卡设备 {graphicsItem.Name} 的灯效模式");

                // 为每个显卡设备创建独立的灯效列表
                graphicsItem.LedEffects = new ObservableCollection<GraphicsLEDEffectItem>();

                // 复制基础灯效到设备的灯效列表中
                foreach (var effect in GraphicsLEDEffects)
                {
                    // Each copy is a separate object with the same key and mode value, so the
                    // master list and the device list can diverge unless
                    // OnGraphicsEffectSelectionChanged syncs them.
                    var effectCopy = new GraphicsLEDEffectItem
                    {
                        DisplayName = effect.DisplayName,
                        EffectKey = effect.EffectKey,
                        ModeValue = effect.ModeValue,
                        IsSelected = effect.IsSelected
                    };

                    // 为副本添加事件处理
                    effectCopy.PropertyChanged += (sender, e) =>
                    {
                        if (e.PropertyName == nameof(GraphicsLEDEffectItem.IsSelected))
                        {
                            // A copy's selection goes through the same handler as the master
                            // entries, passing the copy itself.
                            OnGraphicsEffectSelectionChanged(effectCopy);
                        }
                    };

                    // Copies are added in master-list order, so both lists line up entry for
                    // entry.
                    graphicsItem.LedEffects.Add(effectCopy);
                }

                LogService.Debug($"显卡设备 {graphicsItem.Name} 灯效模式加载完成，共 {graphicsItem.LedEffects.Count} 个模式");
            }
            catch (Exception ex)
            {
                LogService.Error($"加载显卡设备灯效模式失败: {ex.Message}");
            }
        }

        /// <summary>
        /// 显卡灯效选择变更处理 - 只更新选择状态，不直接发送硬件命令
        /// </summary>
        /// <param name="selectedEffect">被selected的灯效</param>
        private void OnGraphicsEffectSelectionChanged(GraphicsLEDEffectItem selectedEffect)
        {
            // Only a change to selected continues. Clearing the other entries below raises
            // deselection events, and each of those returns here immediately.
            if (!selectedEffect.IsSelected) return;

            try
            {
                // ModeValue is logged as two hex digits; for example, Customize appears as 0x06.
                LogService.Debug($"显卡灯效选择变化: {selectedEffect.DisplayName} (ModeValue=0x{selectedEffect.ModeValue:X2})");

                // 清除GraphicsLEDEffects中其他选择
                foreach (var effect in GraphicsLEDEffects)
                {
                    // Entries are compared by EffectKey, so a device copy and its master entry
                    // count as the same effect.
                    if (effect.EffectKey != selectedEffect.EffectKey)
                        effect.IsSelected = false;
                }

                // 更新所有显卡设备的灯效选择（只更新UI状态）
                if (GraphicsOptions != null)
                {
                    // For each device, the copies are set to the chosen key, SelectedMode gets the
                    // localized DisplayName, and the mode parameters are loaded by EffectKey.
                    // Setting a copy to true can re-enter this method for that copy, after the
                    // other entries are already cleared.
                    foreach (var graphics in GraphicsOptions)
                    {
                        // 更新设备灯效列表的选择状态
                        if (graphics.LedEffects != null)
                        {
                            foreach (var ledEffect in graphics.LedEffects)
                            {
                                // This assignment both selects the match and clears every other
                                // copy in one pass.
                                ledEffect.IsSelected = ledEffect.EffectKey == selectedEffect.EffectKey;
                            }
                        }

                        // 更新设备的模式属性（只更新UI状态）
                        graphics.SelectedMode = selectedEffect.DisplayName;

                        // 加载模式参数（速度、亮度、颜色范围）
                        LoadGraphicsModeParameters(graphics, selectedEffect.EffectKey);
                    }
                }

                // 不直接应用到硬件，点击应用按钮时生效
                LogService.Debug($"显卡灯效UI状态更新完成: {selectedEffect.DisplayName}，点击应用按钮生效");
            }
            catch (Exception ex)
            {
                // No hardware command is sent here, so a failure affects only the UI selection
                // state.
                LogService.Error($"显卡灯效选择变化处理失败: {ex.Message}");
            }
        }
        /// <summary>
        /// 检测显卡设备是否存在 - 检查 VEN_1002&DEV_7550
        /// </summary>
        /// <returns>true=显卡設備存在, false=不存在</returns>
        private bool DetectGraphicsDevice()
        {
            try
            {
                // The WMI query lists Plug and Play entities in the Display class; both the
                // searcher and the result collection are disposed when the block exits.
                using (var searcher = new System.Management.ManagementObjectSearcher("SELECT * FROM Win32_PnPEntity WHERE PNPClass = 'Display'"))
                using (var devices = searcher.Get())
                {
                    foreach (System.Management.ManagementObject device in devices)
                    {
                        // Each enumerated device object is disposed at the end of its loop
                        // iteration, including the one that triggers the early return.
                        using var deviceObject = device;
                        // A missing DeviceID becomes an empty string, which never matches.
                        var deviceId = device["DeviceID"]?.ToString() ?? "";

                        // 只检查 PCI VID: VEN_1002&DEV_7550
                        if (deviceId.Contains("VEN_1002") && deviceId.Contains("DEV_7550"))
                        {
                            // The method returns on the first device whose ID contains both
                            // substrings anywhere. The ordinal Contains is case-sensitive, so
                            // lowercase forms do not match.
                            LogService.Debug($"检测到显卡设备: {deviceId}");
                            return true;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // A WMI failure is logged and treated the same as finding no device.
                LogService.Error($"检测显卡设备失败: {ex.Message}");
            }

            // Reaching this line means no matching device was found or the query failed.
            return false;
        }

        /// <summary>
        /// 更新显卡全选状态 - 根据所有显卡设备的选中状态自动更新全选按钮状态
        /// </summary>
        private void UpdateGraphicsSelectAllState()
        {
            // This runs from each device's IsChecked handler and feeds the combined select-all
            // state across device types.
            try
            {
                // 批量更新时不触发事件
                if (_isUpdatingGraphicsCheckboxes)
                {
                    // While _isUpdatingGraphicsCheckboxes is set, the method returns before
                    // UpdateAllDevicesSelectAllState as well, so the combined state is not
                    // refreshed either.
                    LogService.Debug("正在批量更新显卡设备，跳过全选状态更新");
                    return;
                }

                // 确保显卡设备已经加载完成
                if (GraphicsOptions != null && GraphicsOptions.Count > 0)
                {
                    // Example: with one detected device, checking it gives 1/1 and select-all
                    // becomes true; unchecking gives 0/1 and it becomes false. With no devices,
                    // the flag is left unchanged.
                    var totalCount = GraphicsOptions.Count;
                    var selectedCount = GraphicsOptions.Count(g => g.IsChecked);

                    // 只有当所有显卡设备都选中时，全选才为true
                    bool newSelectAllState = (selectedCount == totalCount);

                    // The property is assigned only when the value differs, which avoids redundant
                    // change notifications.
                    if (IsGraphicsSelectAll != newSelectAllState)
                    {
                        IsGraphicsSelectAll = newSelectAllState;
                        LogService.Debug($"更新显卡全选状态: {selectedCount}/{totalCount}, IsGraphicsSelectAll={IsGraphicsSelectAll}");
                    }
                }

                // 更新总全选状态
                UpdateAllDevicesSelectAllState();
            }
            catch (Exception ex)
            {
                // Errors from either update are logged and swallowed, so the IsChecked handler
                // that called this still goes on to save and load effects.
                LogService.Error($"更新显卡全选状态失败: {ex.Message}");
            }
        }
    }
}
