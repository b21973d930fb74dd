/*
 * Turns the lighting page's state into saved configuration and hardware updates. Lighting property
 * changes are saved in one of two ways: per device when a single device is singled out, or to a
 * shared multi-device file when more than one interface is checked. The Apply command chooses
 * between two paths. When at least two of the mainboard, memory and graphics groups are fully
 * selected, it takes a combined all-devices path; otherwise it saves and then pushes motherboard,
 * memory and graphics settings in turn. Both apply paths set _enableRealtimeControl while they run
 * and clear it in a finally block. Single-color application starts its hardware work on background
 * tasks that are not awaited.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using Prism.Mvvm;
using JALRELIX.V2.Services;
using JALRELIX.V2.Config.LightAdjustment;
using JALRELIX.V2.Views.LightAdjustment;
using CommunityToolkit.Mvvm.Input;
namespace JALRELIX.V2.ViewModels.LightAdjustment
{
    /// <summary>
    /// 灯光调节视图模型
    /// </summary>
    public partial class LightAdjustmentViewModel : BindableBase
    {
        /// <summary>
        /// 保存多设备配置（主板+内存）到文件
        /// </summary>
        private void SaveMultiDeviceConfiguration()
        {
            // Every step, from building the snapshot to writing the file and saving the board
            // config, is inside one try, so a failure is only logged and never reaches callers
            // such as OnLightingPropertyChanged.
            try
            {
                // 创建当前配置
                var deviceConfig = CreateDeviceConfigFromCurrent();

                // 保存到文件（使用特殊的多设备配置名称）
                string filePath = GetMultiDeviceConfigPath();
                // The combined lighting snapshot is written before the device selection is
                // recorded, so a failed write skips the selection save as well.
                deviceConfig.Save(filePath);

                // 同时保存设备选择状态到对应的设备配置
                if (IsX870EMotherboard)
                {
                    // The else-if chain means only the first matching board flag is used; if none
                    // is set, the selection is not recorded. A null InterfaceOptions yields an
                    // empty list rather than null.
                    _x870EDeviceConfig.CurrentSelectedDevices = InterfaceOptions?
                        .Where(item => item.IsChecked)
                        .Select(item => item.Name)
                        .ToList() ?? new List<string>();
                    // The board config is persisted right after its selection list is replaced.
                    SaveX870EDeviceConfig();
                }
                else if (IsX870AMotherboard)
                {
                    // Same selection capture as above, for the X870A board config.
                    _x870ADeviceConfig.CurrentSelectedDevices = InterfaceOptions?
                        .Where(item => item.IsChecked)
                        .Select(item => item.Name)
                        .ToList() ?? new List<string>();
                    SaveX870ADeviceConfig();
                }
                else if (IsMA07Motherboard)
                {
                    // Same selection capture, for the MA07 board config.
                    _ma07DeviceConfig.CurrentSelectedDevices = InterfaceOptions?
                        .Where(item => item.IsChecked)
                        .Select(item => item.Name)
                        .ToList() ?? new List<string>();
                    SaveMA07DeviceConfig();
                }

                // Logged only when the file write and board save both succeed.
                LogService.Debug($"保存多设备配置到文件: {filePath}");
            }
            catch (Exception ex)
            {
                LogService.Error($"保存多设备配置失败: {ex.Message}");
            }
        }

        /// <summary>
        /// 基于当前UI状态创建设备配置
        /// </summary>
        private DeviceLightingConfig CreateDeviceConfigFromCurrent()
        {
            // Builds a fresh snapshot from lightingModeConfig rather than from the view. Color
            // channels are explicitly narrowed to byte, so the source values must already lie in
            // 0–255 for the saved colors to match.
            return new DeviceLightingConfig
            {
                // 基本设置
                LightingItem = lightingModeConfig.LightingItem,
                SelectedBrightness = lightingModeConfig.SelectedBrightness,
                SelectedSpeed = lightingModeConfig.SelectedSpeed,
                SelectedColorR = (byte)lightingModeConfig.SelectedColorR,
                SelectedColorG = (byte)lightingModeConfig.SelectedColorG,
                SelectedColorB = (byte)lightingModeConfig.SelectedColorB,

                // 所有模式的亮度和速度设置（从 lightingModeConfig 复制）
                SingleColorBrightness = lightingModeConfig.SingleColorBrightness,
                RainbowBrightness = lightingModeConfig.RainbowBrightness,
                SerialBrightness = lightingModeConfig.SerialBrightness,
                BreathBrightness = lightingModeConfig.BreathBrightness,
                Music1Brightness = lightingModeConfig.Music1Brightness,
                TwinkBrightness = lightingModeConfig.TwinkBrightness,
                ShootingStarBrightness = lightingModeConfig.ShootingStarBrightness,
                PulsationBrightness = lightingModeConfig.PulsationBrightness,
                AuroraBrightness = lightingModeConfig.AuroraBrightness,

                RainbowSpeed = lightingModeConfig.RainbowSpeed,
                SerialSpeed = lightingModeConfig.SerialSpeed,
                BreathSpeed = lightingModeConfig.BreathSpeed,
                Music1Speed = lightingModeConfig.Music1Speed,
                TwinkSpeed = lightingModeConfig.TwinkSpeed,
                ShootingStarSpeed = lightingModeConfig.ShootingStarSpeed,
                PulsationSpeed = lightingModeConfig.PulsationSpeed,
                AuroraSpeed = lightingModeConfig.AuroraSpeed,

                // 单色模式颜色
                SingleColorR = (byte)lightingModeConfig.SingleColorR,
                SingleColorG = (byte)lightingModeConfig.SingleColorG,
                SingleColorB = (byte)lightingModeConfig.SingleColorB,

                // 各模式的颜色完整保存（从 lightingModeConfig 复制）
                // 呼吸模式颜色
                BreathR = (byte)lightingModeConfig.BreathR,
                BreathG = (byte)lightingModeConfig.BreathG,
                BreathB = (byte)lightingModeConfig.BreathB,

                // 喷射模式颜色
                TwinkR = (byte)lightingModeConfig.TwinkR,
                TwinkG = (byte)lightingModeConfig.TwinkG,
                TwinkB = (byte)lightingModeConfig.TwinkB,

                // 脉动模式颜色
                PulsationR = (byte)lightingModeConfig.PulsationR,
                PulsationG = (byte)lightingModeConfig.PulsationG,
                PulsationB = (byte)lightingModeConfig.PulsationB,

                // 极光模式颜色
                AuroraR = (byte)lightingModeConfig.AuroraR,
                AuroraG = (byte)lightingModeConfig.AuroraG,
                AuroraB = (byte)lightingModeConfig.AuroraB,

                // HSV模式设置
                HSVBrightness = lightingModeConfig.HSVBrightness,
                CirThumbPointX = lightingModeConfig.CirThumbPointX,
                CirThumbPointY = lightingModeConfig.CirThumbPointY,
            };
        }
        /// <summary>
        /// 获取当前UI中选中的灯效模式索引
        /// </summary>
        private int GetCurrentSelectedModeIndex()
        {
            // Returns the index of the first selected effect. For example, selection flags [false,
            // true, true] return 1. A null list or no selection falls through to 0.
            if (LEDEffects != null)
            {
                for (int i = 0; i < LEDEffects.Count; i++)
                {
                    if (LEDEffects[i].IsSelected)
                    {
                        return i;
                    }
                }
            }
            return 0; // 默认返回静态模式
        }
        /// <summary>
        /// 任意灯光参数属性变化后触发（实时应用到所有选中设备）
        /// </summary>
        private void OnLightingPropertyChanged(string propertyName = null)
        {
            // 检查是否有选中设备（X870E/MA07或X870A）
            if (!IsX870EMotherboard && !IsX870AMotherboard && !IsMA07Motherboard)
            {
                // Nothing is saved unless one of the three board flags is set, whatever property
                // changed.
                return;
            }

            // 如果是单选设备，自动保存到对应设备配置
            if (!string.IsNullOrEmpty(_currentSingleSelectedDevice))
            {
                // 监听关键属性变化，自动保存到当前设备
                if (propertyName == nameof(SelectedBrightness) ||
                    propertyName == nameof(SelectedSpeed) ||
                    propertyName == nameof(SelectedColor) ||
                    propertyName == "EffectMode") // 添加灯效模式变化检测
                {
                    // A single-selected device name takes precedence over the multi-selection
                    // check. Only these four property names trigger a save, and "EffectMode" is
                    // matched as a literal, so callers must pass exactly that text.
                    SaveCurrentConfigurationToDevice(_currentSingleSelectedDevice);
                }
            }
            // 如果是多选设备，自动保存到基础文件
            else if (InterfaceOptions?.Count(item => item.IsChecked) > 1)
            {
                // Runs only when more than one interface is checked. With exactly one checked, or
                // a null InterfaceOptions (null > 1 is false), nothing is saved.
                if (propertyName == nameof(SelectedBrightness) ||
                    propertyName == nameof(SelectedSpeed) ||
                    propertyName == nameof(SelectedColor) ||
                    propertyName == "EffectMode") // 添加灯效模式变化检测
                {
                    // The whole shared snapshot is rewritten on each qualifying change, not just
                    // the changed property.
                    SaveMultiDeviceConfiguration();
                }
            }
        }
        /// <summary>
        /// 点击"确定"按钮执行的操作
        /// </summary>
        private void ExecuteConfirmLightingSettings()
        {
            // Confirm only persists; unlike Apply it pushes nothing to hardware. Page data is
            // saved before the memory config.
            try
            {
                // 1. 保存当前页面数据到配置
                SaveCurrentPageDataToConfiguration();
                // 2. 保存内存配置
                SaveMemoryConfig();
               
                LogService.Debug($"确定：配置 '{_currentConfigurationName}' 和内存配置已保存到文件");
            }
            catch (Exception ex)
            {
                LogService.Error($"确定灯光设置失败: {ex.Message}");
            }
        }
        /// <summary>
        /// 点击"应用"按钮执行的操作
        /// </summary>
        private void ExecuteApplyLightingSettings()
        {
            try
            {
                // 检查是否有至少两个设备组全选
                bool isAllDevices = IsMainboardSelectAll && IsMemorySelectAll && IsGraphicsSelectAll;
                // Any pair being fully selected already implies this, so isTotalOrAllDevices
                // simply means at least two of the three groups are fully selected.
                bool isMainboardMemoryCombo = IsMainboardSelectAll && IsMemorySelectAll;
                bool isMainboardGraphicsCombo = IsMainboardSelectAll && IsGraphicsSelectAll;
                bool isMemoryGraphicsCombo = IsMemorySelectAll && IsGraphicsSelectAll;

                bool isTotalOrAllDevices = isAllDevices || isMainboardMemoryCombo || isMainboardGraphicsCombo || isMemoryGraphicsCombo;
                // This branch skips the save-and-apply sequence below, because
                // ApplyAllDevicesConfiguration performs its own saving.
                if (isTotalOrAllDevices)
                {
                    LogService.Debug("检测到全选所有设备，应用总设备配置到所有设备");
                    ApplyAllDevicesConfiguration();
                   
                }
                else
                {
                    // 1. 保存当前页面数据到配置
                    SaveCurrentPageDataToConfiguration();
                    // 2. 保存内存配置
                    SaveMemoryConfig();

                    // 3. 开始应用到选中设备（实时控制RAM灯光）
                    _enableRealtimeControl = true;
                    // The realtime flag is raised just before the hardware calls. The finally
                    // block lowers it on every path, including the all-devices branch and after
                    // any exception.
                    ApplyCurrentConfigurationToHardware();
                    // 4. 应用内存配置（软记忆）
                    ApplyMemoryConfigurationToHardware();
                    // 5. 应用显卡配置（软记忆）
                    ApplyGraphicsConfigurationToHardware();

                    LogService.Debug($"应用：配置 '{_currentConfigurationName}'、内存配置和显卡配置已保存并应用到硬件");
                }
            }
            catch (Exception ex)
            {
                LogService.Error($"应用灯光设置失败: {ex.Message}");
            }
            finally
            {
                // 关闭实时控制
                _enableRealtimeControl = false;
            }
        }

        /// <summary>
        /// 更新所有选中内存设备的软记忆配置
        /// </summary>
        private void UpdateMemorySoftConfigForAllDevices(byte r, byte g, byte b, string modeName)
        {
            try
            {
                // Returns silently if the memory options or soft-memory config is missing, or if
                // no memory device is checked.
                if (MemoryOptions == null || _memorySoftMemoryConfig == null)
                    return;

                // 获取所有选中的内存设备
                var selectedMemoryDevices = MemoryOptions.Where(m => m.IsChecked).ToList();
                if (selectedMemoryDevices.Count == 0)
                    return;

                // 为每个选中的内存设备创建配置并保存
                foreach (var memoryDevice in selectedMemoryDevices)
                {
                    // Every checked device gets a new config with the same mode name and RGB,
                    // stored under its DeviceId.
                    var memoryConfig = new MemoryModeConfig
                    {
                        SelectedModeName = modeName,
                        ColorR = r,
                        ColorG = g,
                        ColorB = b
                    };

                    SaveToSoftMemoryConfig(memoryDevice.DeviceId, memoryConfig);
                }
                LogService.Debug($"多设备模式已同步更新 {selectedMemoryDevices.Count} 个内存设备的软记忆配置: 模式={modeName}, RGB=({r},{g},{b})");
            }
            catch (Exception ex)
            {
                LogService.Error($"同步更新内存软记忆配置失败: {ex.Message}");
            }
        }

        /// <summary>
        /// 应用总设备配置到所有选中的设备
        /// </summary>
        private void ApplyAllDevicesConfiguration()
        {
            try
            {
                LogService.Debug("开始应用总设备配置到所有设备");

                // 获取总设备当前选中的灯效
                var selectedAllEffect = AllDevicesLEDEffects?.FirstOrDefault(e => e.IsSelected);
                // With no selected effect or a null list, the method warns and returns before
                // raising the realtime flag; the finally block still clears it.
                if (selectedAllEffect == null)
                {
                    LogService.Warning("没有选中的总设备灯效，无法应用");
                    return;
                }
                LogService.Debug($"选中的总设备灯效: {selectedAllEffect.DisplayName} (EffectKey={selectedAllEffect.EffectKey})");

                // 启用实时控制确保设置立即生效
                _enableRealtimeControl = true;

                // 处理不同的灯效模式
                if (selectedAllEffect.EffectKey == "SingleColor")
                {
                    // 更新配置文件的选中项为单色模式
                    if (InterfaceOptions?.Any(i => i.IsChecked) == true)
                    {
                        // LightingItem is rewritten only when at least one interface is checked.
                        // The code uses 0 for single color and 8 for off.
                        lightingModeConfig.LightingItem = 0;
                    }

                    LogService.Debug("应用单色模式到所有设备");
                    // ApplyCustomizeToAllDevices overwrites _selectedColor with the color it
                    // applies, so the soft-memory update that follows records that same color.
                    ApplyCustomizeToAllDevices();

                    // 更新内存软记忆配置为当前选中的静态模式
                    UpdateMemorySoftConfigForAllDevices(_selectedColor.R, _selectedColor.G, _selectedColor.B, "static");
                }
                else if (selectedAllEffect.EffectKey == "OffArgb")
                {
                    // 更新配置文件的选中项为关灯模式
                    if (InterfaceOptions?.Any(i => i.IsChecked) == true)
                    {
                        lightingModeConfig.LightingItem = 8; // "关灯模式"
                    }

                    LogService.Debug("应用关闭模式到所有设备");
                    // Off is stored as black (0,0,0) under mode "off". Effect keys other than
                    // these two apply nothing to hardware, yet the page and memory configs below
                    // are still saved.
                    ApplyOffToAllDevices();

                    // 更新内存软记忆配置为当前选中的关闭模式
                    UpdateMemorySoftConfigForAllDevices(0, 0, 0, "off"); // OffArgb 是黑色 (0,0,0)
                }

                // 保存配置到设备文件
                SaveCurrentPageDataToConfiguration();

                // 保存内存配置和显卡配置
                SaveMemoryConfig();

                LogService.Debug("总设备配置应用完成");
            }
            catch (Exception ex)
            {
                LogService.Error($"应用总设备配置失败: {ex.Message}");
            }
            finally
            {
                _enableRealtimeControl = false;
            }
        }

        /// <summary>
        /// 应用单色模式到所有选中的设备
        /// </summary>
        private void ApplyCustomizeToAllDevices()
        {
            try
            {
                // White is used only when the view and the named control are found but its brush
                // is null. A null view or a missing control falls back to SelectedColor.
                Color color = Colors.White;
                // 在应用之前从实际UI控件获取最新颜色（支持单色模式的颜色选择）

                // 尝试从AllDevicesLightingModeView获取颜色
                if (View != null)
                {
                    // FindName searches the view's name scope, and the "as" cast turns an element
                    // of another type into null, which takes the SelectedColor fallback.
                    var allDevicesLightingMode = View.FindName("AllDevicesLightingModeView") as Views.LightAdjustment.LightingModeView;
                    if (allDevicesLightingMode != null)
                    {
                        var brush = allDevicesLightingMode.CurrentBrush;
                        if (brush != null)
                        {
                            color = brush.Color;
                        }

                        LogService.Debug($"从AllDevicesLightingModeView获取颜色: RGB({color.R},{color.G},{color.B})");
                    }
                    else
                    {
                        LogService.Warning("AllDevicesLightingModeView未找到，使用SelectedColor");
                        color = SelectedColor;
                    }
                }
                else
                {
                    LogService.Warning("View为null，使用SelectedColor");
                    color = SelectedColor;
                }

                // 同步更新 _selectedColor，确保与 AllDevices 的颜色一致
                _selectedColor = color;
                // The background tasks below read _selectedColor when they run, so this assignment
                // must come before they are queued.
                LogService.Debug($"同步更新 _selectedColor 为 AllDevices 颜色: RGB({color.R},{color.G},{color.B})");

                // 先检查是否三个设备组都全选（优先处理）
                bool isAllSelected = IsMainboardSelectAll && IsMemorySelectAll && IsGraphicsSelectAll;
                // The pair flags exclude the all-three case, so exactly one of these branches is
                // taken when two or more groups are fully selected. For example, all three
                // selected queues graphics and memory once each; mainboard plus memory queues only
                // memory.
                bool isMainboardMemoryCombo = IsMainboardSelectAll && IsMemorySelectAll && !isAllSelected;
                bool isMainboardGraphicsCombo = IsMainboardSelectAll && IsGraphicsSelectAll && !isAllSelected;
                bool isMemoryGraphicsCombo = IsMemorySelectAll && IsGraphicsSelectAll && !isAllSelected;

                // 主板设备组选中：应用单色模式到选中的主板分区
                if (IsMainboardSelectAll)
                {
                    // The motherboard task is queued whenever the mainboard group is fully
                    // selected, independent of the other flags. Because it is not awaited, its
                    // exceptions never reach this method's catch.
                    _ = Task.Run(() => ApplyStaticColorToMotherboard(color));
                }

                // 根据选择状态应用到对应的设备
                if (isAllSelected)
                {
                    // 三个设备组都选中：应用单色模式到所有设备
                    // 其他设备组实时控制会自动通过OnCustomizeColorChanged事件同步
                    _ = Task.Run(async () => {
                        // These lambdas are marked async but contain no await; each helper also
                        // discards the task it starts.
                        ApplyGraphicsCustomizeToAllDevices();
                    });
                    _ = Task.Run(async () => {
                        ApplyMemoryCustomizeToAllDevices();
                    });
                }

                // Mainboard plus memory: memory is queued here, and the motherboard was already
                // queued above.
                if (isMainboardMemoryCombo)
                {
                    // 只有主板和内存选中：应用单色模式到主板和内存
                    // 显卡会通过实时控制事件自动获得单色模式
                    _ = Task.Run(async () => {
                        ApplyMemoryCustomizeToAllDevices();
                    });
                }

                // Mainboard plus graphics: only graphics is queued here, since the motherboard
                // task was started above.
                if (isMainboardGraphicsCombo)
                {
                    // 只有主板和显卡选中：应用单色模式到显卡
                    // 主板会通过实时控制事件自动获得单色模式
                    _ = Task.Run(async () => {
                        ApplyGraphicsCustomizeToAllDevices();
                    });
                }

                // Memory plus graphics without the mainboard: each gets its own task, and no
                // motherboard task is started.
                if (isMemoryGraphicsCombo)
                {
                    // 只有内存和显卡选中：应用单色模式到内存和显卡
                    // 会通过实时控制事件自动获得单色模式
                    _ = Task.Run(async () => {
                        ApplyMemoryCustomizeToAllDevices();
                    });
                    _ = Task.Run(async () => {
                        ApplyGraphicsCustomizeToAllDevices();
                    });
                }
            }
            catch (Exception ex)
            {
                // Catches only synchronous failures from the color lookup and from queuing tasks,
                // not failures inside the tasks.
                LogService.Error($"应用单色模式到所有设备失败: {ex.Message}");
            }
        }

        /// <summary>
        /// 应用单色模式到所有选中的内存设备（颜色为总设备颜色 _selectedColor）
        /// </summary>
        private void ApplyMemoryCustomizeToAllDevices()
        {
            // Reads _selectedColor at the moment this helper runs on its task, and discards the
            // returned task.
            _ = ApplyStaticColorToMemory(_selectedColor);
        }

        /// <summary>
        /// 应用单色模式到所有选中的显卡设备（颜色为总设备颜色 _selectedColor）
        /// </summary>
        private void ApplyGraphicsCustomizeToAllDevices()
        {
            // Same pattern as the memory helper: it uses _selectedColor at call time and does not
            // await the graphics update.
            _ = ApplyMonochromeToGraphicsDevicesAsync(_selectedColor);
        }
    }
}
