/*
 * Sends lighting settings from the light adjustment view model to the devices, and moves saved
 * configuration pages in and out of the view model's bound properties.
 * ApplyEffectToCurrentPartition and ApplyMemoryModeParameters write color, brightness and speed as
 * ordered, awaited calls with short pauses, and the name-mapping helpers convert between Chinese
 * display names and the English mode names of the SPD SDK. LoadConfigurationPage reads a page
 * through _configurationManager and pushes it to the UI thread. During that load it raises
 * _isLoadingConfiguration, which MarkCurrentConfigurationAsModified checks, and lowers
 * _enableRealtimeControl. SaveCurrentPageDataToConfiguration copies device selections, the chosen
 * effect and its parameters back into _currentPageData and writes both the page and the
 * lighting-mode config. The stored effect name picks the parameter block on both load and save, so
 * the two switch statements must keep the same pairing.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using Prism.Mvvm;
using JALRELIX.V2.Config.LightAdjustment;
using JALRELIX.V2.Services;
using JALRELIX.V2.Services.LightAdjustment;
using JALRELIX.V2.Views.LightAdjustment;

namespace JALRELIX.V2.ViewModels.LightAdjustment;

public partial class LightAdjustmentViewModel : BindableBase
{
    #region [参数]

    // 应用模式参数到设备并保存到配置
    private async Task ApplyMemoryModeParameters(int deviceId, MemoryModeConfig modeConfig)
    {
        // Failures from any of the three writes are logged and not rethrown, so the caller cannot
        // tell whether all, some or none of the values were applied; once one call throws, the
        // writes after it are skipped.
        try
        {
            LogService.Debug(
                $"设备 {deviceId} 开始应用模式参数: 模式={modeConfig.SelectedModeName}, 亮度={modeConfig.Brightness}, 速度={modeConfig.Speed}, 颜色=RGB({modeConfig.ColorR},{modeConfig.ColorG},{modeConfig.ColorB})");

            // 应用模式速度 - 使用UpdateModeSpeedAsync会自动保存到配置
            // 即使速度为0也要设置，因为0可能是有效的速度值
            if (!string.IsNullOrEmpty(modeConfig.SelectedModeName))
            {
                LogService.Debug($"设备 {deviceId} 设置速度: {modeConfig.Speed}");
                // Speed is written only when a mode name exists, because the speed update is keyed
                // by that name; a speed of 0 still passes this check. Speed must be non-negative,
                // since the unchecked (uint) cast turns -1 into 4294967295.
                await _eneLedService.UpdateModeSpeedAsync(deviceId, modeConfig.SelectedModeName,
                    (uint)modeConfig.Speed);
                // Each 50 ms pause starts only after the awaited write before it has finished, so
                // the three writes reach the service strictly one after another.
                await Task.Delay(50);
            }

            // 应用模式亮度 - 使用UpdateModeBrightnessAsync会自动保存到配置
            LogService.Debug($"设备 {deviceId} 设置亮度: {modeConfig.Brightness}");
            // Unlike speed, brightness is sent even when SelectedModeName is null or empty, and
            // the service then receives that null or empty name.
            await _eneLedService.UpdateModeBrightnessAsync(deviceId, modeConfig.SelectedModeName,
                (uint)modeConfig.Brightness);
            await Task.Delay(50);

            // 应用模式颜色 - 使用UpdateModeColorAsync会自动保存到配置
            LogService.Debug($"设备 {deviceId} 设置颜色: RGB({modeConfig.ColorR},{modeConfig.ColorG},{modeConfig.ColorB})");
            // The color call takes no mode name. Each byte cast keeps only the low 8 bits, so
            // channels must already be 0–255; a value of 256, for example, would be sent as 0.
            await _eneLedService.UpdateModeColorAsync(deviceId, (byte)modeConfig.ColorR, (byte)modeConfig.ColorG,
                (byte)modeConfig.ColorB);
            await Task.Delay(50);

            LogService.Debug($"设备 {deviceId} 参数应用完成");
        }
        catch (Exception ex)
        {
            LogService.Error($"应用设备 {deviceId} 模式参数失败: {ex.Message}");
            LogService.Error($"错误详情: {ex.StackTrace}");
        }
    }

    // 根据当前语言设置将显示名称映射为SPD SDK认识的英文模式名
    private string MapDisplayNameToModeName(string displayName)
    {
        // Null or empty input gives an empty string, so this method never returns null.
        if (string.IsNullOrEmpty(displayName))
            return "";

        // 如果是中文环境，将中文显示名映射为英文模式名
        if (CultureInfo.CurrentUICulture.Name.StartsWith("zh"))
        {
            // Only UI cultures whose name starts with "zh" are translated, e.g. "呼吸" becomes
            // "Breathing". An English name passed in under a Chinese UI still comes back
            // unchanged, because the default arm of MapChineseToModeName returns its input.
            return MapChineseToModeName(displayName);
        }

        // 对于其他语言或英文环境，直接返回
        return displayName;
    }

    /// <summary>
    /// 将英文效果名称转换为中文显示名
    /// </summary>
    private static string MapEffectNameToChinese(string englishName)
    {
        // Matching uses the lower-cased name, so "Static" and "STATIC" both give "单色". An
        // unmatched name is returned in its original casing, and null input yields null through
        // the default arm. For the nine listed modes this is the inverse of MapChineseToModeName:
        // "Spectrum Cycle" → "频谱周期" → "Spectrum Cycle".
        return englishName?.ToLower() switch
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
            _ => englishName  // 如果找不到映射，返回原值
        };
    }

    /// <summary>
    /// 中文显示名到SPD SDK英文模式名的反向映射
    /// </summary>
    private string MapChineseToModeName(string chineseName)
    {
        // The match on the Chinese text is exact, and the results use the SDK's title-case
        // spelling. A round trip therefore normalizes casing: "static" → "单色" → "Static".
        return chineseName switch
        {
            "关闭" => "Off",  // SPD SDK使用"Off"而非"Stop"
            "单色" => "Static",
            "呼吸" => "Breathing",
            "闪烁" => "Flashing",
            "频谱周期" => "Spectrum Cycle",  // 应该是"Spectrum Cycle"而非"Color Cycle"
            "追逐混淆" => "Chase Fade",
            "追逐" => "Chase",
            "彩虹" => "Rainbow",
            "随机闪烁" => "Random Flicker",
            _ => chineseName  // 如果找不到映射，返回原值
        };
    }
    #endregion

    #region [SingleParameterAdjustment]

    /// <summary>
    /// Pushes the chosen effect to the lighting controller using the current SelectedColor,
    /// SelectedBrightness and SelectedSpeed. Unlike ApplyMemoryModeParameters, errors are logged
    /// and then rethrown, and writes that ran before the failing step are not undone here.
    /// </summary>
    private async Task ApplyEffectToCurrentPartition(LEDEffectItem effectItem)
    {
        try
        {
            // Every case keeps the same order: music mode off first, then the parameter writes,
            // and the Enable call last, so a mode is switched on only after its values have been
            // written. The effects write different sets: Rainbow, Serial and ShootingStar send no
            // color, and Breath and ShootingStar send no brightness.
            switch (effectItem.EffectKey)
            {
                case "SingleColor":
                    // 第一步：关闭音乐模式
                    await _lightingController.EnableMusicModeAsync(false);

                    // 第二步：写入单色R/G/B数据
                    var singleColor = SelectedColor;
                    // Only the R, G and B channels are sent; the alpha of SelectedColor is not
                    // used.
                    await _lightingController.SetSingleColorAsync(singleColor.R, singleColor.G, singleColor.B);
                    // The 10 ms pauses separate consecutive controller calls; each setter is
                    // awaited before its pause begins.
                    await Task.Delay(10); // 等待10毫秒

                    // 第三步：写入亮度寄存器
                    byte singleColorBrightness = ConvertBrightnessToRegisterValue(SelectedBrightness);
                    // The log shows the percentage next to the resulting register byte in hex,
                    // which is where to check the conversion when brightness looks wrong.
                    LogService.Debug($"[SingleColor模式] 设置亮度: {SelectedBrightness}% → 0x{singleColorBrightness:X2}");
                    await _lightingController.SetBrightnessAsync(singleColorBrightness);
                    await Task.Delay(10); // 等待10毫秒

                    // 第四步：执行Single color功能生效
                    await _lightingController.EnableSingleColorModeAsync();
                    break;

                case "Rainbow":
                    // 第一步：关闭音乐模式
                    await _lightingController.EnableMusicModeAsync(false);

                    // 第二步：写入亮度寄存器
                    byte rainbowBrightness = ConvertBrightnessToRegisterValue(SelectedBrightness);
                    LogService.Debug($"[Rainbow模式] 设置亮度: {SelectedBrightness}% → 0x{rainbowBrightness:X2}");
                    await _lightingController.SetBrightnessAsync(rainbowBrightness);
                    await Task.Delay(10); // 等待10毫秒

                    // 第三步：写入彩虹速度寄存器
                    byte rainbowSpeed = (byte)ConvertSpeedLevelToPercentage(SelectedSpeed, 1); // Rainbow模式
                    // The second argument to ConvertSpeedLevelToPercentage is a per-mode number: 1
                    // Rainbow, 2 Serial, 3 Breath, 4 Twink, 5 ShootingStar, 6 Pulsation, 7 Aurora.
                    // Its result is cast to byte, so only the low 8 bits reach the controller.
                    await _lightingController.SetRainbowSpeedAsync(rainbowSpeed);
                    await Task.Delay(10); // 等待10毫秒

                    // 第四步：执行彩虹功能生效
                    await _lightingController.EnableRainbowModeAsync();
                    break;

                // Serial writes brightness and speed only; SelectedColor is not read in this case.
                case "Serial":
                    // 第一步：关闭音乐模式
                    await _lightingController.EnableMusicModeAsync(false);

                    // 第二步：写入亮度寄存器
                    byte serialBrightness = ConvertBrightnessToRegisterValue(SelectedBrightness);
                    LogService.Debug($"[Serial模式] 设置亮度: {SelectedBrightness}% → 0x{serialBrightness:X2}");
                    await _lightingController.SetBrightnessAsync(serialBrightness);
                    await Task.Delay(10); // 等待10毫秒

                    // 第三步：设置Serial Speed
                    byte serialSpeed = (byte)ConvertSpeedLevelToPercentage(SelectedSpeed, 2); // Serial模式
                    await _lightingController.SetSerialSpeedAsync(serialSpeed);
                    await Task.Delay(10); // 等待10毫秒

                    // 第四步：执行功能生效
                    await _lightingController.EnableSerialModeAsync();
                    break;

                // Breath makes no SetBrightnessAsync call, so SelectedBrightness is not used for
                // this effect.
                case "Breath":
                    // 第一步：关闭音乐模式
                    await _lightingController.EnableMusicModeAsync(false);

                    // 第二步：写入Breath RGB数据
                    var breathColor = SelectedColor;
                    await _lightingController.SetBreathColorAsync(breathColor.R, breathColor.G, breathColor.B);
                    await Task.Delay(10); // 等待10毫秒

                    // 第三步：设置呼吸速度
                    byte breathSpeed = (byte)ConvertSpeedLevelToPercentage(SelectedSpeed, 3); // Breath模式
                    await _lightingController.SetBreathSpeedAsync(breathSpeed);
                    await Task.Delay(10); // 等待10毫秒

                    // 第四步：执行功能生效
                    await _lightingController.EnableBreathModeAsync();
                    break;

                case "Twink":
                    // 第一步：关闭音乐模式
                    await _lightingController.EnableMusicModeAsync(false);

                    // 第二步：写入Twinkle RGB数据
                    var twinkColor = SelectedColor;
                    await _lightingController.SetTwinkColorAsync(twinkColor.R, twinkColor.G, twinkColor.B);
                    await Task.Delay(10); // 等待10毫秒

                    // 第三步：写入亮度寄存器
                    byte twinkBrightness = ConvertBrightnessToRegisterValue(SelectedBrightness);
                    LogService.Debug($"[Twink模式] 设置亮度: {SelectedBrightness}% → 0x{twinkBrightness:X2}");
                    await _lightingController.SetBrightnessAsync(twinkBrightness);
                    await Task.Delay(10); // 等待10毫秒

                    // 第四步：写入Twinkle速度寄存器
                    byte twinkSpeed = (byte)ConvertSpeedLevelToPercentage(SelectedSpeed, 4); // Twinkle模式
                    await _lightingController.SetTwinkSpeedAsync(twinkSpeed);
                    await Task.Delay(10); // 等待10毫秒

                    // 第五步：执行功能生效
                    await _lightingController.EnableTwinkModeAsync();
                    break;

                // ShootingStar sends only a speed, so neither SelectedColor nor SelectedBrightness
                // affects it.
                case "ShootingStar":
                    // 第一步：关闭音乐模式
                    await _lightingController.EnableMusicModeAsync(false);

                    // 第二步：设置Shooting Star速度
                    byte shootingStarSpeed = (byte)ConvertSpeedLevelToPercentage(SelectedSpeed, 5); // ShootingStar模式
                    await _lightingController.SetShootingStarSpeedAsync(shootingStarSpeed);
                    await Task.Delay(10); // 等待10毫秒

                    // 第三步：执行功能生效
                    await _lightingController.EnableShootingStarModeAsync();
                    break;

                case "Pulsation":
                    // 第一步：关闭音乐模式
                    await _lightingController.EnableMusicModeAsync(false);

                    // 第二步：写入Pulsation RGB数据
                    var pulseColor = SelectedColor;
                    await _lightingController.SetPulsationColorAsync(pulseColor.R, pulseColor.G, pulseColor.B);
                    await Task.Delay(10); // 等待10毫秒

                    // 第三步：写入亮度寄存器
                    byte pulseBrightness = ConvertBrightnessToRegisterValue(SelectedBrightness);
                    LogService.Debug($"[Pulsation模式] 设置亮度: {SelectedBrightness}% → 0x{pulseBrightness:X2}");
                    await _lightingController.SetBrightnessAsync(pulseBrightness);
                    await Task.Delay(10); // 等待10毫秒

                    // 第四步：设置脉冲速度
                    byte pulseSpeed = (byte)ConvertSpeedLevelToPercentage(SelectedSpeed, 6); // Pulsation模式
                    await _lightingController.SetPulsationSpeedAsync(pulseSpeed);
                    await Task.Delay(10); // 等待10毫秒

                    // 第五步：执行功能生效
                    await _lightingController.EnablePulsationModeAsync();
                    break;

                // Aurora follows the same color, brightness and speed sequence as Pulsation; only
                // the controller calls and the mode number 7 differ.
                case "Aurora":
                    // 第一步：关闭音乐模式
                    await _lightingController.EnableMusicModeAsync(false);

                    // 第二步：写入Aurora RGB数据
                    var auroraColor = SelectedColor;
                    await _lightingController.SetAuroraColorAsync(auroraColor.R, auroraColor.G, auroraColor.B);
                    await Task.Delay(10); // 等待10毫秒

                    // 第三步：写入亮度寄存器
                    byte auroraBrightness = ConvertBrightnessToRegisterValue(SelectedBrightness);
                    LogService.Debug($"[Aurora模式] 设置亮度: {SelectedBrightness}% → 0x{auroraBrightness:X2}");
                    await _lightingController.SetBrightnessAsync(auroraBrightness);
                    await Task.Delay(10); // 等待10毫秒

                    // 第四步：设置极光速度
                    byte auroraSpeed = (byte)ConvertSpeedLevelToPercentage(SelectedSpeed, 7); // Aurora模式
                    await _lightingController.SetAuroraSpeedAsync(auroraSpeed);
                    await Task.Delay(10); // 等待10毫秒

                    // 第五步：执行功能生效
                    await _lightingController.EnableAuroraModeAsync();
                    break;

                // OffArgb only turns music mode off and issues the close command, with no
                // parameter writes and no pauses.
                case "OffArgb":
                    // 关闭音乐模式后关闭所有LED效果
                    await _lightingController.EnableMusicModeAsync(false);
                    await _lightingController.EnableCloseModeAsync();
                    break;

                default:
                    // An unknown key sends nothing to the controller and raises no error, and
                    // execution still reaches the completion log below.
                    LogService.Warning($"未支持的效果类型: {effectItem.EffectKey}");
                    break;
            }

            LogService.Debug($"效果 {effectItem.EffectKey} 应用完成");
        }
        catch (Exception ex)
        {
            LogService.Error($"应用效果 {effectItem.EffectKey} 到当前分区失败: {ex.Message}");
            // throw; rethrows the same exception with its original stack trace, after it has been
            // logged.
            throw;
        }
    }

    #endregion

    #region [LightAdjustment配置页管理]

    /// <summary>
    /// 加载指定的配置页
    /// </summary>
    private void LoadConfigurationPage(string configurationName)
    {
        // If LoadConfiguration throws, _currentConfigurationName already holds the new name while
        // _currentPageData and the UI keep the previous page.
        try
        {
            LogService.Debug($"开始加载配置页: {configurationName}");

            // 设置当前配置名称
            _currentConfigurationName = configurationName;

            // 加载配置页数据
            _currentPageData = _configurationManager.LoadConfiguration(configurationName);

            // 暂时禁用实时控制，防止UI绑定触发实时控制
            _isLoadingConfiguration = true;
            // The flags are set after the page is read but before LoadPageDataToUI, which is the
            // step that changes bound properties. This method does not restore
            // _enableRealtimeControl afterwards; only _isLoadingConfiguration is reset in finally.
            _enableRealtimeControl = false;

            // 将配置页数据加载到UI
            LoadPageDataToUI(_currentPageData);

            // 更新UI状态
            HasUnsavedChanges = false;

            LogService.Debug($"配置页 {configurationName} 加载完成");
        }
        catch (Exception ex)
        {
            LogService.Error($"加载配置页 {configurationName} 失败: {ex.Message}");
        }
        finally
        {
            // This runs on success and on failure alike, so MarkCurrentConfigurationAsModified
            // records edits again even if loading threw.
            _isLoadingConfiguration = false;
        }
    }

    /// <summary>
    /// 将配置页数据加载到UI
    /// </summary>
    private void LoadPageDataToUI(ConfigurationPageData pageData)
    {
        // 确保在UI线程执行
        Application.Current.Dispatcher.Invoke(() =>
        {
            // Dispatcher.Invoke runs this body on the UI thread and returns only when it has
            // finished, so selections and check states are set before LoadConfigurationPage
            // reaches its finally.
            try
            {
                LogService.Debug($"开始加载UI状态，配置名称: {_currentConfigurationName}");

                // 加载模式参数（根据当前模式名称）
                LoadModeParamsFromPageData(pageData);
                // 设置效果选中状态 - 恢复保存的选中效果
                if (LEDEffects != null)
                {
                    // 先清除所有选中状态
                    foreach (var effect in LEDEffects)
                    {
                        // Every item is cleared first so that at most one effect ends up selected;
                        // an index outside the list, such as -1, leaves none selected.
                        effect.IsSelected = false;
                    }
                    // 然后确保正确的效果被选中
                    if (pageData.SelectedEffectIndex >= 0 && pageData.SelectedEffectIndex < LEDEffects.Count)
                    {
                        LEDEffects[pageData.SelectedEffectIndex].IsSelected = true;
                        LogService.Debug($"设置选中效果: {pageData.SelectedEffectName}, 索引: {pageData.SelectedEffectIndex}");
                    }
                }

                // 设置设备选择状态 - 适配X870E主板
                if (IsX870EMotherboard || IsX870AMotherboard || IsMA07Motherboard)
                {
                    // Mainboard device states are restored only for X870E, X870A and MA07 boards,
                    // although SaveCurrentPageDataToConfiguration stores them for every board
                    // type.
                    if (InterfaceOptions != null)
                    {
                        // The select-all flag is set before the per-item loop, so whatever its
                        // setter does to the items, the saved per-item states are what remain.
                        IsMainboardSelectAll = pageData.IsMainboardSelectAll;
                        // 恢复设备状态
                        foreach (var deviceItem in InterfaceOptions)
                        {
                            var savedDevice =
                                pageData.SelectedDevices.FirstOrDefault(d => d.Name == deviceItem.Name);
                            // Devices are matched by Name and the first saved match wins; a device
                            // with no saved entry becomes unchecked rather than keeping its
                            // current state.
                            deviceItem.IsChecked = savedDevice?.IsChecked ?? false;
                        }
                    }

                }

                // 恢复Memory设备选择状态和Select All状态（适用于所有主板）
                if (MemoryOptions != null)
                {
                    IsMemorySelectAll = pageData.IsMemorySelectAll;

                    foreach (var memoryItem in MemoryOptions)
                    {
                        var savedMemoryDevice =
                            pageData.SelectedMemoryDevices.FirstOrDefault(m => m.Name == memoryItem.Name);
                        // Memory options use the same name matching and unchecked default, and are
                        // restored for every board type.
                        memoryItem.IsChecked = savedMemoryDevice?.IsChecked ?? false;
                    }
                }

                // 在UI线程稍后调用颜色UI刷新，确保所有数据已完全加载
                Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                {
                    // This callback is queued at Loaded priority and runs outside the enclosing
                    // try, possibly after _isLoadingConfiguration has been reset, so it needs its
                    // own catch. It then hands the saved effect index to the child view's color
                    // loader.
                    try
                    {
                        // 通过View获取LightingModeView并调用其公共方法来加载颜色配置
                        if (View != null)
                        {
                            LogService.Debug("触发View的颜色配置加载");
                            // FindName returns null when no element has that name, and the as cast
                            // gives null for any other type; both cases reach the warning below.
                            var lightingModeView = View.FindName("lightingModeView") as LightingModeView;
                            if (lightingModeView != null)
                            {
                                LoadColorConfigurationInternal(pageData.SelectedEffectIndex, lightingModeView);
                            }
                            else
                            {
                                LogService.Warning("无法找到lightingModeView，跳过颜色UI刷新");
                            }
                        }

                        LogService.Debug($"UI状态刷新完成，当前模式: {pageData.SelectedEffectName}");
                    }
                    catch (Exception ex)
                    {
                        LogService.Error($"UI刷新失败: {ex.Message}");
                    }
                }), DispatcherPriority.Loaded);

                // This is logged before the queued color refresh above has run.
                LogService.Debug($"UI状态加载完成，当前模式: {pageData.SelectedEffectName}");
            }
            catch (Exception ex)
            {
                LogService.Error($"加载UI状态失败: {ex.Message}");
            }
        });
    }


    /// <summary>
    /// 从配置页数据加载模式参数
    /// </summary>
    private void LoadModeParamsFromPageData(ConfigurationPageData pageData)
    {
        // The name comes from the page data rather than from the UI selection, and
        // SaveCurrentModeParamsToPageData reads the same field.
        var currentModeName = pageData.SelectedEffectName;

        LogService.Debug($"LoadModeParamsFromPageData: 加载模式 {currentModeName} 的参数");

        // 根据当前模式名称获取对应的参数
        ModeParamsBase? modeParams = null;

        // Several keys map to blocks with different names: Serial→GradientParams,
        // Twink→TwinkleParams, Pulsation→FlashParams and Aurora→WaveParams.
        switch (currentModeName)
        {
            case "SingleColor":
                modeParams = pageData.SingleColorParams;
                break;
            case "Serial":
                modeParams = pageData.GradientParams;
                break;
            case "Breath":
                modeParams = pageData.BreathParams;
                break;
            case "Twink":
                modeParams = pageData.TwinkleParams;
                break;
            case "ShootingStar":
                modeParams = pageData.ShootingStarParams;
                break;
            case "Rainbow":
                modeParams = pageData.RainbowParams;
                break;
            case "Pulsation":
                modeParams = pageData.FlashParams;
                break;
            case "Pixels":
                modeParams = pageData.PixelsParams;
                break;
            case "Smart":
                modeParams = pageData.SmartParams;
                break;
            case "Aurora":
                modeParams = pageData.WaveParams;
                LogService.Debug($"LoadModeParamsFromPageData: Aurora模式使用WaveParams，颜色={pageData.WaveParams?.ColorHex}");
                break;
            case "OffArgb":
                modeParams = pageData.OffParams;
                break;
            case "Memory":
                modeParams = pageData.MemoryParams;
                break;
            default:
                // Any other name, including null, falls back to SingleColorParams, so an
                // unrecognized saved effect still loads single-color values.
                modeParams = pageData.SingleColorParams;
                break;
        }

        // A null block leaves brightness, speed and color unchanged.
        if (modeParams != null)
        {
            // 加载期间暂时关闭实时控制，避免属性变化触发硬件写入
            var previousRealtimeControl = _enableRealtimeControl;
            // The previous value is restored in finally, so the method leaves realtime control as
            // it found it, even when color parsing throws.
            _enableRealtimeControl = false;
            try
            {
                // Brightness and speed are assigned before the color is parsed, so they stay
                // updated even if ColorHex cannot be used.
                SelectedBrightness = modeParams.Brightness;
                SelectedSpeed = modeParams.Speed;

                LogService.Debug($"LoadModeParamsFromPageData: 尝试解析颜色 {modeParams.ColorHex}");
                // ColorHex is expected in the #AARRGGBB form that SaveCurrentModeParamsToPageData
                // writes, e.g. #FFFF0000 for opaque red. A result that is not a Color keeps the
                // current SelectedColor.
                var color = ColorConverter.ConvertFromString(modeParams.ColorHex);
                if (color is Color colorValue)
                {
                    LogService.Debug($"LoadModeParamsFromPageData: 颜色解析成功，设置SelectedColor为RGB({colorValue.R},{colorValue.G},{colorValue.B})");
                    SelectedColor = colorValue;
                }
                else
                {
                    LogService.Warning($"LoadModeParamsFromPageData: 颜色解析失败: {modeParams.ColorHex}");
                }

                LogService.Debug($"从配置页加载参数: 亮度={SelectedBrightness}, 速度={SelectedSpeed}, 颜色={modeParams.ColorHex}");
            }
            finally
            {
                _enableRealtimeControl = previousRealtimeControl;
            }
        }
    }

    /// <summary>
    /// 保存当前UI状态到当前配置页数据并立即写入配置文件
    /// </summary>
    private void SaveCurrentPageDataToConfiguration()
    {
        // Errors anywhere here are logged and not rethrown, and HasUnsavedChanges is cleared only
        // when both file writes return normally.
        try
        {
            // Without a loaded page or a configuration name nothing is written, and
            // HasUnsavedChanges keeps its value.
            if (_currentPageData == null || string.IsNullOrEmpty(_currentConfigurationName))
                return;

            // 保存设备选择状态 - 适配X870E主板
            if (IsX870EMotherboard)
            {
                // All four board branches copy InterfaceOptions the same way, into new
                // X870EDeviceItem objects, so later UI changes do not touch the saved list; only
                // the last branch also logs the states.
                if (InterfaceOptions != null)
                {
                    _currentPageData.IsMainboardSelectAll = IsMainboardSelectAll;
                    _currentPageData.SelectedDevices = InterfaceOptions.Select(item => new X870EDeviceItem
                    {
                        Name = item.Name,
                        IsChecked = item.IsChecked
                    }).ToList();
                }
            }
            else if (IsX870AMotherboard)
            {
                // X870A主板 使用统一的设备系统
                if (InterfaceOptions != null)
                {
                    _currentPageData.IsMainboardSelectAll = IsMainboardSelectAll;
                    _currentPageData.SelectedDevices = InterfaceOptions.Select(item => new X870EDeviceItem
                    {
                        Name = item.Name,
                        IsChecked = item.IsChecked
                    }).ToList();
                }
            }
            else if (IsMA07Motherboard)
            {
                // MA07主板设备保存 - 使用统一的设备系统
                if (InterfaceOptions != null)
                {
                    _currentPageData.IsMainboardSelectAll = IsMainboardSelectAll;
                    _currentPageData.SelectedDevices = InterfaceOptions.Select(item => new X870EDeviceItem
                    {
                        Name = item.Name,
                        IsChecked = item.IsChecked
                    }).ToList();
                }
            }
            else
            {
                // 其他主板设备保存 - 使用统一的设备系统
                if (InterfaceOptions != null)
                {
                    _currentPageData.IsMainboardSelectAll = IsMainboardSelectAll;
                    _currentPageData.SelectedDevices = InterfaceOptions.Select(item => new X870EDeviceItem
                    {
                        Name = item.Name,
                        IsChecked = item.IsChecked
                    }).ToList();

                    LogService.Debug(
                        $"保存通用主板设备状态: {string.Join(", ", InterfaceOptions.Select(i => $"{i.Name}={i.IsChecked}"))}");
                }
            }

            if (MemoryOptions != null)
            {
                _currentPageData.IsMemorySelectAll = IsMemorySelectAll;
                // Memory states are copied into new MemoryDeviceItem objects for every board type.
                _currentPageData.SelectedMemoryDevices = MemoryOptions.Select(item => new MemoryDeviceItem
                {
                    Name = item.Name,
                    IsChecked = item.IsChecked
                }).ToList();
            }

            // 保存当前UI中实际选中的效果状态，而不是依赖配置页数据
            // 多设备勾选场景（Select All / 多设备）也要保存当前实际选中的LED效果
            var hasCheckedDevice = InterfaceOptions?.Any(i => i.IsChecked) == true;
            // This is true when at least two of the three select-all flags are set; the three-flag
            // term is already covered by the pairs. Example: mainboard and graphics on, memory off
            // gives true.
            var shouldUseAllDevices =
                (IsMainboardSelectAll && IsMemorySelectAll && IsGraphicsSelectAll) ||
                (IsMainboardSelectAll && IsMemorySelectAll) ||
                (IsMainboardSelectAll && IsGraphicsSelectAll) ||
                (IsMemorySelectAll && IsGraphicsSelectAll);

            // The all-devices list is used only when an interface option is also checked;
            // otherwise the effect is taken from LEDEffects.
            if (hasCheckedDevice && shouldUseAllDevices && AllDevicesLEDEffects != null)
            {
                var actualSelectedEffect = AllDevicesLEDEffects.FirstOrDefault(e => e.IsSelected);
                if (actualSelectedEffect != null)
                {
                    // 多设备场景下，EffectKey为"OffArgb"时对应列表索引8，其他为0
                    var actualIndex = actualSelectedEffect.EffectKey == "OffArgb" ? 8 : 0;
                    // The stored index is what LoadPageDataToUI later uses to select an item in
                    // LEDEffects on reload.
                    _currentPageData.SelectedEffectIndex = actualIndex;
                    _currentPageData.SelectedEffectName = actualSelectedEffect.EffectKey;
                    lightingModeConfig.LightingItem = actualIndex;
                    LogService.Debug($"多设备场景保存当前选中效果: {actualSelectedEffect.EffectKey}, 索引={actualIndex}");
                }
            }
            else
            {
                // 单选下拉框的配置：保存默认设备（LEDEffects）中的选中效果
                var actualSelectedEffect = LEDEffects?.FirstOrDefault(e => e.IsSelected);
                if (actualSelectedEffect != null)
                {
                    // IndexOf returns the position of the first matching item. If no effect is
                    // selected, the saved index and name keep their previous values.
                    var actualIndex = LEDEffects.IndexOf(actualSelectedEffect);
                    _currentPageData.SelectedEffectIndex = actualIndex;
                    // The effect name must be updated before SaveCurrentModeParamsToPageData runs
                    // below, because that method picks its parameter block from this field.
                    _currentPageData.SelectedEffectName = actualSelectedEffect.EffectKey;
                    lightingModeConfig.LightingItem = actualIndex;
                    LogService.Debug($"保存当前选中效果: {actualSelectedEffect.EffectKey}, 索引={actualIndex}");
                }
            }

            // 保存模式参数到配置页
            SaveCurrentModeParamsToPageData();

            // 保存到配置文件
            _configurationManager.SaveConfiguration(_currentPageData);
            // 同时保存到lightingMode_config.json文件
            SaveLightingModeConfiguration();

            // These checks only choose the log text; both files were already written above for
            // every board type.
            if (IsX870EMotherboard)
            {
                LogService.Debug("同步保存到设备配置文件");
            }
            else if (IsX870AMotherboard)
            {
                LogService.Debug("同步保存到设备配置文件");
            }
            else if (IsMA07Motherboard)
            {
                LogService.Debug("同步保存到设备配置文件");
            }
            else
            {
                LogService.Debug("同步保存到lightingMode_config.json文件");
            }

            // This line is reached only when SaveConfiguration and SaveLightingModeConfiguration
            // both return normally.
            HasUnsavedChanges = false;

            LogService.Debug($"配置页 {_currentConfigurationName} 保存完成");
        }
        catch (Exception ex)
        {
            LogService.Error($"保存配置页数据失败: {ex.Message}");
        }
    }

    /// <summary>
    /// 保存当前模式参数到配置页数据
    /// </summary>
    private void SaveCurrentModeParamsToPageData()
    {
        // Without a loaded page there is nowhere to store the parameters, so nothing happens.
        if (_currentPageData == null)
            return;

        // Use unified currentEffectName (same as LoadModeParamsFromPageData) to avoid null mismatch
        var currentModeName = _currentPageData.SelectedEffectName;

        // 获取颜色值
        var selectedEffect = LEDEffects?.FirstOrDefault(e => e.IsSelected);
        Color colorForSave;
        // The color comes from GetCurrentModeColor for the selected LEDEffects index, and falls
        // back to _selectedColor when no effect is selected.
        if (selectedEffect != null)
        {
            var index = LEDEffects.IndexOf(selectedEffect);
            colorForSave = GetCurrentModeColor(index);
            LogService.Debug($"SaveCurrentModeParamsToPageData: 使用GetCurrentModeColor获取的颜色 - RGB({colorForSave.R},{colorForSave.G},{colorForSave.B})");
        }
        else
        {
            // 如果没有选中效果，回退到_selectedColor
            colorForSave = _selectedColor;
            LogService.Debug($"SaveCurrentModeParamsToPageData: 使用_selectedColor - RGB({colorForSave.R},{colorForSave.G},{colorForSave.B})");
        }
        
        // WPF's Color.ToString() produces #AARRGGBB, which ColorConverter parses back in
        // LoadModeParamsFromPageData.
        var currentColor = colorForSave.ToString();

        // 根据当前模式名称保存到对应的参数块
        var currentParams = (Brightness: _selectedBrightness, Speed: _selectedSpeed, ColorHex: currentColor, Min: 0.0, Max: 100.0, X870EMax: 100.0);

        // Uses the same name-to-block pairing as LoadModeParamsFromPageData. Pixels, Smart and any
        // other name match no case here, so no block is updated for them.
        switch (currentModeName)
        {
            case "SingleColor":
                _currentPageData.SingleColorParams.Brightness = currentParams.Brightness;
                _currentPageData.SingleColorParams.Speed = currentParams.Speed;
                _currentPageData.SingleColorParams.ColorHex = currentParams.ColorHex;
                break;
            case "Serial":
                _currentPageData.GradientParams.Brightness = currentParams.Brightness;
                _currentPageData.GradientParams.Speed = currentParams.Speed;
                _currentPageData.GradientParams.ColorHex = currentParams.ColorHex;
                break;
            case "Breath":
                _currentPageData.BreathParams.Brightness = currentParams.Brightness;
                _currentPageData.BreathParams.Speed = currentParams.Speed;
                _currentPageData.BreathParams.ColorHex = currentParams.ColorHex;
                break;
            case "Twink":
                _currentPageData.TwinkleParams.Brightness = currentParams.Brightness;
                _currentPageData.TwinkleParams.Speed = currentParams.Speed;
                _currentPageData.TwinkleParams.ColorHex = currentParams.ColorHex;
                break;
            case "ShootingStar":
                _currentPageData.ShootingStarParams.Brightness = currentParams.Brightness;
                _currentPageData.ShootingStarParams.Speed = currentParams.Speed;
                _currentPageData.ShootingStarParams.ColorHex = currentParams.ColorHex;
                break;
            case "Rainbow":
                _currentPageData.RainbowParams.Brightness = currentParams.Brightness;
                _currentPageData.RainbowParams.Speed = currentParams.Speed;
                _currentPageData.RainbowParams.ColorHex = currentParams.ColorHex;
                break;
            case "Pulsation":
                _currentPageData.FlashParams.Brightness = currentParams.Brightness;
                _currentPageData.FlashParams.Speed = currentParams.Speed;
                _currentPageData.FlashParams.ColorHex = currentParams.ColorHex;
                break;
            case "Aurora":
                _currentPageData.WaveParams.Brightness = currentParams.Brightness;
                _currentPageData.WaveParams.Speed = currentParams.Speed;
                _currentPageData.WaveParams.ColorHex = currentParams.ColorHex;
                break;
            case "OffArgb":
                _currentPageData.OffParams.Brightness = currentParams.Brightness;
                _currentPageData.OffParams.Speed = currentParams.Speed;
                _currentPageData.OffParams.ColorHex = currentParams.ColorHex;
                break;
            case "Memory":
                _currentPageData.MemoryParams.Brightness = currentParams.Brightness;
                _currentPageData.MemoryParams.Speed = currentParams.Speed;
                _currentPageData.MemoryParams.ColorHex = currentParams.ColorHex;
                break;
        }

        // 有任意设备选中时，保存当前参数到LightingModeConfig
        if (InterfaceOptions?.Any(i => i.IsChecked) == true)
        {
            // LightingModeConfig is updated only when some interface option is checked, and its
            // color comes from _selectedColor's channels rather than colorForSave.
            lightingModeConfig.SelectedBrightness = currentParams.Brightness;
            lightingModeConfig.SelectedSpeed = currentParams.Speed;
            lightingModeConfig.SelectedColorR = _selectedColor.R;
            lightingModeConfig.SelectedColorG = _selectedColor.G;
            lightingModeConfig.SelectedColorB = _selectedColor.B;
        }

        LogService.Debug($"保存当前模式参数: 亮度={currentParams.Brightness}, 速度={currentParams.Speed}, 颜色={currentColor}");
    }

    /// <summary>
    /// 标记当前配置为已修改状态
    /// </summary>
    private void MarkCurrentConfigurationAsModified()
    {
        // Changes made while a page is loading do not count as edits. Otherwise both the
        // view-model flag and the page's own flag are set.
        if (!_isLoadingConfiguration)
        {
            HasUnsavedChanges = true;

            // 标记当前配置页为已修改
            if (_currentPageData != null)
            {
                _currentPageData.HasUnsavedChanges = true;
            }
        }
    }



    #endregion



    #region [裁切效果选择功能]

    /// <summary>
    /// 更新效果UI状态的核心逻辑
    /// </summary>
    private async Task UpdateEffectUIState(LEDEffectItem effectItem)
    {
        // 加载配置页时选中其效果：速度和亮度仍以配置页自己的参数为准
        var loadingPageData = _isLoadingConfiguration ? _currentPageData : null;
        // loadingPageData is captured before the await because LoadConfigurationPage may reset
        // _isLoadingConfiguration before the background work runs.
        await Task.Run(() =>
        {
            // IndexOf runs on a pool thread and returns -1 for an item not in LEDEffects, and that
            // -1 is stored as LightingItem.
            var lightingMode = LEDEffects.IndexOf(effectItem);

            lightingModeConfig.LightingItem = lightingMode;

            // 在UI线程更新参数显示
            Application.Current.Dispatcher.Invoke(() =>
            {
                // 根据选中的效果更新参数默认值
                LoadModeParametersForEffect(effectItem.EffectKey);
                // The page values are applied after LoadModeParametersForEffect, so during a load
                // they override the effect defaults; outside a load the defaults stay in place.
                if (loadingPageData != null)
                    LoadModeParamsFromPageData(loadingPageData);
            });

            LogService.Debug($"更新效果UI状态: {effectItem.EffectKey}, 索引: {lightingMode}");
        });
    }

    #endregion
}
