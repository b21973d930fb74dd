/*
 * Switches the lighting effect chosen in the UI, reloads that mode's saved brightness, speed and
 * colour into the view model, and pushes the settings to the lighting hardware.
 * HandleEffectSelection is the entry point: it saves the outgoing mode's values, maps the effect
 * key to a LightingItem index from 0 to 8, calls LoadModeConfiguration, persists the config, and
 * then hands the hardware work to a background task. ReEnableCurrentModeAsync rewrites the current
 * mode to the controller from the Selected* properties. All of these paths read and write the
 * shared lightingModeConfig and the _isLoadingConfiguration flag.
 */
using CommunityToolkit.Mvvm.Input;
using Newtonsoft.Json;
using Prism.Mvvm;
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows.Media;
using JALRELIX.V2.Config.LightAdjustment;
using JALRELIX.V2.Services;
using JALRELIX.V2.Services.LightAdjustment;
using JALRELIX.V2.Services.SystemInitialize;
using JALRELIX.V2.Views.LightAdjustment;

namespace JALRELIX.V2.ViewModels.LightAdjustment
{
    public partial class LightAdjustmentViewModel : BindableBase
    {
        /// <summary>
        /// 重新启用当前模式 - 用于恢复被关闭的灯光效果
        /// </summary>
        private async Task ReEnableCurrentModeAsync()
        {
            // Re-sends every setting of the mode held in lightingModeConfig.LightingItem, using
            // the current SelectedColor, SelectedSpeed and SelectedBrightness. Each case follows
            // the same order: music mode off, then colour if the mode has one, speed, brightness,
            // and finally the mode's Enable call. Because every await uses ConfigureAwait(false),
            // the Selected* properties may be read on a thread-pool thread once the first await
            // has completed.
            try
            {
                LogService.Debug($"ReEnableCurrentModeAsync: 开始重新启用模式 {lightingModeConfig.LightingItem}");
                
                // 调用现有逻辑，重新设置灯光效果
                switch (lightingModeConfig.LightingItem)
                {
                    case 0: // SingleColor
                        // Every branch, including Close, turns music mode off before doing
                        // anything else. This keeps music mode from staying active underneath the
                        // effect that is being restored.
                        await _lightingController.EnableMusicModeAsync(false).ConfigureAwait(false);
                        // 使用SelectedColor，确保颜色选择器的颜色生效
                        var singleColorForReEnable = SelectedColor;
                        LogService.Debug($"ReEnableCurrentModeAsync: SingleColor模式使用SelectedColor设置颜色 - RGB({singleColorForReEnable.R},{singleColorForReEnable.G},{singleColorForReEnable.B})");
                        // Single colour goes through SetSingleColorAsync. Breath, Twink, Pulsation
                        // and Aurora instead call UpdateColorForEffectModeAsync with their own
                        // mode index (3, 4, 6 or 7).
                        await _lightingController.SetSingleColorAsync(singleColorForReEnable.R, singleColorForReEnable.G, singleColorForReEnable.B).ConfigureAwait(false);
                        // A 10 ms pause separates each controller write. Every effect branch uses
                        // the same spacing before its next write and before the final Enable call.
                        await Task.Delay(10).ConfigureAwait(false);
                        // Brightness is sent as
                        // ConvertBrightnessToRegisterValue(SelectedBrightness), not as the raw UI
                        // value. Single colour sets brightness but no speed, because it is a
                        // static mode.
                        await _lightingController.SetBrightnessAsync(ConvertBrightnessToRegisterValue(SelectedBrightness)).ConfigureAwait(false);
                        await Task.Delay(10).ConfigureAwait(false);
                        await _lightingController.EnableSingleColorModeAsync().ConfigureAwait(false);
                        break;

                    case 1: // Rainbow
                        await _lightingController.EnableMusicModeAsync(false).ConfigureAwait(false);
                        // The converted speed is cast to uint and then to byte. The byte cast
                        // keeps only the low 8 bits, so SetRainbowSpeedAsync receives a value in
                        // the range 0–255. The Serial, Breath, Twink, ShootingStar, Pulsation and
                        // Aurora branches use the same cast chain with their own mode index.
                        var rainbowSpeedPercent = (uint)ConvertSpeedLevelToPercentage(SelectedSpeed, 1);
                        await _lightingController.SetRainbowSpeedAsync((byte)rainbowSpeedPercent).ConfigureAwait(false);
                        await Task.Delay(10).ConfigureAwait(false);
                        await _lightingController.SetBrightnessAsync(ConvertBrightnessToRegisterValue(SelectedBrightness)).ConfigureAwait(false);
                        await Task.Delay(10).ConfigureAwait(false);
                        await _lightingController.EnableRainbowModeAsync().ConfigureAwait(false);
                        break;

                    case 2: // Serial
                        await _lightingController.EnableMusicModeAsync(false).ConfigureAwait(false);
                        var serialSpeedPercent = (uint)ConvertSpeedLevelToPercentage(SelectedSpeed, 2);
                        await _lightingController.SetSerialSpeedAsync((byte)serialSpeedPercent).ConfigureAwait(false);
                        await Task.Delay(10).ConfigureAwait(false);
                        await _lightingController.SetBrightnessAsync(ConvertBrightnessToRegisterValue(SelectedBrightness)).ConfigureAwait(false);
                        await Task.Delay(10).ConfigureAwait(false);
                        await _lightingController.EnableSerialModeAsync().ConfigureAwait(false);
                        break;

                    case 3: // Breath
                        await _lightingController.EnableMusicModeAsync(false).ConfigureAwait(false);
                        // 使用SelectedColor，确保颜色选择器的颜色生效
                        var breathColorForReEnable = SelectedColor;
                        LogService.Debug($"ReEnableCurrentModeAsync: Breath模式使用SelectedColor设置颜色 - RGB({breathColorForReEnable.R},{breathColorForReEnable.G},{breathColorForReEnable.B})");
                        // The mode index passed here is the same value as the case label. It tells
                        // the controller which effect the colour belongs to.
                        await _lightingController.UpdateColorForEffectModeAsync(breathColorForReEnable.R, breathColorForReEnable.G, breathColorForReEnable.B, 3).ConfigureAwait(false);
                        await Task.Delay(10).ConfigureAwait(false);
                        var breathSpeedPercent = (uint)ConvertSpeedLevelToPercentage(SelectedSpeed, 3);
                        await _lightingController.SetBreathSpeedAsync((byte)breathSpeedPercent).ConfigureAwait(false);
                        await Task.Delay(10).ConfigureAwait(false);
                        await _lightingController.SetBrightnessAsync(ConvertBrightnessToRegisterValue(SelectedBrightness)).ConfigureAwait(false);
                        await Task.Delay(10).ConfigureAwait(false);
                        await _lightingController.EnableBreathModeAsync().ConfigureAwait(false);
                        break;

                    case 4: // Twink
                        await _lightingController.EnableMusicModeAsync(false).ConfigureAwait(false);
                        // 使用SelectedColor，确保颜色选择器的颜色生效
                        var twinkColorForReEnable = SelectedColor;
                        LogService.Debug($"ReEnableCurrentModeAsync: Twink模式使用SelectedColor设置颜色 - RGB({twinkColorForReEnable.R},{twinkColorForReEnable.G},{twinkColorForReEnable.B})");
                        await _lightingController.UpdateColorForEffectModeAsync(twinkColorForReEnable.R, twinkColorForReEnable.G, twinkColorForReEnable.B, 4).ConfigureAwait(false);
                        await Task.Delay(10).ConfigureAwait(false);
                        var twinkSpeedPercent = (uint)ConvertSpeedLevelToPercentage(SelectedSpeed, 4);
                        await _lightingController.SetTwinkSpeedAsync((byte)twinkSpeedPercent).ConfigureAwait(false);
                        await Task.Delay(10).ConfigureAwait(false);
                        await _lightingController.SetBrightnessAsync(ConvertBrightnessToRegisterValue(SelectedBrightness)).ConfigureAwait(false);
                        await Task.Delay(10).ConfigureAwait(false);
                        await _lightingController.EnableTwinkModeAsync().ConfigureAwait(false);
                        break;

                    case 5: // ShootingStar
                        await _lightingController.EnableMusicModeAsync(false).ConfigureAwait(false);
                        var shootingStarSpeedPercent = (uint)ConvertSpeedLevelToPercentage(SelectedSpeed, 5);
                        await _lightingController.SetShootingStarSpeedAsync((byte)shootingStarSpeedPercent).ConfigureAwait(false);
                        await Task.Delay(10).ConfigureAwait(false);
                        await _lightingController.SetBrightnessAsync(ConvertBrightnessToRegisterValue(SelectedBrightness)).ConfigureAwait(false);
                        await Task.Delay(10).ConfigureAwait(false);
                        await _lightingController.EnableShootingStarModeAsync().ConfigureAwait(false);
                        break;

                    case 6: // Pulsation
                        await _lightingController.EnableMusicModeAsync(false).ConfigureAwait(false);
                        // 使用SelectedColor，确保颜色选择器的颜色生效
                        var pulsationColorForReEnable = SelectedColor;
                        LogService.Debug($"ReEnableCurrentModeAsync: Pulsation模式使用SelectedColor设置颜色 - RGB({pulsationColorForReEnable.R},{pulsationColorForReEnable.G},{pulsationColorForReEnable.B})");
                        await _lightingController.UpdateColorForEffectModeAsync(pulsationColorForReEnable.R, pulsationColorForReEnable.G, pulsationColorForReEnable.B, 6).ConfigureAwait(false);
                        await Task.Delay(10).ConfigureAwait(false);
                        var pulsationSpeedPercent = (uint)ConvertSpeedLevelToPercentage(SelectedSpeed, 6);
                        await _lightingController.SetPulsationSpeedAsync((byte)pulsationSpeedPercent).ConfigureAwait(false);
                        await Task.Delay(10).ConfigureAwait(false);
                        await _lightingController.SetBrightnessAsync(ConvertBrightnessToRegisterValue(SelectedBrightness)).ConfigureAwait(false);
                        await Task.Delay(10).ConfigureAwait(false);
                        await _lightingController.EnablePulsationModeAsync().ConfigureAwait(false);
                        break;

                    case 7: // Aurora
                        await _lightingController.EnableMusicModeAsync(false).ConfigureAwait(false);
                        // 使用SelectedColor，确保颜色选择器的颜色生效
                        var auroraColorForReEnable = SelectedColor;
                        LogService.Debug($"ReEnableCurrentModeAsync: Aurora模式使用SelectedColor设置颜色 - RGB({auroraColorForReEnable.R},{auroraColorForReEnable.G},{auroraColorForReEnable.B})");
                        await _lightingController.UpdateColorForEffectModeAsync(auroraColorForReEnable.R, auroraColorForReEnable.G, auroraColorForReEnable.B, 7).ConfigureAwait(false);
                        await Task.Delay(10).ConfigureAwait(false);
                        var auroraSpeedPercent = (uint)ConvertSpeedLevelToPercentage(SelectedSpeed, 7);
                        await _lightingController.SetAuroraSpeedAsync((byte)auroraSpeedPercent).ConfigureAwait(false);
                        await Task.Delay(10).ConfigureAwait(false);
                        await _lightingController.SetBrightnessAsync(ConvertBrightnessToRegisterValue(SelectedBrightness)).ConfigureAwait(false);
                        await Task.Delay(10).ConfigureAwait(false);
                        await _lightingController.EnableAuroraModeAsync().ConfigureAwait(false);
                        break;

                    case 8: // Close
                        // Close sends no colour, speed or brightness. It only switches music mode
                        // off and enables the close mode.
                        await _lightingController.EnableMusicModeAsync(false).ConfigureAwait(false);
                        await _lightingController.EnableCloseModeAsync().ConfigureAwait(false);
                        break;
                }

                // If LightingItem is outside 0–8, no case matches and nothing is sent to the
                // controller, yet this success line is still logged.
                LogService.Debug($"重新启用模式成功: {lightingModeConfig.LightingItem}");
            }
            catch (Exception ex)
            {
                // Controller failures are only logged and never rethrown. Callers of
                // ReEnableCurrentModeAsync cannot tell whether the hardware was updated.
                LogService.Error("重新启用模式失败: " + ex.Message);
            }
        }

