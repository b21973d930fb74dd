/*
 * Sends lighting settings to hardware for the light adjustment page. One path writes a single
 * colour to every checked graphics device, another writes each checked graphics device's selected
 * effect, brightness, speed and colour, and a third replays a saved soft-memory profile onto an
 * EneLed device. The graphics paths each open their own GraphicsI2cService, call Initialize before
 * any WriteByte, and write mode register 0x10 before the value registers. Failures are logged
 * rather than thrown, and an exception on one graphics device does not stop the loop for the
 * others.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Media;
using Prism.Mvvm;
using JALRELIX.V2.Config.LightAdjustment;
using JALRELIX.V2.Services;
using JALRELIX.V2.Services.LightAdjustment;

namespace JALRELIX.V2.ViewModels.LightAdjustment
{
    /// <summary>
    /// 灯光调节标签页 - 控制各个设备的LED灯光
    /// </summary>
    public partial class LightAdjustmentViewModel : BindableBase
    {
		        /// <summary>
        /// 应用单色模式到所有选中的显卡设备（使用GraphicsI2c类）
        /// </summary>
        public async Task ApplyMonochromeToGraphicsDevicesAsync(Color color)
        {
            // Does nothing when GraphicsOptions is null or nothing is checked, and returns without
            // any log entry if Initialize fails.
            try
            {
                LogService.Debug("应用单色模式到显卡设备");
                // The null-conditional makes checkedGraphics null when GraphicsOptions is null,
                // which the next check treats the same as an empty selection.
                var checkedGraphics = GraphicsOptions?.Where(g => g.IsChecked).ToList();
                if (checkedGraphics != null && checkedGraphics.Count > 0)
                {
                    // One service serves the whole batch and is disposed by the using block even
                    // if a write throws.
                    using (var graphicsService = new JALRELIX.V2.Services.LightAdjustment.GraphicsI2cService())
                    {
                        if (graphicsService.Initialize())
                        {
                            foreach (var graphics in checkedGraphics)
                            {
                                // The per-device try lets one device's exception be logged while
                                // the loop moves on to the next checked device.
                                try
                                {
                                    // 设置为自定义模式
                                    graphicsService.WriteByte(0x10, 6);

                                    // The 10 ms pauses space out consecutive register writes, with
                                    // the mode write first and the colour bytes after it.
                                    await Task.Delay(10);

                                    // 设置单色颜色值
                                    graphicsService.WriteByte(0x1A, color.R); // R
                                    await Task.Delay(10);
                                    graphicsService.WriteByte(0x1B, color.G); // G
                                    await Task.Delay(10);
                                    // Results of these writes are not checked, so only an
                                    // exception counts as a failure for a device.
                                    graphicsService.WriteByte(0x1C, color.B); // B

                                    LogService.Debug($"显卡设备 {graphics.Name} 单色模式应用成功");
                                }
                                catch (Exception ex)
                                {
                                    LogService.Error($"显卡设备 {graphics.Name} 应用失败: {ex.Message}");
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors outside the per-device loop, such as creating or initializing the
                // service, are logged here instead of faulting the returned task.
                LogService.Error($"应用单色模式到显卡设备失败: {ex.Message}");
            }
        }

        /// <summary>
        /// 应用显卡配置到硬件
        /// </summary>
        private async void ApplyGraphicsConfigurationToHardware()
        {
            try
            {
                LogService.Debug("开始应用显卡配置到硬件");

                // 获取所有选中的显卡设备
                if (GraphicsOptions == null)
                {
                    LogService.Debug("显卡设备列表为空，跳过应用");
                    return;
                }

                // A null list and an empty selection are logged separately, before any hardware is
                // touched.
                var checkedGraphics = GraphicsOptions.Where(g => g.IsChecked).ToList();
                if (checkedGraphics.Count == 0)
                {
                    LogService.Debug("没有选中的显卡设备，跳过应用");
                    return;
                }

                LogService.Debug($"找到 {checkedGraphics.Count} 个选中的显卡设备");

                // 使用GraphicsI2c类直接与显卡硬件通信
                using (var graphicsService = new JALRELIX.V2.Services.LightAdjustment.GraphicsI2cService())
                {
                    // A failed Initialize aborts all devices at once, since every later write goes
                    // through this one service.
                    if (!graphicsService.Initialize())
                    {
                        LogService.Warning("GraphicsI2c服务初始化失败，无法应用显卡配置");
                        return;
                    }

                    // 为每个选中的显卡设备应用配置
                    foreach (var graphics in checkedGraphics)
                    {
                        try
                        {
                            LogService.Debug($"========== 开始对显卡设备 {graphics.Name} 应用配置 ==========");

                            // 获取选中的LED模式 - 优先从设备自身获取，回退到共享列表
                            GraphicsLEDEffectItem selectedMode = null;
                            
                            // 首先尝试从设备自身的LedEffects获取选中的模式
                            if (graphics.LedEffects != null)
                            {
                                // The first effect with IsSelected wins. If the device's own list
                                // has none selected, the shared GraphicsLEDEffects list is
                                // consulted.
                                selectedMode = graphics.LedEffects.FirstOrDefault(e => e.IsSelected);
                            }
                            
                            // 如果没有找到，回退到GraphicsLEDEffects
                            if (selectedMode == null && GraphicsLEDEffects != null)
                            {
                                selectedMode = GraphicsLEDEffects.FirstOrDefault(e => e.IsSelected);
                            }
                            
                            // Devices with no selected effect in either list are skipped without
                            // any register write.
                            if (selectedMode == null)
                            {
                                LogService.Warning($"显卡设备 {graphics.Name} 没有选中的模式，跳过");
                                continue;
                            }

                            LogService.Debug($"显卡设备 {graphics.Name} 准备设置模式: {selectedMode.DisplayName} (ModeValue=0x{selectedMode.ModeValue:X2})");

                            // 设置LED模式
                            bool modeResult = graphicsService.WriteByte(0x10, selectedMode.ModeValue);
                            // A failed mode write skips brightness, speed, colour and the
                            // SelectedMode update for this device. As a result, SelectedMode only
                            // changes after the mode register was accepted.
                            if (!modeResult)
                            {
                                LogService.Error($"显卡设备 {graphics.Name} 模式设置失败: {selectedMode.DisplayName}");
                                continue;
                            }

                            // 应用亮度设置即时生效
                            if (selectedMode.EffectKey != "OFF" && selectedMode.EffectKey != "Seria")
                            {
                                // Brightness is written for every effect except the keys OFF and
                                // Seria, after ConvertBrightnessToRegisterValue turns
                                // ModeConfig.Brightness into a byte.
                                byte registerValue = ConvertBrightnessToRegisterValue(graphics.ModeConfig.Brightness);
                                bool brightnessResult = graphicsService.WriteByte(0x3E, registerValue);
                                // A failed brightness write is only logged, and processing
                                // continues to speed and colour.
                                if (brightnessResult)
                                {
                                    LogService.Debug($"显卡设备 {graphics.Name} 亮度设置成功: {graphics.ModeConfig.Brightness} -> 0x{registerValue:X2}");
                                }
                                else
                                {
                                    LogService.Error($"显卡设备 {graphics.Name} 亮度设置失败");
                                }
                            }

                            // 应用速度设置即时生效
                            byte speedRegisterValue = GetSpeedRegisterValue(selectedMode.EffectKey, graphics.ModeConfig.Speed);
                            // Both speed values are computed for every effect, but an address of
                            // 0x00 means nothing is written.
                            byte speedRegisterAddress = GetSpeedRegister(selectedMode.EffectKey);
                            
                            // Speed is also never written for OFF or Customize, whatever address
                            // GetSpeedRegister returns.
                            if (speedRegisterAddress != 0x00 && selectedMode.EffectKey != "OFF" && selectedMode.EffectKey != "Customize")
                            {
                                bool speedResult = graphicsService.WriteByte(speedRegisterAddress, speedRegisterValue);
                                if (speedResult)
                                {
                                    LogService.Debug($"显卡设备 {graphics.Name} 速度设置成功: {graphics.ModeConfig.Speed} -> 0x{speedRegisterValue:X2} (寄存器0x{speedRegisterAddress:X2})");
                                }
                                else
                                {
                                    LogService.Error($"显卡设备 {graphics.Name} 速度设置失败");
                                }
                            }

                            // 应用颜色值（如果是自定义模式）
                            if (selectedMode.EffectKey == "Customize")
                            {
                                // Colour bytes go to 0x1A, 0x1B and 0x1C only for Customize. Each
                                // write is independent, so a failed R write does not stop G and B,
                                // and failed colour writes produce no error log.
                                bool rResult = graphicsService.WriteByte(0x1A, graphics.ModeConfig.ColorR);
                                if (rResult) LogService.Debug($"显卡设备 {graphics.Name} R颜色设置成功: {graphics.ModeConfig.ColorR}");
                                bool gResult = graphicsService.WriteByte(0x1B, graphics.ModeConfig.ColorG);
                                if (gResult) LogService.Debug($"显卡设备 {graphics.Name} G颜色设置成功: {graphics.ModeConfig.ColorG}");
                                bool bResult = graphicsService.WriteByte(0x1C, graphics.ModeConfig.ColorB);
                                if (bResult) LogService.Debug($"显卡设备 {graphics.Name} B颜色设置成功: {graphics.ModeConfig.ColorB}");
                            }

                            // 保存模式选择到GraphicsItem
                            graphics.SelectedMode = selectedMode.DisplayName;

                            LogService.Debug($"========== 显卡设备 {graphics.Name} 配置应用完成 ==========");
                        }
                        catch (Exception ex)
                        {
                            // An exception here ends work on this device only, and the stack trace
                            // is logged so the failing step can be found.
                            LogService.Error($"对显卡设备 {graphics.Name} 应用配置失败: {ex.Message}");
                            LogService.Error($"错误详情: {ex.StackTrace}");
                        }
                    }
                }

                LogService.Debug("显卡配置应用到硬件完成");
            }
            catch (Exception ex)
            {
                LogService.Error($"应用显卡配置到硬件失败: {ex.Message}");
            }
        }
		
		/// <summary>
        /// 应用软记忆配置到EneLed设备
        /// </summary>
        private async Task ApplyDeviceSoftMemoryAsync(int deviceId, MemoryDeviceSoftMemory softMemoryConfig)
        {
            // Delays alone take at least 1000 ms. For a named mode that is not off, the delays add
            // up to 1000 + 200 + 100 = 1300 ms.
            try
            {
                LogService.Debug($"开始应用软记忆配置到设备 {deviceId}: " +
                    $"设备名称={softMemoryConfig.DeviceName}, " +
                    $"模式={softMemoryConfig.ModeName}, " +
                    $"亮度={softMemoryConfig.Brightness}, " +
                    $"速度={softMemoryConfig.Speed}, " +
                    $"颜色=RGB({softMemoryConfig.ColorR},{softMemoryConfig.ColorG},{softMemoryConfig.ColorB})");

                // 在设备列表加载后立即应用模式参数
                await Task.Delay(1000); // 确保设备列表已经完全加载
                
                // 1. 首先设置灯光模式
                if (!string.IsNullOrEmpty(softMemoryConfig.ModeName))
                {
                    LogService.Debug($"设备 {deviceId} 设置模式: {softMemoryConfig.ModeName}");
                    // The mode is set before the parameters so that ApplyMemoryModeParameters
                    // works against the already active mode.
                    await _eneLedService.SetActiveModeAsync(deviceId, softMemoryConfig.ModeName);
                    
                    // 等待模式设置生效
                    await Task.Delay(200);
                    LogService.Debug($"设备 {deviceId} 模式设置完成: {softMemoryConfig.ModeName}");
                }

                // 2. 应用对应模式的参数设置（根据模式名称判断）
                var isOffMode = softMemoryConfig.ModeName?.Equals("Off", StringComparison.OrdinalIgnoreCase) == true ||
                               softMemoryConfig.ModeName?.Equals("Manual", StringComparison.OrdinalIgnoreCase) == true; // 关闭模式
                // isOffMode is true only for "Off" or "Manual" in any letter case. For these, the
                // mode is still set above, but no parameters are sent. A null or empty ModeName
                // gives false, so parameters are applied even though no mode was set.
                if (!isOffMode)
                {
                    LogService.Debug($"设备 {deviceId} 开始应用模式参数...");
                    // ToModeConfig turns the stored profile into the configuration that
                    // ApplyMemoryModeParameters takes.
                    var modeConfig = softMemoryConfig.ToModeConfig();
                    await ApplyMemoryModeParameters(deviceId, modeConfig);
                    
                    // 等待参数设置生效
                    await Task.Delay(100);
                }
                else
                {
                    LogService.Debug($"设备 {deviceId} 为关闭模式，跳过参数应用");
                }

                LogService.Debug($"设备 {deviceId} ({softMemoryConfig.DeviceName}) 软记忆配置应用完成");
            }
            catch (Exception ex)
            {
                // An exception from any step, including the mode call, stops the rest of the
                // sequence; it is logged with the device id and name, and nothing is rethrown.
                LogService.Error($"应用软记忆配置到设备 {deviceId} ({softMemoryConfig.DeviceName}) 失败: {ex.Message}");
                LogService.Error($"错误详情: {ex.StackTrace}");
            }
        }
    }
}
