/*
 * Part of the lighting view model that turns user input into lighting hardware commands and saved
 * per-mode settings. A changed SelectedBrightness or SelectedSpeed marks the configuration as
 * modified. When realtime control is on and no configuration is loading, it also queues a
 * background task that converts the value into a register byte and sends it through the lighting
 * controller under a shared one-slot semaphore. That task then saves the value on the UI thread
 * into the slot of the mode indexed by lightingModeConfig.LightingItem, and re-enables the current
 * effect. Effect lists are built here, and in the all-devices list selecting one item clears the
 * others and sets which controls are enabled. The Get and Save helpers read and write the same
 * per-mode fields of lightingModeConfig, keyed by one 0 to 8 index.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Prism.Mvvm;
using Prism.Ioc;
using JALRELIX.V2.Config.LightAdjustment;
using JALRELIX.V2.Services;
using JALRELIX.V2.Services.LightAdjustment;


using System.Linq;
using System.Windows;
using System.ComponentModel;

namespace JALRELIX.V2.ViewModels.LightAdjustment
{
    /// <summary>
    /// 灯光调节 ViewModel
    /// 实现灯光调节功能的数据绑定和交互逻辑
    /// </summary>
    public partial class LightAdjustmentViewModel : BindableBase
    {
        /// <summary>
        /// 显卡设备复选框状态变化处理
        /// </summary>
        private void OnGraphicsDeviceCheckChanged()
        {
            // The flag stops the property changes made below from re-entering this handler, and a
            // null option list leaves nothing to count, so the call then does nothing.
            if (!_isUpdatingGraphicsCheckboxes && GraphicsOptions != null)
            {
                // Set before any work and cleared in finally, so an exception in the panel sync or
                // the save still leaves later checkbox changes able to run.
                _isUpdatingGraphicsCheckboxes = true;
                try
                {
                    // 统计选中的显卡设备数量
                    int checkedCount = GraphicsOptions.Count(item => item.IsChecked);

                    // 标记最后一次操作为显卡
                    LastOperationDevice = LastOperationDeviceType.Graphics;
                    // Both checking and unchecking record Graphics as the last operated device,
                    // before the count decides anything else.
                    LogService.Debug("显卡设备状态变化，设置LastOperationDevice为Graphics");

                    // 如果选中了显卡设备，立即切换到显卡模式界面
                    if (checkedCount > 0)
                    {
                        LogService.Debug("显卡设备被选中，立即切换到显卡模式");

                        // 直接调用View的SyncPanelWithSelectedSource方法
                        if (View != null)
                        {
                            // 确保在UI线程中执行
                            System.Windows.Application.Current.Dispatcher.Invoke(() =>
                            {
                                // 直接调用View的SyncPanelWithSelectedSource方法，这样会处理UI切换
                                var syncMethod = View.GetType().GetMethod("SyncPanelWithSelectedSource", 
                                    System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
                                // GetMethod looks only for a non-public instance method with this
                                // name; if the view type has none, the panel is not switched and
                                // no error is raised.
                                if (syncMethod != null)
                                {
                                    // The view gets this view model as its single argument.
                                    // Dispatcher.Invoke runs the lambda synchronously on the UI
                                    // thread, so the panel has switched before the GraphicsOptions
                                    // change notification below is raised.
                                    syncMethod.Invoke(View, new object[] { this });
                                    LogService.Debug("OnGraphicsDeviceCheckChanged: 直接调用SyncPanelWithSelectedSource完成");
                                }
                            });
                        }
                        // 通知GraphicsOptions属性变化，触发相关UI更新
                        RaisePropertyChanged("GraphicsOptions");
                    }
                    else if (checkedCount == 0)
                    {
                        LogService.Debug("显卡设备全部取消选中，保持当前界面状态");
                    }

                    // Select-all is true only when every option is checked and the list is not
                    // empty, so an empty list gives false rather than the true that 0 == 0 would
                    // give. Example: 2 of 3 checked gives false; 3 of 3 gives true.
                    IsGraphicsSelectAll = checkedCount == GraphicsOptions.Count && GraphicsOptions.Count > 0;

                    // 保存显卡设备选中状态（除非正在恢复状态）
                    if (!_isRestoringGraphicsState && _graphicsModeConfig != null)
                    {
                        // Skipped while a saved state is being restored, so restoring does not
                        // write the same value straight back; a null graphics config also skips
                        // the save.
                        _graphicsModeConfig.IsGraphicsSelectAll = IsGraphicsSelectAll;
                        SaveGraphicsConfig();
                        LogService.Debug($"已保存显卡设备选中状态: IsGraphicsSelectAll={IsGraphicsSelectAll}");
                    }

                    // Runs last so the combined all-devices state sees the graphics select-all
                    // value computed just above.
                    UpdateAllDevicesSelectAllState();
                }
                finally
                {
                    _isUpdatingGraphicsCheckboxes = false;
                }
            }
        }

        /// <summary>
        /// 获取本地化字符串
        /// </summary>
        private static string GetLocalizedString(string resourceKey)
        {
            // Looks the key up in the application resources. A missing resource or a non-string
            // value falls back to the fixed English names in the chain below. The result becomes
            // the DisplayName of the effect items built in this file.
            if (Application.Current.TryFindResource(resourceKey) is not string localizedString)
            {
                if (resourceKey != "SingleColor")
                {
                    if (resourceKey != "Rainbow")
                    {
                        if (resourceKey != "Serial")
                        {
                            if (resourceKey != "Breath")
                            {
                                if (resourceKey != "Music1")
                                {
                                    if (resourceKey != "Twink")
                                    {
                                        if (resourceKey != "ShootingStar")
                                        {
                                            if (resourceKey != "Pulsation")
                                            {
                                                if (resourceKey != "Aurora")
                                                {
                                                    // The chain compares the key with each known effect
                                                    // in turn. Some names differ from their keys: Serial
                                                    // gives Gradient, SingleColor gives Static and
                                                    // OffArgb gives Off. Any key matched nowhere gives
                                                    // Unknown.
                                                    localizedString = resourceKey == "OffArgb" ? "Off" : "Unknown";
                                                }
                                                else
                                                {
                                                    localizedString = "Aurora";
                                                }
                                            }
                                            else
                                            {
                                                localizedString = "Pulsation";
                                            }
                                        }
                                        else
                                        {
                                            localizedString = "Shooting Star";
                                        }
                                    }
                                    else
                                    {
                                        localizedString = "Twink";
                                    }
                                }
                                else
                                {
                                    localizedString = "Music";
                                }
                            }
                            else
                            {
                                localizedString = "Breath";
                            }
                        }
                        else
                        {
                            localizedString = "Gradient";
                        }
                    }
                    else
                    {
                        localizedString = "Rainbow";
                    }
                }
                else
                {
                    localizedString = "Static";
                }
            }
            return localizedString;
        }

        /// <summary>
        /// 初始化 LED 灯效列表
        /// </summary>
        private void InitializeLEDEffects()
        {
            // 定义灯效配置 (EffectKey, IconNumber)
            var effectConfigs = new List<(string EffectKey, int IconNumber)>
            {
                ("SingleColor", 1),
                ("Rainbow", 2),
                ("Serial", 3),
                ("Breath", 4),
                ("Twink", 6),
                ("ShootingStar", 7),
                ("Pulsation", 8),
                ("Aurora", 9),
                ("OffArgb", 12),
            };

            // 使用 LINQ 基于配置生成灯效列表
            LEDEffects = new ObservableCollection<LEDEffectItem>(
                effectConfigs.Select((config, index) => new LEDEffectItem
                {
                    EffectKey = config.EffectKey,
                    DisplayName = GetLocalizedString(config.EffectKey),
                    NormalIcon = $"pack://application:,,,/JALRELIX.V2;component/Images/Effect{config.IconNumber}_normal.svg",
                    SelectedIcon = $"pack://application:,,,/JALRELIX.V2;component/Images/Effect{config.IconNumber}_select.svg",
                    IsSelected = index == lightingModeConfig.LightingItem && lightingModeConfig.LightingItem >= 0 && lightingModeConfig.LightingItem < effectConfigs.Count
                })
            );
        }

        /// <summary>
        /// 初始化所有设备灯效列表
        /// </summary>
        private void InitializeAllDevicesLEDEffects()
        {
            // 只能选单色和关闭
            var allDevicesEffectNames = new List<LEDEffectItem>
        {
            new LEDEffectItem
            {
                // The two-item all-devices list starts with SingleColor selected, which matches
                // the UpdateAllDevicesControlStates call made right after the collection is built.
                EffectKey = "SingleColor",
                DisplayName = GetLocalizedString("SingleColor"),
                NormalIcon = "pack://application:,,,/JALRELIX.V2;component/Images/Effect1_normal.svg",
                SelectedIcon = "pack://application:,,,/JALRELIX.V2;component/Images/Effect1_select.svg",
                IsSelected = true
            },
            new LEDEffectItem
            {
                EffectKey = "OffArgb",
                DisplayName = GetLocalizedString("OffArgb"),
                NormalIcon = "pack://application:,,,/JALRELIX.V2;component/Images/Effect12_normal.svg",
                SelectedIcon = "pack://application:,,,/JALRELIX.V2;component/Images/Effect12_select.svg",
                IsSelected = false
            },
        };



            // 创建灯效集合
            AllDevicesLEDEffects = new ObservableCollection<LEDEffectItem>(allDevicesEffectNames);

            // 初始化控件状态：单色模式
            UpdateAllDevicesControlStates("SingleColor");

            // 订阅总设备灯效选择事件
            foreach (var effect in AllDevicesLEDEffects)
            {
                // Each item gets its own handler. foreach gives a fresh effect variable per
                // iteration, so each lambda refers to the item whose handler it is.
                effect.PropertyChanged += (sender, e) =>
                {
                    // Only a change to true acts. Clearing the other items below raises their
                    // handlers too, but they stop at this check, which keeps exactly one item
                    // selected without recursion.
                    if (e.PropertyName == nameof(LEDEffectItem.IsSelected) && effect.IsSelected)
                    {
                        // 取消其他项的选中状态
                        foreach (var otherEffect in AllDevicesLEDEffects)
                        {
                            if (otherEffect != effect)
                            {
                                otherEffect.IsSelected = false;
                            }
                        }

                        LogService.Debug("总设备灯效选择变化: " + effect.DisplayName);

                        // 更新控件状态
                        UpdateAllDevicesControlStates(effect.EffectKey);
                    }
                };
            }
        }

        /// <summary>
        /// 更新所有设备控件状态（根据灯效模式启用/禁用控件）
        /// </summary>
        private void UpdateAllDevicesControlStates(string effectKey)
        {
            // 两个模式：SingleColor（单色）、Off（关闭）
            // SingleColor：颜色启用，速度和亮度禁用
            // Off：所有控件禁用

            if (effectKey == "SingleColor")
            {
                // 单色模式：颜色启用
                IsAllDevicesColorEnabled = true;
                IsAllDevicesSpeedEnabled = false;
                IsAllDevicesBrightnessEnabled = false;

                LogService.Debug("总设备模式：单色 - 颜色启用，速度和亮度禁用");
            }
            else if (effectKey == "OffArgb")
            {
                // 关闭模式：所有控件禁用
                IsAllDevicesColorEnabled = false;
                // Both branches set all three flags; a key that matches neither branch leaves the
                // flags as they were.
                IsAllDevicesSpeedEnabled = false;
                IsAllDevicesBrightnessEnabled = false;

                LogService.Debug("总设备模式：关闭 - 所有控件禁用");
            }
        }



        /// <summary>
        /// 订阅灯效选择变化
        /// </summary>
        private async void OnEffectSelectionChanged(object? sender, PropertyChangedEventArgs e)
        {
            // Items raise PropertyChanged for other properties as well, and only IsSelected is
            // handled. The sender is cast on the assumption that it is the LEDEffectItem whose
            // property changed.
            if (e.PropertyName == nameof(LEDEffectItem.IsSelected))
            {
                var effectItem = (LEDEffectItem)sender!;
                // Deselection is ignored, so the item cleared when another one is chosen starts no
                // hardware work.
                if (effectItem.IsSelected)
                {
                    // As an async void event handler, this method has no caller that could observe
                    // a failure, so exceptions from the awaited calls must be caught here.
                    try
                    {
                        // 标记配置已被用户修改
                        MarkCurrentConfigurationAsModified();

                        // 实时控制可用时：设置特效并保存配置
                        // 实时控制不可用时：仅更新UI状态
                        if (_enableRealtimeControl)
                        {
                            // The call is awaited inside the try, so its exceptions reach the
                            // catch below and undo the selection.
                            await HandleEffectSelection(effectItem);
                        }
                        else
                        {
                            await UpdateEffectUIState(effectItem);
                        }
                    }
                    catch (Exception ex)
                    {
                        JALRELIX.V2.Services.LogService.Error("Effect change failed: " + ex.Message);
                        // Clearing the selection after a failure raises IsSelected again, but the
                        // false value is filtered out above, so no second attempt runs.
                        effectItem.IsSelected = false;
                    }
                }
            }
        }

        /// <summary>
        /// 选中的速度值属性
        /// </summary>
        public double SelectedSpeed
        {
            get => _selectedSpeed;
            set
            {
                // SetProperty returns false when the value is unchanged. Setting the same speed
                // twice therefore runs no update hook, no modified mark and no hardware write.
                if (SetProperty(ref _selectedSpeed, value))
                {
                    // The value hook and the modified mark also run while a configuration is
                    // loading; only the hardware write and the save below are held back.
                    OnSpeedValueUpdated(value);

                    MarkCurrentConfigurationAsModified();

                    // 配置加载期间不触发实时控制
                    if (!_isLoadingConfiguration && _enableRealtimeControl)
                    {
                        // SetHardwareSpeed only queues a background task and returns. The save and
                        // notification below therefore run before the hardware has received the
                        // new speed.
                        SetHardwareSpeed();

                        // This save stores the configuration as it stands now. The per-mode speed
                        // field is written later by SaveCurrentModeSpeed, which saves again after
                        // the hardware call finishes.
                        SaveLightingModeConfiguration();
                        OnLightingPropertyChanged(nameof(SelectedSpeed));
                    }
                }
            }
        }

        /// <summary>
        /// 选中的亮度值属性
        /// </summary>
        public double SelectedBrightness
        {
            get => _selectedBrightness;
            set
            {
                // Follows the same sequence as SelectedSpeed. An unchanged value stops here. A
                // changed value always runs the hook and the modified mark, and writes to hardware
                // and saves only when realtime control is on and no configuration is loading.
                if (SetProperty(ref _selectedBrightness, value))
                {
                    OnBrightnessValueUpdated(value);

                    MarkCurrentConfigurationAsModified();


                    // 配置加载期间不触发实时控制
                    if (!_isLoadingConfiguration && _enableRealtimeControl)
                    {
                        // The queued task reads SelectedBrightness when it runs, not when it is
                        // queued. If several changes wait behind the lock, each one sends the
                        // value current at that moment.
                        SetHardwareBrightness();

                        SaveLightingModeConfiguration();
                        OnLightingPropertyChanged(nameof(SelectedBrightness));
                    }
                }
            }
        }

        /// <summary>
        /// 转换亮度百分比到寄存器值
        /// 亮度等级映射：
        /// - 100% = 0x0A
        /// - 90-99% = 0x09
        /// - ...
        /// - 1-19% = 0x01
        /// - 0% = 0x00
        /// </summary>
        /// <param name="brightnessPercentage">亮度百分比 (0-100)</param>
        /// <returns>主板寄存器亮度值 (0-10)</returns>
        private byte ConvertBrightnessToRegisterValue(double brightnessPercentage)
        {
            // The percentage is cut into bands, each mapping to one register step from 0 to 10.
            // The motherboard flags are only logged and do not change the mapping.
            LogService.Debug($"==== ConvertBrightnessToRegisterValue 开始转换 ====");
            LogService.Debug($"输入亮度百分比: {brightnessPercentage}%");
            LogService.Debug($"主板类型: X870A={IsX870AMotherboard}, X870E={IsX870EMotherboard}");
            LogService.Debug($"使用分段亮度映射逻辑");

            // 亮度等级映射
            byte result;

            // The checks run from the top down and the first threshold met wins. 100 or more gives
            // 0x0A, so a value above 100 is clamped to the top step.
            if (brightnessPercentage >= 100)
            {
                result = 0x0A; // 10 - 最亮
                LogService.Debug($"亮度 = 100%, 返回: 0x{result:X2}");
            }
            else if (brightnessPercentage >= 90)
            {
                // Each band includes its lower edge. Example: 85 fails >= 90 and passes >= 80,
                // giving 0x08; 89.9 also gives 0x08, and 90 gives 0x09.
                result = 0x09; // 9
                LogService.Debug($"亮度 90%-99% ({brightnessPercentage}%), 返回: 0x{result:X2}");
            }
            else if (brightnessPercentage >= 80)
            {
                result = 0x08; // 8
                LogService.Debug($"亮度 80%-89% ({brightnessPercentage}%), 返回: 0x{result:X2}");
            }
            else if (brightnessPercentage >= 70)
            {
                result = 0x07; // 7
                LogService.Debug($"亮度 70%-79% ({brightnessPercentage}%), 返回: 0x{result:X2}");
            }
            else if (brightnessPercentage >= 60)
            {
                result = 0x06; // 6
                LogService.Debug($"亮度 60%-69% ({brightnessPercentage}%), 返回: 0x{result:X2}");
            }
            else if (brightnessPercentage >= 50)
            {
                result = 0x05; // 5
                LogService.Debug($"亮度 50%-59% ({brightnessPercentage}%), 返回: 0x{result:X2}");
            }
            else if (brightnessPercentage >= 40)
            {
                result = 0x04; // 4
                LogService.Debug($"亮度 40%-49% ({brightnessPercentage}%), 返回: 0x{result:X2}");
            }
            else if (brightnessPercentage >= 30)
            {
                result = 0x03; // 3
                LogService.Debug($"亮度 30%-39% ({brightnessPercentage}%), 返回: 0x{result:X2}");
            }
            else if (brightnessPercentage >= 20)
            {
                result = 0x02; // 2
                LogService.Debug($"亮度 20%-29% ({brightnessPercentage}%), 返回: 0x{result:X2}");
            }
            else if (brightnessPercentage >= 1)
            {
                // This band is wider than the others: anything from 1 up to just below 20 maps to
                // step 1, so both 1 and 19.9 give 0x01.
                result = 0x01; // 1
                LogService.Debug($"亮度 1%-19% ({brightnessPercentage}%), 返回: 0x{result:X2}");
            }
            else
            {
                // Values below 1 give 0x00. This covers fractions such as 0.5, negative values and
                // NaN, since every comparison with NaN is false.
                result = 0x00; // 0 - 最暗 (0%)
                LogService.Debug($"亮度 = 0% ({brightnessPercentage}%), 返回: 0x{result:X2}");
            }

            LogService.Debug($"==== ConvertBrightnessToRegisterValue 转换完成 ====");
            return result;
        }

        /// <summary>
        /// 串行化后台硬件设置（亮度、速度、颜色），保证按顺序下发
        /// </summary>
        private readonly System.Threading.SemaphoreSlim _hardwareSettingLock = new System.Threading.SemaphoreSlim(1, 1);

        /// <summary>
        /// Brightness and speed writes share the one-slot semaphore field above, so their hardware
        /// calls never run at the same time. The work is queued with Task.Run and not awaited, so
        /// the Task this method returns completes before the hardware write does.
        /// </summary>
        private async System.Threading.Tasks.Task SetHardwareBrightness()
        {
            // 异步执行硬件控制，避免阻塞UI线程，使用 Task.Run 让主线程可以继续处理UI事件（包括开关）
            _ = System.Threading.Tasks.Task.Run(async () =>
            {
                // ConfigureAwait(false) keeps the continuations on pool threads; the UI work below
                // is sent to the UI thread through the dispatcher.
                await _hardwareSettingLock.WaitAsync().ConfigureAwait(false);
                try
                {
                    // 转换亮度而不是直接传递
                    byte convertedBrightness = ConvertBrightnessToRegisterValue(SelectedBrightness);

                    LogService.Debug($"==== SetHardwareBrightness 调用亮度设置 ====");
                    LogService.Debug($"当前主板类型: X870A={IsX870AMotherboard}, X870E={IsX870EMotherboard}");
                    LogService.Debug($"原始亮度值: {SelectedBrightness}%, 转换后寄存器值: 0x{convertedBrightness:X2} (十进制: {convertedBrightness})");

                    // The 0 to 10 register step is sent first, then the controller gets a fixed
                    // LED count of 16. Both calls run while the lock is held, so another
                    // brightness or speed write cannot run between them.
                    await _lightingController.SetBrightnessAsync(convertedBrightness).ConfigureAwait(false);
                    await _lightingController.SetFixedLedCountAsync(16).ConfigureAwait(false);

                    LogService.Debug($"==== SetHardwareBrightness 亮度设置调用完成 ====");

                    // 保存到当前模式配置（在UI线程保存，避免与UI线程的保存并发）
                    await System.Windows.Application.Current.Dispatcher.InvokeAsync(SaveCurrentModeBrightness);

                    // 重新启用当前特效（灯光切换会被禁用）
                    await ReEnableCurrentModeAsync();

                    LogService.Debug($"亮度设置成功: {SelectedBrightness} -> 寄存器值: {convertedBrightness:X2}");
                }
                catch (Exception ex)
                {
                    // Any failure in the conversion, the controller calls, the save or the
                    // re-enable ends up here. The lock is still released in finally, so later
                    // settings are not blocked.
                    LogService.Error($"亮度设置失败: {ex.Message}");
                    // 使用 InvokeAsync 避免阻塞
                    await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
                    {
                        try
                        {
                            // The message box is shown on the UI thread. A failure to show it is
                            // only logged, so it cannot escape from the background task.
                            Common.CustomMessageBox.ShowNoButton(
                                AppResources.GetString("BrightnessSettingFailed"),
                                AppResources.GetString("Error"),
                                MessageBoxImage.Warning);
                        }
                        catch (Exception dialogEx)
                        {
                            LogService.Error($"显示错误对话框失败: {dialogEx.Message}");
                        }
                    });
                }
                finally
                {
                    _hardwareSettingLock.Release();
                }
            });
        }

        /// <summary>
        /// 保存当前模式的亮度值
        /// </summary>
        private void SaveCurrentModeBrightness()
        {
            LogService.Debug($"==== SaveCurrentModeBrightness ====");
            LogService.Debug($"lightingModeConfig.LightingItem = {lightingModeConfig.LightingItem}");

            // LightingItem follows the order of the effect list in InitializeLEDEffects, whose
            // index is compared with it to mark the selected item: 0 SingleColor, 1 Rainbow, 2
            // Serial, 3 Breath, 4 Twink, 5 ShootingStar, 6 Pulsation, 7 Aurora, 8 OffArgb. Index 8
            // and values outside 0 to 8 store nothing, but the configuration is still saved after
            // the switch.
            switch (lightingModeConfig.LightingItem)
            {
                case 0:
                    lightingModeConfig.SingleColorBrightness = SelectedBrightness;
                    break;
                case 1:
                    lightingModeConfig.RainbowBrightness = SelectedBrightness;
                    break;
                case 2:
                    lightingModeConfig.SerialBrightness = SelectedBrightness;
                    break;
                case 3:
                    lightingModeConfig.BreathBrightness = SelectedBrightness;
                    break;
                case 4:
                    LogService.Debug($"SaveCurrentModeBrightness: 保存Twink亮度");
                    lightingModeConfig.TwinkBrightness = SelectedBrightness;
                    break;
                case 5:
                    LogService.Debug($"SaveCurrentModeBrightness: 保存ShootingStar亮度");
                    lightingModeConfig.ShootingStarBrightness = SelectedBrightness;
                    break;
                case 6:
                    LogService.Debug($"SaveCurrentModeBrightness: 保存Pulsation亮度");
                    lightingModeConfig.PulsationBrightness = SelectedBrightness;
                    break;
                case 7:
                    LogService.Debug($"SaveCurrentModeBrightness: 保存Aurora亮度");
                    lightingModeConfig.AuroraBrightness = SelectedBrightness;
                    break;
                case 8:
                    LogService.Debug($"SaveCurrentModeBrightness: Off模式不保存亮度");
                    // 关闭灯光模式不需要保存亮度
                    break;
            }
            // 立即保存到配置中
            SaveLightingModeConfiguration();
        }

        /// <summary>
        /// 保存当前模式的颜色配置
        /// 避免在模式切换时丢失用户选择的颜色
        /// </summary>
        private void SaveCurrentModeColor()
        {
            // With no view, or no element named lightingModeView of that type, nothing is read and
            // nothing is saved, not even the unchanged configuration.
            if (View == null)
                return;

            var lightingModeViewInstance = View.FindName("lightingModeView") as Views.LightAdjustment.LightingModeView;
            if (lightingModeViewInstance == null)
                return;

            // 调用 View 的公开方法获取当前颜色值
            var (r, g, b, hsvBrightness, thumbX, thumbY) = lightingModeViewInstance.GetCurrentColorValues();

            // 根据当前模式保存到对应的配置
            switch (lightingModeConfig.LightingItem)
            {
                // Only modes 0, 3, 4, 6 and 7 have color fields. Rainbow, Serial and ShootingStar
                // (1, 2, 5) and Off (8) write no color, yet the configuration is still saved
                // below.
                case 0: // 单色模式
                    lightingModeConfig.SingleColorR = r;
                    lightingModeConfig.SingleColorG = g;
                    lightingModeConfig.SingleColorB = b;
                    lightingModeConfig.SingleColorHSVBrightness = hsvBrightness;
                    lightingModeConfig.SingleColorCirThumbPointX = thumbX;
                    lightingModeConfig.SingleColorCirThumbPointY = thumbY;
                    break;

                case 3: // 呼吸模式
                    lightingModeConfig.BreathR = r;
                    lightingModeConfig.BreathG = g;
                    lightingModeConfig.BreathB = b;
                    lightingModeConfig.BreathHSVBrightness = hsvBrightness;
                    lightingModeConfig.BreathCirThumbPointX = thumbX;
                    lightingModeConfig.BreathCirThumbPointY = thumbY;
                    break;

                case 4: // 星空模式
                    lightingModeConfig.TwinkR = r;
                    lightingModeConfig.TwinkG = g;
                    lightingModeConfig.TwinkB = b;
                    lightingModeConfig.TwinkHSVBrightness = hsvBrightness;
                    lightingModeConfig.TwinkCirThumbPointX = thumbX;
                    lightingModeConfig.TwinkCirThumbPointY = thumbY;
                    break;

                case 6: // 脉冲模式
                    lightingModeConfig.PulsationR = r;
                    lightingModeConfig.PulsationG = g;
                    lightingModeConfig.PulsationB = b;
                    lightingModeConfig.PulsationHSVBrightness = hsvBrightness;
                    lightingModeConfig.PulsationCirThumbPointX = thumbX;
                    lightingModeConfig.PulsationCirThumbPointY = thumbY;
                    break;

                case 7: // 极光模式
                    lightingModeConfig.AuroraR = r;
                    lightingModeConfig.AuroraG = g;
                    lightingModeConfig.AuroraB = b;
                    lightingModeConfig.AuroraHSVBrightness = hsvBrightness;
                    lightingModeConfig.AuroraCirThumbPointX = thumbX;
                    lightingModeConfig.AuroraCirThumbPointY = thumbY;
                    break;

                case 8: // 关闭模式
                    // 关闭模式不保存颜色
                    break;
            }

            // 立即保存到配置中
            SaveLightingModeConfiguration();

            LogService.Debug($"保存模式 {lightingModeConfig.LightingItem} 的颜色配置: RGB({r},{g},{b}), HSV亮度={hsvBrightness}, 位置({thumbX},{thumbY})");
        }

        /// <summary>
        /// Reads back the brightness stored for the current mode, using the same index as
        /// SaveCurrentModeBrightness so a value comes back from the field it was written to.
        /// </summary>
        private double GetCurrentModeBrightness()
        {
            double target;
            switch (lightingModeConfig.LightingItem)
            {
                case 0:
                    target = lightingModeConfig.SingleColorBrightness;
                    break;
                case 1:
                    target = lightingModeConfig.RainbowBrightness;
                    break;
                case 2:
                    target = lightingModeConfig.SerialBrightness;
                    break;
                case 3:
                    target = lightingModeConfig.BreathBrightness;
                    break;
                case 4:
                    target = lightingModeConfig.TwinkBrightness;
                    break;
                case 5:
                    target = lightingModeConfig.ShootingStarBrightness;
                    break;
                case 6:
                    target = lightingModeConfig.PulsationBrightness;
                    break;
                case 7:
                    target = lightingModeConfig.AuroraBrightness;
                    break;
                default:
                    // Off (8) and any index outside 0 to 7 fall to this branch and read as 100.
                    target = 100; // 默认亮度
                    break;
            }

            return target;
        }

        /// <summary>
        /// Queued, locked and not awaited, like SetHardwareBrightness. The mode is read from
        /// LightingItem when the task runs. Each mode maps the UI scale of 1 to 10 onto its own
        /// register table in reverse, so speed 1 sends the largest value.
        /// </summary>
        private async System.Threading.Tasks.Task SetHardwareSpeed()
        {
            // 异步执行硬件控制，避免阻塞UI线程，使用 Task.Run 让主线程可以继续处理UI事件
            _ = System.Threading.Tasks.Task.Run(async () =>
            {
                await _hardwareSettingLock.WaitAsync().ConfigureAwait(false);
                try
                {
                    // SingleColor (0), Off (8) and out-of-range indexes match no case, so no speed
                    // is sent, but the save and re-enable steps below still run.
                    switch (lightingModeConfig.LightingItem)
                    {
                        case 1:
                            {
                                // Constant patterns on a double match only the exact whole numbers
                                // 1 to 10, so a value such as 2.5 or 0 takes the default arm.
                                // Example: SelectedSpeed 3 sends 7 for Rainbow, and an unmatched
                                // value sends 3.
                                var target = SelectedSpeed switch
                                {
                                    1 => 9,
                                    2 => 8,
                                    3 => 7,
                                    4 => 6,
                                    5 => 5,
                                    6 => 4,
                                    7 => 3,
                                    8 => 2,
                                    9 => 1,
                                    10 => 0,
                                    _ => 3,
                                };
                                await _lightingController.SetRainbowSpeedAsync((byte)target).ConfigureAwait(false);
                                break;
                            }
                        case 2:
                            {
                                // Serial and Breath use the same 9-to-0 table as Rainbow but fall
                                // back to 2, the value for speed 8.
                                var target = SelectedSpeed switch
                                {
                                    1 => 9,
                                    2 => 8,
                                    3 => 7,
                                    4 => 6,
                                    5 => 5,
                                    6 => 4,
                                    7 => 3,
                                    8 => 2,
                                    9 => 1,
                                    10 => 0,
                                    _ => 2,
                                };
                                await _lightingController.SetSerialSpeedAsync((byte)target).ConfigureAwait(false);
                                break;
                            }
                        case 3:
                            {
                                var target = SelectedSpeed switch
                                {
                                    1 => 9,
                                    2 => 8,
                                    3 => 7,
                                    4 => 6,
                                    5 => 5,
                                    6 => 4,
                                    7 => 3,
                                    8 => 2,
                                    9 => 1,
                                    10 => 0,
                                    _ => 2,
                                };
                                await _lightingController.SetBreathSpeedAsync((byte)target).ConfigureAwait(false);
                                break;
                            }
                        case 4:
                            {
                                // Twink steps down by ten, from 0x64 (100) at speed 1 to 0x0A (10)
                                // at speed 10. An unmatched value sends 0x3C (60), the same as
                                // speed 5.
                                var target = SelectedSpeed switch
                                {
                                    1 => 0x64,
                                    2 => 0x5A,
                                    3 => 0x50,
                                    4 => 0x46,
                                    5 => 0x3C,
                                    6 => 0x32,
                                    7 => 0x28,
                                    8 => 0x1E,
                                    9 => 0x14,
                                    10 => 0x0A,
                                    _ => 0x3C,
                                };
                                await _lightingController.SetTwinkSpeedAsync((byte)target).ConfigureAwait(false);
                                break;
                            }
                        case 5:
                            {
                                // ShootingStar uses the 9-to-0 table and falls back to 5, the same
                                // value as speed 5.
                                var target = SelectedSpeed switch
                                {
                                    1 => 9,
                                    2 => 8,
                                    3 => 7,
                                    4 => 6,
                                    5 => 5,
                                    6 => 4,
                                    7 => 3,
                                    8 => 2,
                                    9 => 1,
                                    10 => 0,
                                    _ => 5,
                                };
                                await _lightingController.SetShootingStarSpeedAsync((byte)target).ConfigureAwait(false);
                                break;
                            }
                        case 6:
                            {
                                // Pulsation shares Twink's table but falls back to 0x0A, the value
                                // for speed 10.
                                var target = SelectedSpeed switch
                                {
                                    1 => 0x64,
                                    2 => 0x5A,
                                    3 => 0x50,
                                    4 => 0x46,
                                    5 => 0x3C,
                                    6 => 0x32,
                                    7 => 0x28,
                                    8 => 0x1E,
                                    9 => 0x14,
                                    10 => 0x0A,
                                    _ => 0x0A,
                                };
                                await _lightingController.SetPulsationSpeedAsync((byte)target).ConfigureAwait(false);
                                break;
                            }
                        case 7:
                            {
                                // Aurora's table sits one step lower than Twink's: speed 1 sends
                                // 0x5A (90) and speed 10 sends 0x00. An unmatched value sends 0x1E
                                // (30), the value for speed 7.
                                var target = SelectedSpeed switch
                                {
                                    1 => 0x5A,
                                    2 => 0x50,
                                    3 => 0x46,
                                    4 => 0x3C,
                                    5 => 0x32,
                                    6 => 0x28,
                                    7 => 0x1E,
                                    8 => 0x14,
                                    9 => 0x0A,
                                    10 => 0x00,
                                    _ => 0x1E,
                                };
                                await _lightingController.SetAuroraSpeedAsync((byte)target).ConfigureAwait(false);
                                break;
                            }
                    }

                    // 保存到当前模式配置（在UI线程保存，避免与UI线程的保存并发）
                    await System.Windows.Application.Current.Dispatcher.InvokeAsync(SaveCurrentModeSpeed);

                    // 重新启用当前特效（速度设置会被禁用）
                    await ReEnableCurrentModeAsync();
                    LogService.Debug($"速度设置成功: {SelectedSpeed}");
                }
                catch (Exception ex)
                {
                    // A speed failure is only logged and no message box is shown; the lock is
                    // still released in finally.
                    LogService.Error($"速度设置失败: {ex.Message}");
                }
                finally
                {
                    _hardwareSettingLock.Release();
                }
            });
        }

        /// <summary>
        /// 保存当前模式的速度值
        /// </summary>
        private void SaveCurrentModeSpeed()
        {
            // Stores SelectedSpeed in the speed field of the current mode. SingleColor and Off
            // have no speed field, and the configuration is saved whatever the index.
            switch (lightingModeConfig.LightingItem)
            {
                case 1:
                    lightingModeConfig.RainbowSpeed = SelectedSpeed;
                    break;
                case 2:
                    lightingModeConfig.SerialSpeed = SelectedSpeed;
                    break;
                case 3:
                    lightingModeConfig.BreathSpeed = SelectedSpeed;
                    break;
                case 4:
                    lightingModeConfig.TwinkSpeed = SelectedSpeed;
                    break;
                case 5:
                    lightingModeConfig.ShootingStarSpeed = SelectedSpeed;
                    break;
                case 6:
                    lightingModeConfig.PulsationSpeed = SelectedSpeed;
                    break;
                case 7:
                    lightingModeConfig.AuroraSpeed = SelectedSpeed;
                    break;
                case 0:
                    break;
                case 8:
                    // 关闭灯光模式不需要保存速度
                    break;
            }
            // 立即保存到配置中
            SaveLightingModeConfiguration();
        }

        /// <summary>
        /// Returns the stored speed of the current mode and replaces a stored value of zero or less
        /// with a per-mode default. Example: a RainbowSpeed of 0 reads back as 7, while a stored 4
        /// reads back as 4.
        /// </summary>
        private double GetCurrentModeSpeed()
        {
            switch (lightingModeConfig.LightingItem)
            {
                case 0:
                    return 0;
                case 1:
                    return lightingModeConfig.RainbowSpeed > 0 ? lightingModeConfig.RainbowSpeed : 7;
                case 2:
                    return lightingModeConfig.SerialSpeed > 0 ? lightingModeConfig.SerialSpeed : 8;
                case 3:
                    return lightingModeConfig.BreathSpeed > 0 ? lightingModeConfig.BreathSpeed : 8;
                case 4:
                    return lightingModeConfig.TwinkSpeed > 0 ? lightingModeConfig.TwinkSpeed : 5;
                case 5:
                    return lightingModeConfig.ShootingStarSpeed > 0 ? lightingModeConfig.ShootingStarSpeed : 5;
                case 6:
                    return lightingModeConfig.PulsationSpeed > 0 ? lightingModeConfig.PulsationSpeed : 10;
                case 7:
                    return lightingModeConfig.AuroraSpeed > 0 ? lightingModeConfig.AuroraSpeed : 7;
                case 8:
                    return 0; // 关闭灯光模式没有速度
                // SingleColor (0) and Off (8) return 0 above, and an index outside 0 to 8 returns
                // 5.
                default:
                    return 5;
            }
        }

    }

}