        // 速度回调方法
        private void OnSpeedChanged(double speed)
        {
            // Only logs the new speed and changes no state.
            LogService.Debug($"Speed changed to: {speed}");
        }

        // 特效选择处理方法
        private async Task HandleEffectSelection(LEDEffectItem selectedItem)
        {
            // These three saves run before LightingItem is reassigned below, so they store the
            // values of the mode that is being left.
            SaveCurrentModeBrightness();
            SaveCurrentModeSpeed();
            
            // 先保存之前模式的颜色
            SaveCurrentModeColor();

            // 更新当前模式
            switch (selectedItem.EffectKey)
            {
                // The UI effect keys map to LightingItem as follows: SingleColor 0, Rainbow 1,
                // Serial 2, Breath 3, Twink 4, ShootingStar 5, Pulsation 6, Aurora 7 and OffArgb
                // 8. The same numbering is used by ReEnableCurrentModeAsync and
                // LoadModeConfiguration.
                case "SingleColor":
                    lightingModeConfig.LightingItem = 0;
                    break;
                case "Rainbow":
                    lightingModeConfig.LightingItem = 1;
                    break;
                case "Serial":
                    lightingModeConfig.LightingItem = 2;
                    break;
                case "Breath":
                    lightingModeConfig.LightingItem = 3;
                    break;
                case "Twink":
                    lightingModeConfig.LightingItem = 4;
                    break;
                case "ShootingStar":
                    lightingModeConfig.LightingItem = 5;
                    break;
                case "Pulsation":
                    lightingModeConfig.LightingItem = 6;
                    break;
                case "Aurora":
                    lightingModeConfig.LightingItem = 7;
                    break;
                case "OffArgb":
                    lightingModeConfig.LightingItem = 8;
                    break;
                default:
                    // An unknown key throws at this point. The saves above have already run, but
                    // LightingItem keeps the previous mode, and nothing is loaded, persisted or
                    // sent to hardware.
                    throw new NotSupportedException($"Unsupported effect: {selectedItem.EffectKey}");
            }
            
            // Control visibility is switched to the new mode before the 50 ms wait and the
            // configuration load that follow.
            if (View != null)
            {
                View.UpdateControlVisibilityByMode(lightingModeConfig.LightingItem);
            }

            // 稍微等待一下，让UI更新完成
            await Task.Delay(50);
            
            // 根据所选模式加载配置，确保速度和亮度调节都能显示正确的值
            switch (selectedItem.EffectKey)
            {
                // This switch needs no default, because any key that is not listed has already
                // thrown in the switch above. Each case passes the same index that was just stored
                // in LightingItem.
                case "SingleColor":
                    LoadModeConfiguration(0);
                    break;
                case "Rainbow":
                    LoadModeConfiguration(1);
                    break;
                case "Serial":
                    LoadModeConfiguration(2);
                    break;
                case "Breath":
                    LoadModeConfiguration(3); // 显式调用，确保亮度能够正常显示
                    break;
                case "Twink":
                    LoadModeConfiguration(4);
                    break;
                case "ShootingStar":
                    LoadModeConfiguration(5);
                    break;
                case "Pulsation":
                    LoadModeConfiguration(6);
                    break;
                case "Aurora":
                    LoadModeConfiguration(7);
                    break;
                case "OffArgb":
                    LoadModeConfiguration(8);
                    break;
            }

            // Persists lightingModeConfig once LightingItem and the reloaded Selected* values are
            // in place.
            SaveLightingModeConfiguration();
            
            // 只有在非加载配置期间才触发PropertyChanged事件，避免重复处理
            if (!_isLoadingConfiguration)
            {
                // _isLoadingConfiguration is set only while LoadModeConfiguration runs. Its
                // finally block cleared the flag after the call above, so this notification is
                // skipped only if another load is in progress at this moment.
                OnLightingPropertyChanged(nameof(lightingModeConfig.EffectMode));
            }

            // 🔹 保存后立即调用设置特效但使用Task.Run延迟执行，让UI先切换
            _ = Task.Run(async () =>
            {
                // The hardware work runs on a fire-and-forget Task.Run, so HandleEffectSelection
                // returns before the mode reaches the device. LoadModeConfiguration is called
                // again from the background thread, and it marshals itself onto the UI thread
                // before touching the view.
                try
                {
                    // 在后台线程加载配置
                    LoadModeConfiguration(lightingModeConfig.LightingItem);
                    
                    // 直接获取当前选中的颜色
                    System.Windows.Media.Color selectedColor = System.Windows.Media.Color.FromRgb(lightingModeConfig.SingleColor.R, 
                                                                                                lightingModeConfig.SingleColor.G, 
                                                                                                lightingModeConfig.SingleColor.B);
                    
                    // The colour passed on is always built from lightingModeConfig.SingleColor,
                    // whatever the selected effect is.
                    LogService.Info($"HandleEffectSelection - 准备应用模式: 值={lightingModeConfig.LightingItem}, 名称={selectedItem.EffectKey}");
                    
                    // The mode is applied by effect key through the shared
                    // HardwareInitializationService instance, not through the per-mode calls used
                    // in ReEnableCurrentModeAsync.
                    await HardwareInitializationService.Instance.ApplyModeAfterInitializationAsync(selectedItem.EffectKey, selectedColor);
                    
                    // 通知进度更新自身进度和状态
                    OnProgressUpdated("", 95, false);
                    
                    // 只重新获取设备状态，但不修改状态属性
                    await Task.Delay(200);
                    // After a 200 ms wait, this call only logs whether LightingItem is 8; it reads
                    // no state from the device.
                    CheckDeviceCloseStatus();
                }
                catch (Exception ex)
                {
                    // Any failure in the background task lands here. Progress is reset to 0, and
                    // the message is shown in the view's core hint area through the UI dispatcher,
                    // because this code is running off the UI thread.
                    LogService.Error($"应用灯光模式时发生错误: {ex.Message}");
                    // 错误处理: 重置状态
                    OnProgressUpdated("", 0, false);
                    // 额外的UI错误通知
                    System.Windows.Application.Current.Dispatcher.InvokeAsync(() => {
                        // 使用核心提示区域显示错误
                        View?.SetCoreHintError($"设置灯光效果失败: {ex.Message}");
                    });
                }
            });
        }
        
