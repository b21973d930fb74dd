/*
 * Maps speed levels to per-mode device values and pushes a lighting mode's stored color,
 * brightness and picker position into the LightingModeView named inside View.
 * LoadColorConfiguration moves the work to the dispatcher and finds that view, trying once more
 * after 100 ms if needed. It then hands off to LoadColorConfigurationInternal. That method takes
 * its values from _currentPageData when one of the three board flags is set and a profile page is
 * loaded, and from lightingModeConfig by mode index otherwise. _isLoadingColorConfiguration stays
 * raised for the whole update and is exposed as IsLoadingColorConfiguration. The SelectedColor
 * setter works in the opposite direction: it writes a picked color into lightingModeConfig, marks
 * the profile modified and, with _enableRealtimeControl, saves and sends it to hardware.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Prism.Commands;
using Prism.Mvvm;
using JALRELIX.V2.Common;
using JALRELIX.V2.Config.LightAdjustment;
using JALRELIX.V2.Extension;
using JALRELIX.V2.ViewModels;
using JALRELIX.V2.Services;
using JALRELIX.V2.Views.LightAdjustment;

namespace JALRELIX.V2.ViewModels.LightAdjustment
{
    public partial class LightAdjustmentViewModel : BindableBase
    {
        /// <summary>
        /// 将速度等级(0-10)转换为百分比，对不同灯光模式进行反向映射
        /// 反向映射：速度等级10=最慢，速度等级0=最快
        /// </summary>
        private double ConvertSpeedLevelToPercentage(double speedLevel, int modeIndex)
        {
            // The 5.0 initializer never survives, because every switch arm, default included,
            // assigns result.
            var result = 5.0; // 默认值

            // modeIndex picks the table, and speedLevel is matched against whole constants. A
            // fractional level such as 2.5, or any level outside 1..10 (0 included), falls through
            // to that table's _ fallback value.
            switch (modeIndex)
            {
                case 0: // SingleColor 固定模式 - 不调整速度
                    result = 0;
                    break;
                    
                case 1: // Rainbow 净彩模式
                    // Levels 1..10 fall linearly to 9..0, that is result = 10 - level, so level 3
                    // gives 7; an unmatched level gives 3.
                    result = speedLevel switch
                    {
                        1 => 9, 2 => 8, 3 => 7, 4 => 6, 5 => 5,
                        6 => 4, 7 => 3, 8 => 2, 9 => 1, 10 => 0,
                        _ => 3
                    };
                    break;
                    
                case 2: // BreathRainbow 净彩呼吸模式
                    // This uses the same descending 9..0 table as mode 1, but an unmatched level
                    // gives 2.
                    result = speedLevel switch
                    {
                        1 => 9, 2 => 8, 3 => 7, 4 => 6, 5 => 5,
                        6 => 4, 7 => 3, 8 => 2, 9 => 1, 10 => 0,
                        _ => 2
                    };
                    break;
                    
                case 3: // Breath 呼吸模式
                    // This is again the 9..0 table, with 2 as the fallback for unmatched levels.
                    result = speedLevel switch
                    {
                        1 => 9, 2 => 8, 3 => 7, 4 => 6, 5 => 5,
                        6 => 4, 7 => 3, 8 => 2, 9 => 1, 10 => 0,
                        _ => 2
                    };
                    break;
                    
                case 4: // Twink 电竞模式 (10-100)
                    // This is a tenfold scale, result = 110 - 10 × level, so level 1 gives 100,
                    // level 5 gives 60 and level 10 gives 10; an unmatched level gives 60.
                    result = speedLevel switch
                    {
                        1 => 100, 2 => 90, 3 => 80, 4 => 70, 5 => 60,
                        6 => 50, 7 => 40, 8 => 30, 9 => 20, 10 => 10,
                        _ => 60
                    };
                    break;
                    
                case 5: // Flash 闪光模式
                    // This is the 9..0 table, with 5 as the fallback.
                    result = speedLevel switch
                    {
                        1 => 9, 2 => 8, 3 => 7, 4 => 6, 5 => 5,
                        6 => 4, 7 => 3, 8 => 2, 9 => 1, 10 => 0,
                        _ => 5
                    };
                    break;
                    
                case 6: // Pulsation 律动模式 (10-100)
                    // This uses the same 100..10 scale as mode 4, but an unmatched level gives 10,
                    // the value of level 10.
                    result = speedLevel switch
                    {
                        1 => 100, 2 => 90, 3 => 80, 4 => 70, 5 => 60,
                        6 => 50, 7 => 40, 8 => 30, 9 => 20, 10 => 10,
                        _ => 10
                    };
                    break;
                    
                case 7: // Bling 星耀模式
                    // Here result = 100 - 10 × level, so level 1 gives 90 and level 10 gives 0;
                    // this scale reaches 0, unlike the two 100..10 tables. An unmatched level
                    // gives 30.
                    result = speedLevel switch
                    {
                        1 => 90, 2 => 80, 3 => 70, 4 => 60, 5 => 50,
                        6 => 40, 7 => 30, 8 => 20, 9 => 10, 10 => 0,
                        _ => 30
                    };
                    break;
                    
                // Mode 8 ignores speedLevel and returns 0, the same as mode 0.
                case 8: // Off 关闭模式 - 无效果
                    result = 0;
                    break;
                    
                // Any modeIndex outside 0..8, negative ones included, yields 5 whatever the level.
                default:
                    result = 5;
                    break;
            }
            
            return result;
        }

        /// <summary>
        /// 加载指定模式的颜色配置到UI控件
        /// </summary>
        private void LoadColorConfiguration(int modeIndex)
        {
            LogService.Debug($"LoadColorConfiguration: 加载模式索引={modeIndex}");
            
            // 确保在主线程执行
            if (!System.Windows.Application.Current.Dispatcher.CheckAccess())
            {
                // FindName and the control updates below touch WPF elements, so a call from
                // another thread re-enters synchronously on the dispatcher. The return keeps the
                // body from running a second time on the calling thread.
                System.Windows.Application.Current.Dispatcher.Invoke(() => LoadColorConfiguration(modeIndex));
                return;
            }

            // 检查View是否有效
            if (View is not null)
            {
                // 增强日志：View不为null
                LogService.Debug($"LoadColorConfiguration: View不为null，尝试查找lightingModeView");
            
                // FindName searches View's name scope. A null result is handled as "not ready yet"
                // and leads to a single delayed retry, not an immediate error.
                var lightingModeView = View.FindName("lightingModeView") as Views.LightAdjustment.LightingModeView;
                if (lightingModeView != null)
                {
                    LogService.Debug($"LoadColorConfiguration: 找到lightingModeView，开始加载颜色配置");
                    LoadColorConfigurationInternal(modeIndex, lightingModeView);
                }
                else
                {
                    LogService.Warning($"LoadColorConfiguration: lightingModeView为null，尝试延迟加载");
                    
                    // 延迟重试机制：当直接查找失败时，延迟100ms后再次尝试
                    Task.Delay(100).ContinueWith(_ => 
                    {
                        // The Task.Delay continuation runs on a thread-pool thread, so the retry
                        // marshals back to the dispatcher. Only this one retry exists; if it also
                        // misses, the error is logged and the controls keep whatever they showed.
                        System.Windows.Application.Current.Dispatcher.Invoke(() => 
                        {
                            LogService.Debug($"LoadColorConfiguration: 延迟重试加载模式索引={modeIndex}");
                            // View is a settable property, so it is read again with a
                            // null-conditional after the 100 ms wait instead of being captured
                            // earlier.
                            var retryLightingModeView = View?.FindName("lightingModeView") as Views.LightAdjustment.LightingModeView;
                            if (retryLightingModeView != null)
                            {
                                LogService.Debug($"LoadColorConfiguration: 延迟重试成功找到lightingModeView");
                                LoadColorConfigurationInternal(modeIndex, retryLightingModeView);
                            }
                            else
                            {
                                LogService.Error($"LoadColorConfiguration: 延迟重试仍然找不到lightingModeView");
                            }
                        });
                    });
                }
            }
            else
            {
                // With no View, nothing is loaded and no retry is scheduled; OnViewLoaded later
                // calls this method again.
                LogService.Warning($"LoadColorConfiguration: View为null，无法更新颜色UI");
            }
        }

        /// <summary>
        /// 内部方法：实际加载颜色配置
        /// </summary>
        private void LoadColorConfigurationInternal(int modeIndex, Views.LightAdjustment.LightingModeView lightingModeView)
        {
            LogService.Debug($"LoadColorConfigurationInternal: 开始加载模式{modeIndex}的颜色配置");
            LogService.Debug($"LoadColorConfigurationInternal: lightingModeConfig是否为null: {lightingModeConfig == null}");
            
            // The flag is set before the try and cleared in the finally, so it never stays true
            // after an exception escapes from a view update or the reflection call.
            _isLoadingColorConfiguration = true; // 设置标志，暂停事件处理
            try
            {
                // Every branch below assigns all six locals, which is why they need no
                // initializers. On the board-flag path the thumb coordinates only feed the final
                // log, because that path computes the position from the color.
                int r, g, b;
                double hsvBrightness;
                double cirThumbPointX, cirThumbPointY;
                
                // X870A/X870E主板使用简化的状态同步逻辑
                if ((IsX870AMotherboard || IsX870EMotherboard || IsMA07Motherboard)
                    && _currentPageData != null && !string.IsNullOrEmpty(_currentConfigurationName))
                {
                    // X870A/X870E主板：从配置页面数据中读取颜色信息，而不是使用LightingModeConfig
                    LogService.Debug($"LoadColorConfigurationInternal: X870A/X870E主板检测到配置页面数据，从配置页面数据读取颜色");
                    
                    // 根据当前模式获取对应的颜色参数
                    var selectedEffectName = _currentPageData.SelectedEffectName;
                    // modeColor stays white unless the parse below succeeds.
                    // ColorConverter.ConvertFromString throws on text it cannot parse, and the
                    // catch then leaves white in place.
                    Color modeColor = Colors.White; // 默认白色
                    
                    // On this path modeIndex is ignored. The page's SelectedEffectName picks which
                    // parameter object's ColorHex is read. A missing parameter object or an
                    // unlisted effect name falls back to the opaque-white string through the
                    // switch arm or the ?? operator.
                    try
                    {
                        // 使用新的对象模型直接获取颜色信息
                        string? colorHex = selectedEffectName switch
                        {
                            "SingleColor" => _currentPageData.SingleColorParams?.ColorHex,
                            "Breath" => _currentPageData.BreathParams?.ColorHex,
                            "Twink" => _currentPageData.TwinkleParams?.ColorHex,
                            "Pulsation" => _currentPageData.FlashParams?.ColorHex,
                            "Aurora" => _currentPageData.WaveParams?.ColorHex,
                            _ => "#FFFFFFFF"  // 默认白色
                        } ?? "#FFFFFFFF";
                        
                        // 解析颜色
                        if (System.Windows.Media.ColorConverter.ConvertFromString(colorHex) is System.Windows.Media.Color modeColorResult)
                        {
                            modeColor = this.SelectedColor; // 使用当前界面选择的颜色
                            LogService.Debug($"LoadColorConfigurationInternal: 从配置页面数据解析颜色成功 - 模式={selectedEffectName}, 颜色={colorHex} -> RGB({modeColorResult.R},{modeColorResult.G},{modeColorResult.B})");
                        }
                        else
                        {
                            LogService.Warning($"LoadColorConfigurationInternal: 颜色解析失败，使用默认白色 - 模式={selectedEffectName}, 颜色={colorHex}");
                        }
                    }
                    catch (Exception ex)
                    {
                        // The exception is logged and swallowed, so the load still completes using
                        // white.
                        LogService.Error($"LoadColorConfigurationInternal: 解析配置页面颜色失败: {ex.Message}");
                    }
                    
                    r = modeColor.R;
                    g = modeColor.G;
                    b = modeColor.B;
                    // Brightness is fixed at 100 here. The 140,140 thumb values match the wheel
                    // center used further down, where the real position is calculated.
                    hsvBrightness = 100.0; // X870A/X870E配置页面都使用100亮度
                    cirThumbPointX = 140.0; // X870A/X870E配置页面都使用140,140位置
                    cirThumbPointY = 140.0;  // X870A/X870E配置页面都使用140,140位置
                    
                    LogService.Debug($"LoadColorConfigurationInternal: X870A/X870E主板最终使用颜色 - RGB({r},{g},{b})");
                }
                else
                {
                    // 其他情况：原有的模式索引逻辑
                    switch (modeIndex)
                    {
                        // Negative channels mean "not set", and all three must be non-negative or
                        // the whole color is replaced. For example, stored R=-1, G=10, B=10 loads
                        // as the default 0,255,255, not as a mix.
                        case 0: // SingleColor模式 - 使用配置文件的颜色
                            if (lightingModeConfig.SingleColorR >= 0 && lightingModeConfig.SingleColorG >= 0 && lightingModeConfig.SingleColorB >= 0)
                            {
                                r = lightingModeConfig.SingleColorR;
                                g = lightingModeConfig.SingleColorG;
                                b = lightingModeConfig.SingleColorB;
                                
                                LogService.Debug($"LoadColorConfigurationInternal: SingleColor模式使用配置文件颜色 - RGB({r},{g},{b})");
                            }
                            else
                            {
                                r = 0;
                                g = 255;
                                b = 255;
                                
                                LogService.Debug($"LoadColorConfigurationInternal: SingleColor模式使用默认青色 - RGB({r},{g},{b})");
                            }
                            
                            // 亮度
                            hsvBrightness = lightingModeConfig.SingleColorHSVBrightness > 0 
                                ? lightingModeConfig.SingleColorHSVBrightness 
                                : 100.0;
                            
                            // 位置（LightingItem=0, SingleColor模式）
                            cirThumbPointX = lightingModeConfig.SingleColorCirThumbPointX != 0 
                                ? lightingModeConfig.SingleColorCirThumbPointX 
                                : 0.5;
                            // Brightness treats zero or negative as unset and uses 100. Each
                            // coordinate is checked on its own, and zero becomes 0.5, so a stored
                            // (0.2, 0) loads as (0.2, 0.5).
                            cirThumbPointY = lightingModeConfig.SingleColorCirThumbPointY != 0 
                                ? lightingModeConfig.SingleColorCirThumbPointY 
                                : 0.5;
                            break;
                        // This follows the same all-three-non-negative rule as mode 0, using the
                        // Breath fields, with white as the default instead of 0,255,255.
                        case 3: // Breath模式 - 使用配置文件的颜色
                            if (lightingModeConfig.BreathR >= 0 && lightingModeConfig.BreathG >= 0 && lightingModeConfig.BreathB >= 0)
                            {
                                r = lightingModeConfig.BreathR;
                                g = lightingModeConfig.BreathG;
                                b = lightingModeConfig.BreathB;
                                
                                LogService.Debug($"LoadColorConfigurationInternal: Breath模式使用配置文件颜色 - RGB({r},{g},{b})");
                            }
                            else
                            {
                                r = 255;
                                g = 255;
                                b = 255;
                                
                                LogService.Debug($"LoadColorConfigurationInternal: Breath模式使用默认白色 - RGB({r},{g},{b})");
                            }
                            
                            // 亮度
                            hsvBrightness = lightingModeConfig.BreathHSVBrightness > 0 
                                ? lightingModeConfig.BreathHSVBrightness 
                                : 100.0;
                            
                            // 位置（LightingItem=3, Breath模式）
                            cirThumbPointX = lightingModeConfig.BreathCirThumbPointX != 0 
                                ? lightingModeConfig.BreathCirThumbPointX 
                                : 0.5;
                            cirThumbPointY = lightingModeConfig.BreathCirThumbPointY != 0 
                                ? lightingModeConfig.BreathCirThumbPointY 
                                : 0.5;
                            break;
                        // The same rule applies to the Twink fields, with a white default and 0.5
                        // for zero coordinates.
                        case 4: // Twink模式 - 使用配置文件的颜色
                            if (lightingModeConfig.TwinkR >= 0 && lightingModeConfig.TwinkG >= 0 && lightingModeConfig.TwinkB >= 0)
                            {
                                r = lightingModeConfig.TwinkR;
                                g = lightingModeConfig.TwinkG;
                                b = lightingModeConfig.TwinkB;
                                
                                LogService.Debug($"LoadColorConfigurationInternal: Twink模式使用配置文件颜色 - RGB({r},{g},{b})");
                            }
                            else
                            {
                                r = 255;
                                g = 255;
                                b = 255;
                                
                                LogService.Debug($"LoadColorConfigurationInternal: Twink模式使用默认白色 - RGB({r},{g},{b})");
                            }
                            
                            // 亮度
                            hsvBrightness = lightingModeConfig.TwinkHSVBrightness > 0 
                                ? lightingModeConfig.TwinkHSVBrightness 
                                : 100.0;
                            
                            // 位置（LightingItem=4, Twink模式）
                            cirThumbPointX = lightingModeConfig.TwinkCirThumbPointX != 0 
                                ? lightingModeConfig.TwinkCirThumbPointX 
                                : 0.5;
                            cirThumbPointY = lightingModeConfig.TwinkCirThumbPointY != 0 
                                ? lightingModeConfig.TwinkCirThumbPointY 
                                : 0.5;
                            break;
                        // The same rule applies to the Pulsation fields.
                        case 6: // Pulsation模式 - 使用配置文件的颜色
                            if (lightingModeConfig.PulsationR >= 0 && lightingModeConfig.PulsationG >= 0 && lightingModeConfig.PulsationB >= 0)
                            {
                                r = lightingModeConfig.PulsationR;
                                g = lightingModeConfig.PulsationG;
                                b = lightingModeConfig.PulsationB;
                                
                                LogService.Debug($"LoadColorConfigurationInternal: Pulsation模式使用配置文件颜色 - RGB({r},{g},{b})");
                            }
                            else
                            {
                                r = 255;
                                g = 255;
                                b = 255;
                                
                                LogService.Debug($"LoadColorConfigurationInternal: Pulsation模式使用默认白色 - RGB({r},{g},{b})");
                            }
                            
                            // 亮度
                            hsvBrightness = lightingModeConfig.PulsationHSVBrightness > 0 
                                ? lightingModeConfig.PulsationHSVBrightness 
                                : 100.0;
                            
                            // 位置（LightingItem=6, Pulsation模式）
                            cirThumbPointX = lightingModeConfig.PulsationCirThumbPointX != 0 
                                ? lightingModeConfig.PulsationCirThumbPointX 
                                : 0.5;
                            cirThumbPointY = lightingModeConfig.PulsationCirThumbPointY != 0 
                                ? lightingModeConfig.PulsationCirThumbPointY 
                                : 0.5;
                            break;
                        // The same rule applies to the Aurora fields.
                        case 7: // Aurora模式 - 使用配置文件的颜色
                            if (lightingModeConfig.AuroraR >= 0 && lightingModeConfig.AuroraG >= 0 && lightingModeConfig.AuroraB >= 0)
                            {
                                r = lightingModeConfig.AuroraR;
                                g = lightingModeConfig.AuroraG;
                                b = lightingModeConfig.AuroraB;
                                
                                LogService.Debug($"LoadColorConfigurationInternal: Aurora模式使用配置文件颜色 - RGB({r},{g},{b})");
                            }
                            else
                            {
                                r = 255;
                                g = 255;
                                b = 255;
                                
                                LogService.Debug($"LoadColorConfigurationInternal: Aurora模式使用默认白色 - RGB({r},{g},{b})");
                            }
                            
                            // 亮度
                            hsvBrightness = lightingModeConfig.AuroraHSVBrightness > 0 
                                ? lightingModeConfig.AuroraHSVBrightness 
                                : 100.0;
                            
                            // 位置（LightingItem=7, Aurora模式）
                            cirThumbPointX = lightingModeConfig.AuroraCirThumbPointX != 0 
                                ? lightingModeConfig.AuroraCirThumbPointX 
                                : 0.5;
                            cirThumbPointY = lightingModeConfig.AuroraCirThumbPointY != 0 
                                ? lightingModeConfig.AuroraCirThumbPointY 
                                : 0.5;
                            break;
                        // Index 9 zeroes everything: the view receives black at brightness 0 and
                        // picker coordinates 0,0.
                        case 9: // 关闭模式 - 重置颜色
                            r = 0;
                            g = 0;
                            b = 0;
                            hsvBrightness = 0;
                            cirThumbPointX = 0;
                            cirThumbPointY = 0;
                            break;
                        // Indexes without their own fields (1, 2, 5, 8 and any others) read the
                        // shared SelectedColor fields. Each channel falls back on its own, so
                        // stored 10,-1,20 loads as 10,255,20.
                        default: // 其他模式使用通用颜色配置
                            r = lightingModeConfig.SelectedColorR > 0 ? lightingModeConfig.SelectedColorR : 0;
                            g = lightingModeConfig.SelectedColorG >= 0 ? lightingModeConfig.SelectedColorG : 255;
                            b = lightingModeConfig.SelectedColorB >= 0 ? lightingModeConfig.SelectedColorB : 255;
                            
                            // 亮度
                            hsvBrightness = lightingModeConfig.HSVBrightness > 0 
                                ? lightingModeConfig.HSVBrightness 
                                : 100.0;
                            
                            // 调色盘位置
                            cirThumbPointX = lightingModeConfig.CirThumbPointX != 0 
                                ? lightingModeConfig.CirThumbPointX 
                                : 0.5;
                            cirThumbPointY = lightingModeConfig.CirThumbPointY != 0 
                                ? lightingModeConfig.CirThumbPointY 
                                : 0.5;
                            break;
                    }
                }
            
                // 更新UI控件
                LogService.Debug($"LoadColorConfigurationInternal: 准备更新UI控件 - RGB({r},{g},{b})");
                
                // RGB is pushed before brightness. The brightness-slider gradient is then rebuilt
                // from the base color built from the same r, g, b.
                lightingModeView.UpdateColorRGB(r, g, b);
                lightingModeView.UpdateColorHSV(hsvBrightness);
                
                // 强制更新明度条渐变颜色
                var baseColor = System.Windows.Media.Color.FromRgb((byte)r, (byte)g, (byte)b);
                // The gradient refresh is a non-public view method reached through reflection. If
                // it is renamed, GetMethod returns null and the step is skipped without a log. If
                // its parameter list changes, Invoke throws, and the finally still clears the
                // loading flag.
                var updateMethod = lightingModeView.GetType().GetMethod("UpdateBrightnessSliderGradient", 
                    System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                if (updateMethod != null)
                {
                    updateMethod.Invoke(lightingModeView, new object[] { baseColor });
                    LogService.Debug($"LoadColorConfigurationInternal: 强制更新明度条渐变颜色完成");
                }
                
                // X870A/X870E主板使用简化的位置查找逻辑
                if ((IsX870AMotherboard || IsX870EMotherboard || IsMA07Motherboard)
                    && _currentPageData != null && !string.IsNullOrEmpty(_currentConfigurationName))
                {
                    // X870A/X870E主板：根据当前实际选择的颜色查找调色盘位置，而不是使用固定的cirThumbPointX, cirThumbPointY
                    
                    // 使用现有的Utility.GetPointLocationBySolidColorBrush方法查找颜色在调色盘上的位置
                    var solidBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb((byte)r, (byte)g, (byte)b));
                    // The wheel geometry is center (140,140) with radius 140, the same values
                    // SyncColorUIWithViewModel passes. Both methods therefore place the thumb at
                    // the same spot for a given color.
                    var center = new System.Windows.Point(140, 140);
                    var thumbPointRadius = 140; // 调色盘半径
                    // 使用Utility.GetPointLocationBySolidColorBrush方法查找颜色在调色盘上的位置
                    var calculatedPosition = Utility.GetPointLocationBySolidColorBrush(solidBrush, center, thumbPointRadius);
                    
                    LogService.Debug($"LoadColorConfigurationInternal: 计算调色盘位置 - 颜色RGB({r},{g},{b}) -> 位置({calculatedPosition.X:F1},{calculatedPosition.Y:F1})");
                    
                    // 使用计算出的位置更新调色盘，而不是使用固定的配置值
                    var cirThumb = lightingModeView.FindName("cirThumb") as Common.CirThumb;
                    // If the view has no element named cirThumb, the position step is skipped and
                    // nothing is logged.
                    if (cirThumb != null)
                    {
                        cirThumb.SetPosition(calculatedPosition);
                        LogService.Debug($"LoadColorConfigurationInternal: 调色盘位置已更新到 ({calculatedPosition.X:F1},{calculatedPosition.Y:F1})");
                    }
                }
                else
                {
                    // 其他情况：使用原有的位置更新逻辑
                    LogService.Debug($"LoadColorConfigurationInternal: 准备更新调色盘位置 - 位置({cirThumbPointX},{cirThumbPointY})");
                    // The stored or defaulted coordinates from the switch are handed to the view
                    // as they are; no position is derived from the color here.
                    lightingModeView.UpdateColorPickerPosition(cirThumbPointX, cirThumbPointY);
                }
                
                // 同时更新SelectedColor属性
                _selectedColor = System.Windows.Media.Color.FromRgb((byte)r, (byte)g, (byte)b);
                
                // The backing field is written directly above instead of going through
                // SelectedColor. This skips the setter's config writes, modified mark, save and
                // hardware send, and raises no PropertyChanged.
                LogService.Debug($"LoadColorConfigurationInternal: 更新SelectedColor属性 - RGB({r},{g},{b})");

                LogService.Debug($"LoadColorConfigurationInternal: " +
                                $"加载模式 索引{modeIndex} 的颜色配置完成: RGB({r},{g},{b}), HSV亮度={hsvBrightness}, 位置({cirThumbPointX},{cirThumbPointY})");
            }
            finally
            {
                _isLoadingColorConfiguration = false; // 恢复标志，允许事件处理
                LogService.Debug($"LoadColorConfigurationInternal: 恢复颜色事件处理");
            }
        }

        // 添加事件来通知View层更新控件
        public event Action<double> SpeedValueUpdated;
        /// <summary>
        /// The protected helpers below log the value and then invoke these events through a
        /// null-conditional call, so raising one with no subscribers does nothing.
        /// </summary>
        public event Action<double> BrightnessValueUpdated;
        
        // 添加属性来保存View引用
        public Views.LightAdjustment.LightAdjustmentView View { get; set; }
        
        // 公共属性：供View层检查ViewModel完整性
        public bool IsLoadingColorConfiguration => _isLoadingColorConfiguration;
        
        /// <summary>
        /// View加载完成后重新加载颜色配置
        /// </summary>
        public void OnViewLoaded()
        {
            LogService.Debug($"OnViewLoaded: View已完全加载，重新加载颜色配置");
            
            // 获取当前选中的模式索引
            var selectedEffect = LEDEffects?.FirstOrDefault(e => e.IsSelected);
            // The mode index is the position of the first selected entry in LEDEffects. If
            // LEDEffects is null or nothing is selected, only a warning is logged and no reload is
            // scheduled.
            if (selectedEffect != null)
            {
                int selectedIndex = LEDEffects.IndexOf(selectedEffect);
                LogService.Debug($"OnViewLoaded: 当前选中模式索引={selectedIndex}，重新加载颜色配置");
                
                // 延迟执行，确保UI控件已完全加载
                Task.Delay(200).ContinueWith(_ => 
                {
                    // The reload runs on the dispatcher after a 200 ms delay.
                    // LoadColorConfiguration can itself schedule a further 100 ms retry if the
                    // named view is still missing.
                    System.Windows.Application.Current.Dispatcher.Invoke(() =>
                    {
                        LogService.Debug($"OnViewLoaded: 延迟后重新加载模式{selectedIndex}的颜色配置");
                        LoadColorConfiguration(selectedIndex);
                        
                        // 延迟后重新应用配置页面颜色，确保X870A/X870E主板的颜色正确显示
                        if (_currentPageData != null && !string.IsNullOrEmpty(_currentConfigurationName))
                        {
                            LogService.Debug($"OnViewLoaded: 检测到配置页面数据，重新应用配置页面颜色");
                            // This check does not look at the board flags: whenever a profile page
                            // is loaded, LoadModeParamsFromPageData is queued 100 ms after the
                            // reload call returns. That is about 300 ms after OnViewLoaded.
                            _ = Task.Delay(100).ContinueWith(_ => 
                            {
                                System.Windows.Application.Current.Dispatcher.Invoke(() =>
                                {
                                    LoadModeParamsFromPageData(_currentPageData);
                                    LogService.Debug($"OnViewLoaded: 配置页面颜色重新应用完成");
                                });
                            });
                        }
                    });
                });
            }
            else
            {
                LogService.Warning($"OnViewLoaded: 没有找到选中的效果模式");
            }
        }

        // 受保护的方法触发事件
        protected virtual void OnSpeedValueUpdated(double value)
        {
            LogService.Debug($"OnSpeedValueUpdated triggered with value: {value}");
            SpeedValueUpdated?.Invoke(value);
        }
        
        protected virtual void OnBrightnessValueUpdated(double value)
        {
            LogService.Debug($"OnBrightnessValueUpdated triggered with value: {value}");
            BrightnessValueUpdated?.Invoke(value);
        }

        public Color SelectedColor
        {
            get => _selectedColor;
            set
            {
                // SetProperty returns false when the new color equals the current one, so
                // assigning the same color skips all the syncing, saving and hardware work below.
                if (SetProperty(ref _selectedColor, value))
                {
                    LogService.Debug($"SelectedColor changed to {value} - RGB({value.R},{value.G},{value.B})");
                    
                    // 正常同步：用户操作时，同步所有相关数据
                    lightingModeConfig.SelectedColorR = value.R;
                    lightingModeConfig.SelectedColorG = value.G;
                    lightingModeConfig.SelectedColorB = value.B;
                    
                    // 为当前模式更新对应的颜色字段
                    switch (lightingModeConfig.LightingItem)
                    {
                        // The per-mode fields are chosen from lightingModeConfig.LightingItem.
                        // Cases 0, 3, 4, 6 and 7 match the fields that
                        // LoadColorConfigurationInternal and InitializeSelectedColorFromConfig
                        // read back. Any other LightingItem updates only the shared SelectedColor
                        // fields written just above.
                        case 0:
                            lightingModeConfig.SingleColorR = value.R;
                            lightingModeConfig.SingleColorG = value.G;
                            lightingModeConfig.SingleColorB = value.B;
                            break;
                        case 3:
                            lightingModeConfig.BreathR = value.R;
                            lightingModeConfig.BreathG = value.G;
                            lightingModeConfig.BreathB = value.B;
                            break;
                        case 4:
                            lightingModeConfig.TwinkR = value.R;
                            lightingModeConfig.TwinkG = value.G;
                            lightingModeConfig.TwinkB = value.B;
                            break;
                        case 6:
                            lightingModeConfig.PulsationR = value.R;
                            lightingModeConfig.PulsationG = value.G;
                            lightingModeConfig.PulsationB = value.B;
                            break;
                        case 7:
                            lightingModeConfig.AuroraR = value.R;
                            lightingModeConfig.AuroraG = value.G;
                            lightingModeConfig.AuroraB = value.B;
                            break;
                    }

                    // 标记当前配置为已修改（用于保存按钮状态）
                    MarkCurrentConfigurationAsModified();

                    // 根据开关决定是否实时应用颜色到硬件
                    if (_enableRealtimeControl)
                    {
                        // With real-time control on, the configuration is saved first, then the
                        // hardware is updated, and the lighting-change notification fires last.
                        // With it off, no save or hardware call happens in this setter.
                        SaveLightingModeConfiguration();
                        // 直接实时应用颜色到硬件
                        UpdateHardwareColor();
                        
                        OnLightingPropertyChanged(nameof(SelectedColor));
                    }
                }
            }
        }
    }
}
