/*
 * Turns the effect chosen in the lighting view into a sequence of controller calls, then refreshes
 * which parameter controls the view shows. HandleEffectSelection reads the key of selectedItem
 * and, for each known effect, turns music mode off and pushes that effect's colour, speed and
 * brightness from the view-model's SelectedColor, SelectedSpeed and SelectedBrightness state. It
 * enables the effect itself last. Writes are awaited one at a time with 10 ms pauses between them,
 * so each branch sends its settings before its enable call. Failures are logged rather than
 * rethrown, and the visibility refresh in finally runs whether a branch succeeded, failed or
 * matched nothing.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using Prism.Commands;
using Prism.Ioc;
using Prism.Mvvm;
using JALRELIX.V2.Services;
using JALRELIX.V2.Models.LightAdjustment;
using JALRELIX.V2.IoC;
using JALRELIX.V2.Views.LightAdjustment.Dialogs;

namespace JALRELIX.V2.ViewModels.LightAdjustment
{
    public partial class LightAdjustmentViewModel : BindableBase
    {
        /// <summary>
        /// Takes no arguments and relies on selectedItem, SelectedSpeed, SelectedBrightness,
        /// SelectedColor, View and lightingModeConfig already being set on the instance. Every
        /// await uses ConfigureAwait(false), so code after the first await may run on a thread-pool
        /// thread rather than the UI thread.
        /// </summary>
        private async Task HandleEffectSelection()
        {
            try
            {
                // Matching is an exact, case-sensitive string comparison. A key outside the listed
                // cases sends nothing to the controller and goes straight to the finally block. A
                // null selectedItem throws here, and the catch below logs it.
                switch (selectedItem.EffectKey)
                {
                    // Rainbow has no colour step. It sends only speed (converted with mode index
                    // 1), brightness and the enable call.
                    case "Rainbow": // 彩虹闪烁模式
                        // 退出SO
                        await _lightingController.EnableMusicModeAsync(false).ConfigureAwait(false);
                       
                        // 设置彩虹速度
                        uint rainbowSpeedPercent = (uint)ConvertSpeedLevelToPercentage(SelectedSpeed, 1);
                        // The percentage is cast to uint and then to byte. In the default
                        // unchecked context the byte cast keeps only the low 8 bits of the uint,
                        // so 100 is sent as 100, while a value above 255 would wrap.
                        await _lightingController.SetRainbowSpeedAsync((byte)rainbowSpeedPercent).ConfigureAwait(false);
                        // Pauses 10 ms before the next controller write. Every multi-step branch
                        // spaces its writes this way, so removing or reordering these pauses
                        // changes the timing between the calls the controller receives.
                        await System.Threading.Tasks.Task.Delay(10).ConfigureAwait(false);
                        // 设置彩虹亮度
                        await _lightingController.SetBrightnessAsync(ConvertBrightnessToRegisterValue(SelectedBrightness)).ConfigureAwait(false);
                        await System.Threading.Tasks.Task.Delay(10).ConfigureAwait(false);
                        
                        // 启动彩虹模式
                        await _lightingController.EnableRainbowModeAsync().ConfigureAwait(false);
                        
                        break;
                    // Turning the lights off needs no speed, colour or brightness. The branch only
                    // leaves music mode and enables the close mode.
                    case "OffArgb": // 关闭灯光 
                        // 退出SO
                        await _lightingController.EnableMusicModeAsync(false).ConfigureAwait(false);
                        // 关闭灯光
                        await _lightingController.EnableCloseModeAsync().ConfigureAwait(false);
                        break;
                    // Serial follows the same speed, brightness, enable order as Rainbow, but uses
                    // mode index 2 for the speed conversion and its own speed setter.
                    case "Serial": // 动态彩虹模式                      
                        // 退出SO
                        await _lightingController.EnableMusicModeAsync(false).ConfigureAwait(false);
                       
                        // 设置Serial速度
                        uint serialSpeedPercent = (uint)ConvertSpeedLevelToPercentage(SelectedSpeed, 2);
                        // Uses the same uint-then-byte narrowing as the rainbow speed.
                        await _lightingController.SetSerialSpeedAsync((byte)serialSpeedPercent).ConfigureAwait(false);
                        await System.Threading.Tasks.Task.Delay(10).ConfigureAwait(false);
                        // 设置Serial亮度
                        await _lightingController.SetBrightnessAsync(ConvertBrightnessToRegisterValue(SelectedBrightness)).ConfigureAwait(false);
                        await System.Threading.Tasks.Task.Delay(10).ConfigureAwait(false);
                        // Serial模式
                        await _lightingController.EnableSerialModeAsync().ConfigureAwait(false);
                        break;
                    // Breath is one of the four colour effects (indices 3, 4, 6 and 7). Each of
                    // them first fetches the stored colour for its index, then sends speed and
                    // brightness, then enables the mode.
                    case "Breath": // 呼吸模式
                        // 退出SO
                        await _lightingController.EnableMusicModeAsync(false).ConfigureAwait(false);           
                        // 设置当前选择色为Breath颜色
                        var breathColor = GetCurrentModeColor(3);
                        // Logs the R, G and B components before they are sent, which leaves a
                        // trace of the exact colour each effect received.
                        LogService.Debug($"HandleEffectSelection: Breath模式设置颜色 - RGB({breathColor.R},{breathColor.G},{breathColor.B})");
                        // The trailing 3 matches the index passed to GetCurrentModeColor, so the
                        // colour is read and written for the same mode. Keep the two in step if
                        // the index ever changes.
                        await _lightingController.UpdateColorForEffectModeAsync(breathColor.R, breathColor.G, breathColor.B, 3).ConfigureAwait(false);
                        
                        await System.Threading.Tasks.Task.Delay(10).ConfigureAwait(false);
                        // 设置Breath速度
                        uint breathSpeedPercent = (uint)ConvertSpeedLevelToPercentage(SelectedSpeed, 3);
                        // The speed conversion also uses index 3, so colour, speed and mode all
                        // refer to the same effect number.
                        await _lightingController.SetBreathSpeedAsync((byte)breathSpeedPercent).ConfigureAwait(false);
                        await System.Threading.Tasks.Task.Delay(10).ConfigureAwait(false);
                        // 设置Breath亮度
                        await _lightingController.SetBrightnessAsync(ConvertBrightnessToRegisterValue(SelectedBrightness)).ConfigureAwait(false);
                        await System.Threading.Tasks.Task.Delay(10).ConfigureAwait(false);
                        // Breath模式
                        await _lightingController.EnableBreathModeAsync().ConfigureAwait(false);
                        break;
                    // Twink uses index 4 for its colour lookup, its colour update and its speed
                    // conversion alike.
                    case "Twink": // 星闪模式
                        // 退出SO
                        await _lightingController.EnableMusicModeAsync(false).ConfigureAwait(false);           
                        // 设置当前选择色为Twink颜色
                        var twinkColor = GetCurrentModeColor(4);
                        LogService.Debug($"HandleEffectSelection: Twink模式设置颜色 - RGB({twinkColor.R},{twinkColor.G},{twinkColor.B})");
                        // Like the Breath call, the index here (4) must match the one given to
                        // GetCurrentModeColor just above.
                        await _lightingController.UpdateColorForEffectModeAsync(twinkColor.R, twinkColor.G, twinkColor.B, 4).ConfigureAwait(false);
                        
                        await System.Threading.Tasks.Task.Delay(10).ConfigureAwait(false);
                        // 设置Twink速度
                        uint twinkSpeedPercent = (uint)ConvertSpeedLevelToPercentage(SelectedSpeed, 4);
                        await _lightingController.SetTwinkSpeedAsync((byte)twinkSpeedPercent).ConfigureAwait(false);
                        await System.Threading.Tasks.Task.Delay(10).ConfigureAwait(false);
                        // 设置Twink亮度
                        await _lightingController.SetBrightnessAsync(ConvertBrightnessToRegisterValue(SelectedBrightness)).ConfigureAwait(false);
                        await System.Threading.Tasks.Task.Delay(10).ConfigureAwait(false);
                        // Twink模式
                        await _lightingController.EnableTwinkModeAsync().ConfigureAwait(false);             
                        break;
                    // ShootingStar (index 5) sends no colour, like Rainbow and Serial. Only speed,
                    // brightness and the enable call go out.
                    case "ShootingStar": // 流星模式
                        // 退出SO
                        await _lightingController.EnableMusicModeAsync(false).ConfigureAwait(false);          
                        
                        // 设置ShootingStar速度
                        uint shootingStarSpeedPercent = (uint)ConvertSpeedLevelToPercentage(SelectedSpeed, 5);
                        await _lightingController.SetShootingStarSpeedAsync((byte)shootingStarSpeedPercent).ConfigureAwait(false);
                        await System.Threading.Tasks.Task.Delay(10).ConfigureAwait(false);
                        // 设置ShootingStar亮度
                        await _lightingController.SetBrightnessAsync(ConvertBrightnessToRegisterValue(SelectedBrightness)).ConfigureAwait(false);
                        await System.Threading.Tasks.Task.Delay(10).ConfigureAwait(false);
                        // ShootingStar模式
                        await _lightingController.EnableShootingStarModeAsync().ConfigureAwait(false); 
                        break;
                    // Pulsation uses index 6 throughout, for colour lookup, colour update and
                    // speed conversion.
                    case "Pulsation": // 脉冲模式
                        // 退出SO
                        await _lightingController.EnableMusicModeAsync(false).ConfigureAwait(false);          
                        // 设置当前选择色为Pulsation颜色
                        var pulsationColor = GetCurrentModeColor(6);
                        LogService.Debug($"HandleEffectSelection: Pulsation模式设置颜色 - RGB({pulsationColor.R},{pulsationColor.G},{pulsationColor.B})");
                        // Sends the colour fetched for index 6 to the controller under the same
                        // index before any speed or brightness write.
                        await _lightingController.UpdateColorForEffectModeAsync(pulsationColor.R, pulsationColor.G, pulsationColor.B, 6).ConfigureAwait(false);
                        
                        await System.Threading.Tasks.Task.Delay(10).ConfigureAwait(false);
                        // 设置Pulsation速度
                        uint pulsationSpeedPercent = (uint)ConvertSpeedLevelToPercentage(SelectedSpeed, 6);
                        await _lightingController.SetPulsationSpeedAsync((byte)pulsationSpeedPercent).ConfigureAwait(false);
                        await System.Threading.Tasks.Task.Delay(10).ConfigureAwait(false);
                        // 设置Pulsation亮度
                        await _lightingController.SetBrightnessAsync(ConvertBrightnessToRegisterValue(SelectedBrightness)).ConfigureAwait(false);
                        await System.Threading.Tasks.Task.Delay(10).ConfigureAwait(false);
                        // Pulsation模式
                        await _lightingController.EnablePulsationModeAsync().ConfigureAwait(false);
                        break;
                    // Aurora uses index 7 throughout and is the last of the four colour effects.
                    case "Aurora": // 极光模式
                        // 退出SO
                        await _lightingController.EnableMusicModeAsync(false).ConfigureAwait(false);          
                        // 设置当前选择色为Aurora颜色
                        var auroraColor = GetCurrentModeColor(7);
                        LogService.Debug($"HandleEffectSelection: Aurora模式设置颜色 - RGB({auroraColor.R},{auroraColor.G},{auroraColor.B})");
                        await _lightingController.UpdateColorForEffectModeAsync(auroraColor.R, auroraColor.G, auroraColor.B, 7).ConfigureAwait(false);
                        
                        await System.Threading.Tasks.Task.Delay(10).ConfigureAwait(false);
                        // 设置Aurora速度
                        uint auroraSpeedPercent = (uint)ConvertSpeedLevelToPercentage(SelectedSpeed, 7);
                        await _lightingController.SetAuroraSpeedAsync((byte)auroraSpeedPercent).ConfigureAwait(false);
                        await System.Threading.Tasks.Task.Delay(10).ConfigureAwait(false);
                        // 设置Aurora亮度
                        await _lightingController.SetBrightnessAsync(ConvertBrightnessToRegisterValue(SelectedBrightness)).ConfigureAwait(false);
                        await System.Threading.Tasks.Task.Delay(10).ConfigureAwait(false);
                        // Aurora模式
                        await _lightingController.EnableAuroraModeAsync().ConfigureAwait(false);
                        break;
                    // SingleColor takes its colour from SelectedColor instead of a per-mode stored
                    // colour, and it has no speed step.
                    case "SingleColor":  // 单色模式                    
                        // 退出SO
                        await _lightingController.EnableMusicModeAsync(false).ConfigureAwait(false);          
                        
                        // 对于SingleColor模式，总是使用当前的SelectedColor
                        var selectedColor = SelectedColor;
                        LogService.Debug($"HandleEffectSelection: SingleColor模式使用SelectedColor设置颜色 - RGB({selectedColor.R},{selectedColor.G},{selectedColor.B})");
                        // The colour goes through SetSingleColorAsync rather than
                        // UpdateColorForEffectModeAsync, so no mode index is involved.
                        await _lightingController.SetSingleColorAsync(
                            selectedColor.R,
                            selectedColor.G,
                            selectedColor.B
                        ).ConfigureAwait(false);
  
                        // Keeps the same 10 ms spacing between the colour, brightness and enable
                        // writes as the other branches.
                        await System.Threading.Tasks.Task.Delay(10).ConfigureAwait(false);
                        // 设置SingleColor亮度
                        await _lightingController.SetBrightnessAsync(ConvertBrightnessToRegisterValue(SelectedBrightness)).ConfigureAwait(false);
                        await System.Threading.Tasks.Task.Delay(10).ConfigureAwait(false);
                        // 单色模式
                        await _lightingController.EnableSingleColorModeAsync().ConfigureAwait(false);
                        
                        // 显示图片
                        await Application.Current.Dispatcher.InvokeAsync(() =>
                        {
                            // This runs inside Dispatcher.InvokeAsync because the
                            // ConfigureAwait(false) awaits above can resume off the UI thread, and
                            // WPF elements may only be changed on the thread that owns them. The
                            // null check skips the update when no view is attached. Only this
                            // branch shows these three elements.
                            if (View != null)
                            {
                                View.singleColorTransform.Visibility = Visibility.Visible;
                                View.singleColorBorder.Visibility = Visibility.Visible;
                                View.hintImage.Visibility = Visibility.Visible;
                            }
                        });
                        // The images are shown before this break, so on this path they become
                        // visible before the finally block updates control visibility.
                        break; 
                }
            }
            catch (Exception ex)
            {
                // Only the message is logged. The exception is not rethrown, so a caller awaiting
                // this method sees it complete normally. Writes sent before the failure are not
                // undone, and the controller stays in whatever state those earlier steps left it.
                LogService.Error($"硬件操作失败: {ex.Message}");
            }
            finally
            {
                // 更新界面显示，隐藏所有参数控件
                if (View != null)
                {
                    // Runs after every path, including an unmatched key or a failed write, and is
                    // skipped only when no view is attached. It reads
                    // lightingModeConfig.LightingItem, not selectedItem, so the refresh follows
                    // whatever that config holds at this point.
                    View.UpdateControlVisibilityByMode(lightingModeConfig.LightingItem, 0);
                }
            }
        }
        
    }
}