        // 进度通知：记录灯效设置的进度与状态
        private void OnProgressUpdated(string message, int progress, bool isBusy)
        {
            // Only writes the progress to the debug log; it does not update any bound property.
            LogService.Debug($"灯效设置进度: {progress}% {message} (处理中: {isBusy})");
        }

        // 只读取主板灯光是否处于关闭模式，不修改状态属性
        private void CheckDeviceCloseStatus()
        {
            // Reports close status purely from LightingItem == 8.
            LogService.Debug($"主板灯光关闭状态: {lightingModeConfig.LightingItem == 8}");
        }

        // 加载特定模式的配置 (接收从0开始的UI列表索引)
        private void LoadModeConfiguration(int modeIndex)
        {
            // Copies one mode's stored brightness and speed into SelectedBrightness and
            // SelectedSpeed, substituting defaults for unset values. For colour modes it loads the
            // colour as well, then pushes the values to the view's progress bars and control
            // visibility. It runs only on the UI thread and holds _isLoadingConfiguration for its
            // duration.
            LogService.Debug("==== LoadModeConfiguration 开始 ====");
            // 输出当前传入的模式索引
            LogService.Debug($"输入的UI模式索引: {modeIndex}");
            
            // 确保在UI线程访问或修改UI控件
            if (!System.Windows.Application.Current.Dispatcher.CheckAccess())
            {
                // Dispatcher.Invoke is synchronous, so a caller on a background thread blocks
                // until the UI-thread pass has finished. Returning here stops the body from
                // running a second time off the UI thread.
                System.Windows.Application.Current.Dispatcher.Invoke(() => LoadModeConfiguration(modeIndex));
                return;
            }

            // The flag is cleared in the finally block below, so it resets even if a load step
            // throws.
            _isLoadingConfiguration = true;
            try
            {
                LogService.Debug($"准备根据UI索引 {modeIndex} 加载模式配置");
                
                switch (modeIndex) // 检查UI传入的模式索引，而不是lightingModeConfig.LightingItem
                {
                    case 0: // SingleColor
                        // A stored brightness of 0 or less counts as unset. Single colour then
                        // falls back to 50, and the other effect modes fall back to 100; for
                        // example, SingleColorBrightness 0 gives 50, and 70 gives 70.
                        SelectedBrightness = lightingModeConfig.SingleColorBrightness > 0 ? lightingModeConfig.SingleColorBrightness : 50;
                        SelectedSpeed = 0; // 静态模式不需要速度
                        // 加载静态单色模式的颜色配置
                        LoadColorConfiguration(0);
                        break;

                    case 1: // Rainbow  
                        SelectedBrightness = lightingModeConfig.RainbowBrightness > 0 ? lightingModeConfig.RainbowBrightness : 100;
                        // Rainbow, Serial and Breath copy their stored speed without a fallback,
                        // so a stored 0 loads as speed 0.
                        SelectedSpeed = lightingModeConfig.RainbowSpeed; // 彩虹模式直接使用UI速度值
                        // 彩虹模式不需要颜色配置，因为它是七彩变化的
                        break;

                    case 2: // Serial
                        SelectedBrightness = lightingModeConfig.SerialBrightness > 0 ? lightingModeConfig.SerialBrightness : 100;
                        SelectedSpeed = lightingModeConfig.SerialSpeed; // 跑马灯直接使用UI速度值
                        // 跑马灯模式不需要颜色配置，因为它是彩色循环的
                        break;

                    case 3: // Breath
                        // 呼吸模式支持调速
                        SelectedBrightness = lightingModeConfig.BreathBrightness > 0 ? lightingModeConfig.BreathBrightness : 100;
                        SelectedSpeed = lightingModeConfig.BreathSpeed;
                        // 加载呼吸模式的颜色配置
                        LoadColorConfiguration(3);
                        break;

                    case 4: // Twink
                        LogService.Debug("加载闪烁模式(索引4)配置");
                        // Twink and ShootingStar fall back to speed level 5 when the stored value
                        // is 0 or less, Pulsation falls back to 10 and Aurora to 7. For example,
                        // TwinkSpeed 0 loads as 5, and TwinkSpeed 3 loads as 3.
                        SelectedBrightness = lightingModeConfig.TwinkBrightness > 0 ? lightingModeConfig.TwinkBrightness : 100;
                        // 存储的即为档位值（与SaveCurrentModeSpeed一致）
                        SelectedSpeed = lightingModeConfig.TwinkSpeed > 0 ? lightingModeConfig.TwinkSpeed : 5;
                        // 加载闪烁模式的颜色配置
                        LoadColorConfiguration(4);
                        break;

                    case 5: // ShootingStar
                        LogService.Debug("加载流星模式(索引5)配置");
                        SelectedBrightness = lightingModeConfig.ShootingStarBrightness > 0 ? lightingModeConfig.ShootingStarBrightness : 100;
                        // 存储的即为档位值（与SaveCurrentModeSpeed一致）
                        SelectedSpeed = lightingModeConfig.ShootingStarSpeed > 0 ? lightingModeConfig.ShootingStarSpeed : 5;
                        // 流星模式不需要颜色配置，因为它是彩色移动的
                        break;

                    case 6: // Pulsation
                        LogService.Debug("加载脉动模式(索引6)配置");
                        SelectedBrightness = lightingModeConfig.PulsationBrightness > 0 ? lightingModeConfig.PulsationBrightness : 100;
                        SelectedSpeed = lightingModeConfig.PulsationSpeed > 0 ? lightingModeConfig.PulsationSpeed : 10;
                        // 加载脉动模式的颜色配置
                        LoadColorConfiguration(6);
                        break;

                    case 7: // Aurora
                        LogService.Debug("加载极光模式(索引7)配置");
                        SelectedBrightness = lightingModeConfig.AuroraBrightness > 0 ? lightingModeConfig.AuroraBrightness : 100;
                        // 存储的即为档位值（与SaveCurrentModeSpeed一致）
                        SelectedSpeed = lightingModeConfig.AuroraSpeed > 0 ? lightingModeConfig.AuroraSpeed : 7;
                        // 加载极光模式的颜色配置
                        LoadColorConfiguration(7);
                        break;

                    case 8: // Close
                        // Close zeroes both sliders and loads no colour.
                        SelectedBrightness = 0;
                        SelectedSpeed = 0;
                        break;
                }
                LogService.Debug($"加载模式 {modeIndex} 配置: 亮度={SelectedBrightness}, 速度={SelectedSpeed}");
                
                // 更新UI
                if (View != null)
                {
                    // The speed bar is left untouched for single colour, because that mode sets
                    // SelectedSpeed to 0.
                    if (modeIndex != 0) // 静态模式没有速度调节
                    {
                        View.SetSpeedProgressBarValue(SelectedSpeed, 0);
                    }
                    View.SetBrightnessProgressBarValue(SelectedBrightness, 0);
                }
                else
                {
                    // 如果View为null，则直接更新属性值
                    if (modeIndex != 0) // 静态模式没有速度调节
                    {
                        // With no view attached, the same values go through OnSpeedValueUpdated
                        // and OnBrightnessValueUpdated instead of the progress bars. Single colour
                        // again skips the speed update.
                        OnSpeedValueUpdated(SelectedSpeed);
                    }
                    OnBrightnessValueUpdated(SelectedBrightness);
                }

                // 对需要颜色配置的模式延迟再次加载颜色配置，确保颜色选择器完全初始化
                if (View != null && (modeIndex == 0 || modeIndex == 3 || modeIndex == 4 || modeIndex == 6 || modeIndex == 7))
                {
                    // 延迟一段时间再次加载颜色，确保UI已经完全更新
                    _ = Task.Delay(300).ContinueWith(_ =>
                    {
                        // 在UI线程上重新尝试加载颜色
                        System.Windows.Application.Current.Dispatcher.Invoke(() => {
                            // Runs about 300 ms later on the UI thread, and only for modes 0, 3,
                            // 4, 6 and 7, which are the same modes that call
                            // LoadColorConfiguration above. It reapplies the colour a second time
                            // so that it also takes effect once the colour picker has finished
                            // initialising.
                            LogService.Debug($"LoadModeConfiguration: 额外的颜色UI更新保险措施，模式={modeIndex}");
                            // The view is looked up by name each time the delayed step runs. If
                            // the lookup fails, only a warning is logged and the colour is not
                            // reapplied.
                            var lightingModeView = View.FindName("lightingModeView") as LightingModeView;
                            if (lightingModeView != null)
                            {
                                LogService.Debug($"LoadModeConfiguration: 保险措施成功找到lightingModeView，重新加载颜色");
                                LoadColorConfigurationInternal(modeIndex, lightingModeView);
                            }
                            else
                            {
                                LogService.Warning($"LoadModeConfiguration: 保险措施仍然找不到lightingModeView");
                            }
                        });
                    });
                }

                LogService.Debug($"LoadModeConfiguration: 模式={modeIndex}, 亮度={SelectedBrightness}, 速度={SelectedSpeed}");

                // 加载完成后更新控件可见性
                if (View != null)
                {
                    // Visibility is updated again with the index that was loaded, so the visible
                    // controls match the sliders that were just set.
                    View.UpdateControlVisibilityByMode(modeIndex);
                    LogService.Debug($"更新模式 {modeIndex} 的控件可见性");
                }
            }
            finally
            {
                // This runs on every exit from the try, so HandleEffectSelection's later check
                // sees the flag cleared.
                _isLoadingConfiguration = false; // 重置标志位
            }
        }
        
        // 将百分比值转换回速度档位值
        private double ConvertPercentageToSpeedLevel(double percentage, int modeIndex)
        {
            // Maps a stored speed value back to a level from 1 to 10 through a fixed table for
            // each mode. A value missing from the table gets that mode's default, and single
            // colour and OffArgb always return 0. The comparisons are exact matches on the double.
            switch (modeIndex)
            {
                case 0: // SingleColor
                    return 0;
                    
                case 1: // Rainbow
                    // Rainbow, Serial, Breath and ShootingStar accept the values 0–9, where a
                    // higher value gives a lower level. For example, 3 gives level 7 and 0 gives
                    // level 10, while 30 matches nothing and returns the default (7 for Rainbow).
                    return percentage switch
                    {
                        9 => 1,   // 90% -> 1档
                        8 => 2,   // 80% -> 2档
                        7 => 3,   // 70% -> 3档
                        6 => 4,   // 60% -> 4档
                        5 => 5,   // 50% -> 5档
                        4 => 6,   // 40% -> 6档
                        3 => 7,   // 30% -> 7档
                        2 => 8,   // 20% -> 8档
                        1 => 9,   // 10% -> 9档
                        0 => 10,  // 0% -> 10档
                        _ => 7    // 默认为7档
                    };
                    
                case 2: // Serial
                    return percentage switch
                    {
                        9 => 1,   // 90% -> 1档
                        8 => 2,   // 80% -> 2档
                        7 => 3,   // 70% -> 3档
                        6 => 4,   // 60% -> 4档
                        5 => 5,   // 50% -> 5档
                        4 => 6,   // 40% -> 6档
                        3 => 7,   // 30% -> 7档
                        2 => 8,   // 20% -> 8档
                        1 => 9,   // 10% -> 9档
                        0 => 10,  // 0% -> 10档
                        _ => 8    // 默认为8档
                    };
                    
                case 3: // Breath
                    return percentage switch
                    {
                        9 => 1,   // 90% -> 1档
                        8 => 2,   // 80% -> 2档
                        7 => 3,   // 70% -> 3档
                        6 => 4,   // 60% -> 4档
                        5 => 5,   // 50% -> 5档
                        4 => 6,   // 40% -> 6档
                        3 => 7,   // 30% -> 7档
                        2 => 8,   // 20% -> 8档
                        1 => 9,   // 10% -> 9档
                        0 => 10,  // 0% -> 10档
                        _ => 8    // 默认为8档
                    };
                    
                case 5: // ShootingStar
                    return percentage switch
                    {
                        9 => 1,   // 90% -> 1档
                        8 => 2,   // 80% -> 2档
                        7 => 3,   // 70% -> 3档
                        6 => 4,   // 60% -> 4档
                        5 => 5,   // 50% -> 5档
                        4 => 6,   // 40% -> 6档
                        3 => 7,   // 30% -> 7档
                        2 => 8,   // 20% -> 8档
                        1 => 9,   // 10% -> 9档
                        0 => 10,  // 0% -> 10档
                        _ => 5    // 默认为5档
                    };

                case 4: // Twink
                    // Twink accepts 10–100 in steps of ten. For example, 100 gives level 1, 60
                    // gives 5 and 10 gives 10; any other value, such as 0 or 5, returns 5.
                    return percentage switch
                    {
                        100 => 1,  // 100% -> 1档  
                        90  => 2,  // 90%  -> 2档
                        80  => 3,  // 80%  -> 3档
                        70  => 4,  // 70%  -> 4档
                        60  => 5,  // 60%  -> 5档  
                        50  => 6,  // 50%  -> 6档
                        40  => 7,  // 40%  -> 7档   
                        30  => 8,  // 30%  -> 8档
                        20  => 9,  // 20%  -> 9档
                        10  => 10, // 10%  -> 10档
                        _   => 5   // 默认为5档
                    };
                    
                case 6: // Pulsation
                    // Pulsation uses the same 10–100 table as Twink. Its default is 10, so an
                    // unmatched value such as 0 maps to the slowest level.
                    return percentage switch
                    {
                        100 => 1,  // 100% -> 1档 (最快速度)
                        90 => 2,   // 90% -> 2档
                        80 => 3,   // 80% -> 3档
                        70 => 4,   // 70% -> 4档
                        60 => 5,   // 60% -> 5档 (中等速度)
                        50 => 6,   // 50% -> 6档
                        40 => 7,   // 40% -> 7档
                        30 => 8,   // 30% -> 8档
                        20 => 9,   // 20% -> 9档
                        10 => 10,  // 10% -> 10档 (最慢速度)
                        _ => 10     // 默认为10档
                    };
                    
                case 7: // Aurora
                    // Aurora accepts 0–90 in steps of ten. For example, 90 gives level 1, 0 gives
                    // 10, and 100 is not listed, so it returns the default 7.
                    return percentage switch
                    {
                        90 => 1,   // 90% -> 1档
                        80 => 2,   // 80% -> 2档
                        70 => 3,   // 70% -> 3档
                        60 => 4,   // 60% -> 4档
                        50 => 5,   // 50% -> 5档
                        40 => 6,   // 40% -> 6档
                        30 => 7,   // 30% -> 7档
                        20 => 8,   // 20% -> 8档
                        10 => 9,   // 10% -> 9档
                        0 => 10,   // 0% -> 10档
                        _ => 7    // 默认为7档
                    };
                    
                case 8: // OffArgb
                    return 0;
                    
                default:
                    // Any mode index outside 0–8 returns level 5.
                    return 5; // 默认中等速度
            }
        }
    }
}
