using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using JALRELIX.V2.Extension;
using System.Linq;
using System.IO;

namespace JALRELIX.V2.Services.LightAdjustment
{
/// <summary>
/// 灯光效果控制器 - 实现呼吸灯、彩虹灯、音乐灯等灯光效果
/// </summary>
public class LightingEffectController 
{
/// <summary>
/// One service per controller. The result of Initialize in the constructor is not checked; writes
/// still reach the native library if it failed, but ReadDataAsync would throw.
/// </summary>
private readonly AmdSmbusService _smbusService;
private CancellationTokenSource _cts;
/// <summary>
/// Fixed at construction. It only decides whether register 0x27 is written in
/// SetFixedLedCountAsync.
/// </summary>
private readonly bool _cachedIsX870AMotherboard;

// SMBus寄存器地址常量
private const byte FIXED_LED_CMD = 0x27;     // 固定亮灯数命令
private const byte BRIGHTNESS_CMD = 0x3E;    // 亮度设置命令
/// <summary>
/// The *_MODE_CMD constants below are data bytes written to this register, not register addresses.
/// </summary>
private const byte LIGHT_MODE_CMD = 0x10;    // 灯效模式设置
private const byte RAINBOW_MODE_CMD = 0x00;  // 彩虹模式命令
private const byte SERIAL_MODE_CMD = 0x03;   // 流水灯模式命令
private const byte BREATH_MODE_CMD = 0x08;   // 呼吸灯模式命令
private const byte MUSIC1_MODE_CMD = 0x0A;   // 音乐灯1模式命令
private const byte TWINK_MODE_CMD = 0x0B;    // 闪烁模式命令
private const byte SHOOTING_STAR_MODE_CMD = 0x0C;  // 流星模式命令
private const byte DEFAULT_LED_COUNT = 0x3C;    // 默认点亮60颗灯
private const byte PULSATION_MODE_CMD = 0x0D;  // 脉动模式命令
/// <summary>
/// Same byte value as PARTITION_SELECT_CMD (0x0E). Here it is a value for register 0x10; there it
/// is a register address.
/// </summary>
private const byte AURORA_MODE_CMD = 0x0E;     // 极光模式命令
private const byte CLOSE_MODE_CMD = 0x07;      // 关闭模式命令
private const byte CUSTOMIZE_MODE_CMD = 0x06;  // 自定义模式命令

// X870E RGB控制器寄存器地址
private const byte PARTITION_SELECT_CMD = 0x0E;    // 分区选择命令  
private const byte X870E_SYNC_CMD = 0x09;          // X870E神光同步命令

#region X870E分区定义
/// <summary>
/// X870E灯带分区枚举
/// </summary>
public enum LightingPartition : int
{
/// <summary>
/// X870E partitions are numbered from 0x00. The X870A and MA07 enums number the same connectors
/// from 0x01, so the same device name writes a different byte depending on the board.
/// </summary>
_5V_ARGB_1 = 0x00,      // 5V ARGB零号位
_5V_ARGB_2 = 0x01,      // 5V ARGB一号位
_5V_ARGB_3 = 0x02,      // 5V ARGB二号位
MOS_5VARGB = 0x03       // MOS_5VARGB氛围灯
}

/// <summary>
/// X870A灯带分区枚举
/// </summary>
public enum X870ALightingPartition : int
{
_5V_ARGB_1 = 0x01,      // 5V ARGB一号位
_5V_ARGB_2 = 0x02,      // 5V ARGB二号位
_5V_ARGB_3 = 0x03       // 5V ARGB三号位
}

/// <summary>
/// MA07/全部其它主板灯带分区枚举
/// </summary>
public enum MA07LightingPartition : int
{
_5V_ARGB_1 = 0x01,      // 5V ARGB一号位
_5V_ARGB_2 = 0x02       // 5V ARGB二号位
}

/// <summary>
/// X870E神光同步设备标志
/// </summary>
[Flags]
public enum X870ESyncDevice : byte
{
None = 0x00,    // 不同步任何设备
/// <summary>
/// These are bit flags for register 0x09, not partition numbers. For example, 5V_ARGB_3 is bit 0x04
/// here but partition 0x02 in LightingPartition. All is 0x0F.
/// </summary>
_5V_ARGB_1 = 0x01,      // 5V ARGB一号位
_5V_ARGB_2 = 0x02,      // 5V ARGB二号位
_5V_ARGB_3 = 0x04,      // 5V ARGB三号位
MOS_5VARGB = 0x08,      // MOS_5VARGB氛围灯
All = _5V_ARGB_1 | _5V_ARGB_2 | _5V_ARGB_3 | MOS_5VARGB  // 同步全部
}
#endregion

// 预定义亮度级别
private readonly byte[] _breathingBrightnessLevels = { 0x0A, 0x08, 0x05, 0x02, 0x05, 0x08 };   // 呼吸灯亮度渐变序列

// 灯效状态管理
private CancellationTokenSource _breathingCts;
/// <summary>
/// Set before the first await in StartBreathingEffectAsync, so a second call made during startup
/// returns at once.
/// </summary>
private bool _isBreathingActive;

// 灯光明亮度常量
private const byte MAX_BRIGHTNESS = 0x0A;      // 最大亮度值 (10)

/// <summary>
/// The breathing loop picks the interval after updating its direction. Steps that move up the level
/// table wait 200 ms; steps that move down wait 100 ms.
/// </summary>
private const int FADE_OUT_INTERVAL = 200;    // 淡出间隔(ms)
private const int FADE_IN_INTERVAL = 100;     // 淡入间隔(ms)

// 随机数生成器
private readonly Random _random = new Random();
private CancellationTokenSource _effectCts;  // 效果取消令牌源

/// <summary>
/// 初始化灯光效果模块
/// </summary>
public LightingEffectController()
{
_smbusService = new AmdSmbusService();
_smbusService.Initialize();
_cts = new CancellationTokenSource();

// 🚀 启动时缓存主板类型，避免后续每次调用都重复检测
try
{
var mbInfo = MainBoardSystemInfo.GetSystemInfo();
var productName = mbInfo.HwProductName ?? "";
var manufacturer = mbInfo.HwManufacturer ?? "";

// "SAPPHIRE" may appear in either the product name or the manufacturer, but "X870A" must be in the
// product name. Null fields are treated as empty strings.
bool isSapphire = productName.Contains("SAPPHIRE", StringComparison.OrdinalIgnoreCase) || 
                  manufacturer.Contains("SAPPHIRE", StringComparison.OrdinalIgnoreCase);

_cachedIsX870AMotherboard = isSapphire && 
                            productName.Contains("X870A", StringComparison.OrdinalIgnoreCase);

                // 主板类型检测完成
            }
            catch
            {
                // If detection throws, the board is treated as not X870A, so register 0x27 is
                // never written.
                _cachedIsX870AMotherboard = false;
            }
        }

        // === X870E/X870A/MA07 分区日志 ===
        private static readonly string _logFilePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "LightingEffectController.log");
        /// <summary>
        /// IO errors are swallowed so that logging can never fail a hardware call. Each message is
        /// appended to a file next to the executable.
        /// </summary>
        private static void LogMessage(string message)
        {
            try
            {
                var logMessage = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] {message}";
                File.AppendAllText(_logFilePath, logMessage + Environment.NewLine);
            }
            catch { }
        }

/// <summary>
/// 选择X870E灯带分区 - 0x0E寄存器
/// </summary>
/// <param name="partition">分区枚举</param>
/// <returns>设置结果</returns>
public async Task<bool> SelectPartitionAsync(LightingPartition partition)
{
try
{
LogMessage($"X870E选择分区: {partition} (0x{(byte)partition:X2})");
return await _smbusService.WriteCommandAsync(PARTITION_SELECT_CMD, new byte[] { (byte)partition });
}
catch (Exception ex)
{
LogMessage($"X870E选择分区失败: {ex.Message}");
return false;
}
}

/// <summary>
/// 选择X870A灯带分区
/// </summary>
/// <param name="partition">分区枚举</param>
/// <returns>设置结果</returns>
public async Task<bool> SelectX870APartitionAsync(X870ALightingPartition partition)
{
try
{
LogMessage($"X870A选择分区: {partition} (0x{(byte)partition:X2})");
return await _smbusService.WriteCommandAsync(PARTITION_SELECT_CMD, new byte[] { (byte)partition });
}
catch (Exception ex)
{
LogMessage($"X870A选择分区失败: {ex.Message}");
return false;
}
}

/// <summary>
/// 选择MA07/全部其它主板灯带分区
/// </summary>
/// <param name="partition">分区枚举</param>
/// <returns>设置结果</returns>
public async Task<bool> SelectMA07PartitionAsync(MA07LightingPartition partition)
{
try
{
LogMessage($"MA07选择分区: {partition} (0x{(byte)partition:X2})");
return await _smbusService.WriteCommandAsync(PARTITION_SELECT_CMD, new byte[] { (byte)partition });
}
catch (Exception ex)
{
LogMessage($"MA07选择分区失败: {ex.Message}");
return false;
}
}

/// <summary>
/// 根据设备名称选择X870E灯带分区
/// </summary>
/// <param name="deviceName">设备名称 (5V_ARGB_1, 5V_ARGB_2, 5V_ARGB_3, MOS_5VARGB)</param>
/// <returns>设置结果</returns>
public async Task<bool> SelectPartitionByDeviceNameAsync(string deviceName)
{
try
{
LightingPartition partition;
// Matching is exact and case-sensitive. An unknown name is logged and returns false without any
// bus write.
switch (deviceName)
{
case "5V_ARGB_1":
partition = LightingPartition._5V_ARGB_1;
break;
case "5V_ARGB_2":
partition = LightingPartition._5V_ARGB_2;
break;
case "5V_ARGB_3":
partition = LightingPartition._5V_ARGB_3;
break;
case "MOS_5VARGB":
partition = LightingPartition.MOS_5VARGB;
break;
default:
LogMessage($"X870E未知设备名称: {deviceName}");
return false;
}

return await SelectPartitionAsync(partition);
}
catch (Exception ex)
{
LogMessage($"X870E根据设备名称选择分区失败: {ex.Message}");
return false;
}
}

/// <summary>
/// 根据设备名称选择X870A灯带分区
/// </summary>
/// <param name="deviceName">设备名称 (5V_ARGB_1, 5V_ARGB_2, 5V_ARGB_3)</param>
/// <returns>设置结果</returns>
public async Task<bool> SelectX870APartitionByDeviceNameAsync(string deviceName)
{
try
{
X870ALightingPartition partition;
switch (deviceName)
{
case "5V_ARGB_1":
partition = X870ALightingPartition._5V_ARGB_1;
break;
case "5V_ARGB_2":
partition = X870ALightingPartition._5V_ARGB_2;
break;
case "5V_ARGB_3":
partition = X870ALightingPartition._5V_ARGB_3;
break;
default:
LogMessage($"X870A未知设备名称: {deviceName}");
return false;
}

return await SelectX870APartitionAsync(partition);
}
catch (Exception ex)
{
LogMessage($"X870A根据设备名称选择分区失败: {ex.Message}");
return false;
}
}

/// <summary>
/// 根据设备名称选择MA07/全部其它主板灯带分区
/// </summary>
/// <param name="deviceName">设备名称 (5V_ARGB_1, 5V_ARGB_2)</param>
/// <returns>设置结果</returns>
public async Task<bool> SelectMA07PartitionByDeviceNameAsync(string deviceName)
{
try
{
MA07LightingPartition partition;
switch (deviceName)
{
case "5V_ARGB_1":
partition = MA07LightingPartition._5V_ARGB_1;
break;
case "5V_ARGB_2":
partition = MA07LightingPartition._5V_ARGB_2;
break;
default:
LogMessage($"MA07未知设备名称: {deviceName}");
return false;
}

return await SelectMA07PartitionAsync(partition);
}
catch (Exception ex)
{
LogMessage($"MA07根据设备名称选择分区失败: {ex.Message}");
return false;
}
}

/// <summary>
/// 设置X870E神光同步 - 0x09寄存器
/// </summary>
/// <param name="syncDevices">神光同步设备标志</param>
/// <returns>设置结果</returns>
public async Task<bool> SetX870ESyncAsync(X870ESyncDevice syncDevices)
{
try
{
byte syncValue = (byte)syncDevices;
LogMessage($"X870E神光同步: 设备标志=0x{syncValue:X2}");
return await _smbusService.WriteCommandAsync(X870E_SYNC_CMD, new byte[] { syncValue });
}
catch (Exception ex)
{
LogMessage($"X870E神光同步失败: {ex.Message}");
return false;
}
}

/// <summary>
/// 根据选中的设备列表应用X870E神光同步
/// </summary>
/// <param name="selectedDeviceNames">选中的设备名称列表</param>
/// <returns>设置结果</returns>
public async Task<bool> ApplyX870ESyncAsync(IEnumerable<string> selectedDeviceNames)
{
try
{
X870ESyncDevice syncDevices = X870ESyncDevice.None;

// Unknown names are ignored, and duplicates are harmless because of the OR. An empty sequence
// writes 0x00, which syncs no device. Example: {"5V_ARGB_1", "MOS_5VARGB"} gives 0x01 | 0x08 =
// 0x09.
foreach (var deviceName in selectedDeviceNames)
{
switch (deviceName)
{
case "5V_ARGB_1":
syncDevices |= X870ESyncDevice._5V_ARGB_1;
break;
case "5V_ARGB_2":
syncDevices |= X870ESyncDevice._5V_ARGB_2;
break;
case "5V_ARGB_3":
syncDevices |= X870ESyncDevice._5V_ARGB_3;
break;
case "MOS_5VARGB":
syncDevices |= X870ESyncDevice.MOS_5VARGB;
break;
}
}

byte syncValue = (byte)syncDevices;
// selectedDeviceNames is enumerated a second time here, so the argument must be re-enumerable.
LogMessage($"X870E神光同步: 选中设备={string.Join(",", selectedDeviceNames)}, 同步值=0x{syncValue:X2}");
return await _smbusService.WriteCommandAsync(X870E_SYNC_CMD, new byte[] { syncValue });
}
catch (Exception ex)
{
LogMessage($"X870E神光同步失败: {ex.Message}");
return false;
}
}

/// <summary>
/// 设置固定亮灯数 - 只在X870A主板下发送
/// </summary>
/// <param name="ledCount">灯珠数量 (1-255)</param>
/// <returns>设置结果</returns>
public async Task<bool> SetFixedLedCountAsync(byte ledCount)
{
try
{
                // 使用缓存结果，避免重复检测主板类型
                if (_cachedIsX870AMotherboard)
                {
                    // Register 0x27 is written only on boards detected as SAPPHIRE X870A. On every
                    // other board the call sends nothing and reports true, so callers treat the
                    // skip as success.
                    return await _smbusService.WriteCommandAsync(FIXED_LED_CMD, new byte[] { ledCount });
                }
                else
                {
                    // 非X870A主板（包括MA07），固定电流灯珠数命令0x27不应下发
                    return true; 
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

/// <summary>
/// 设置灯光亮度
/// </summary>
/// <param name="level">亮度级别 (0x00-0x0A, 值越大越亮)</param>
/// <returns>设置结果</returns>
public async Task<bool> SetBrightnessAsync(byte level)
{
try
{
LogMessage($"==== LightingEffectController.SetBrightnessAsync 被调用 ====");
// 保留核心亮度日志
LogMessage($"设置亮度寄存器值: 0x{level:X2} (十进制: {level})");
LogMessage($"寄存器地址: 0x{BRIGHTNESS_CMD:X2}");

// level is written as given, with no clamping to 0x00–0x0A.
var result = await _smbusService.WriteCommandAsync(BRIGHTNESS_CMD, new byte[] { level });

LogMessage($"亮度设置结果: {(result ? "成功" : "失败")}");
LogMessage($"==== LightingEffectController.SetBrightnessAsync 结束 ====");

return result;
}
catch (Exception ex)
{
LogMessage($"LightingEffectController.SetBrightnessAsync 异常: {ex.Message}");
return false;
}
}

/// <summary>
/// 开启彩虹灯模式
/// </summary>
/// <returns>设置结果</returns>
public async Task<bool> EnableRainbowModeAsync()
{
try
{
// 先发送彩虹模式命令
await Task.Delay(10);
// The result reflects only the mode write. The LED-count write below is attempted only when the
// mode write succeeds, and its own result is ignored.
var result = await _smbusService.WriteCommandAsync(LIGHT_MODE_CMD, new byte[] { RAINBOW_MODE_CMD });
if (result)
{
// 然后发送固定亮灯数
await SetFixedLedCountAsync(DEFAULT_LED_COUNT);
}
return result;
}
catch (Exception )
{
return false;
}
}

/// <summary>
/// 设置彩虹灯速度
/// </summary>
/// <param name="speed">速度值 (0x00-0x06)</param>
/// <returns>设置结果</returns>
public async Task<bool> SetRainbowSpeedAsync(byte speed)
{
try
{
// Rainbow speed uses register 0x15. Every other mode's speed setter writes the shared register
// 0x1D.
return await _smbusService.WriteCommandAsync(0x15, new byte[] { speed });
}
catch (Exception )
{
return false;
}
}

/// <summary>
/// 开启单色模式
/// </summary>
/// <returns>设置结果</returns>
public async Task<bool> EnableSingleColorModeAsync()
{
try
{
// 先发送自定义模式命令激活自定义模式
await Task.Delay(10);
var result = await _smbusService.WriteCommandAsync(LIGHT_MODE_CMD, new byte[] { CUSTOMIZE_MODE_CMD });
if (result)
{
// 然后发送固定亮灯数
await SetFixedLedCountAsync(DEFAULT_LED_COUNT);
}
return result;
}
catch (Exception)
{
return false;
}
}

/// <summary>
/// 设置单色灯颜色
/// </summary>
/// <param name="r">红色分量 (0x00-0xFF)</param>
/// <param name="g">绿色分量 (0x00-0xFF)</param>
/// <param name="b">蓝色分量 (0x00-0xFF)</param>
/// <returns>设置结果</returns>
public async Task<bool> SetSingleColorAsync(byte r, byte g, byte b)
{
    try
    {
        // 先设置寄存器值，再切换模式
        // 步骤1：设置红色
        var rSuccess = await _smbusService.WriteCommandAsync(0x1A, new byte[] { r });
        
        // 步骤2：设置绿色
        var gSuccess = await _smbusService.WriteCommandAsync(0x1B, new byte[] { g });
        
        // 步骤3：设置蓝色
        var bSuccess = await _smbusService.WriteCommandAsync(0x1C, new byte[] { b });

        if (!rSuccess || !gSuccess || !bSuccess)
        {
            return false;
        }

        // 步骤4：然后切换到自定义模式 (LIGHT_MODE_CMD, CUSTOMIZE_MODE_CMD)
        // 添加短暂延时确保颜色值生效后再切换模式
        await Task.Delay(10);
        
        // The channel registers 0x1A–0x1C are shared by every colour setter in this class. A
        // colour written for one mode stays in effect for the next.
        var modeSuccess = await _smbusService.WriteCommandAsync(LIGHT_MODE_CMD, new byte[] { CUSTOMIZE_MODE_CMD });

        if (modeSuccess)
        {
            // 添加固定亮灯数命令
            await SetFixedLedCountAsync(DEFAULT_LED_COUNT);
        }
        
        return modeSuccess;
    }
    catch (Exception )
    {
        return false;
    }
}

/// <summary>
/// 更新颜色但保持当前效果模式（避免重启效果导致颜色失效）
/// </summary>
/// <param name="r">红色分量 (0x00-0xFF)</param>
/// <param name="g">绿色分量 (0x00-0xFF)</param>
/// <param name="b">蓝色分量 (0x00-0xFF)</param>
/// <param name="currentModeIndex">当前模式索引，用于重新启动效果</param>
/// <returns>设置结果</returns>
public async Task<bool> UpdateColorForEffectModeAsync(byte r, byte g, byte b, int currentModeIndex = -1)
{
    try
    {
        // 步骤1：设置颜色寄存器值
        var rSuccess = await _smbusService.WriteCommandAsync(0x1A, new byte[] { r });
        var gSuccess = await _smbusService.WriteCommandAsync(0x1B, new byte[] { g });
        var bSuccess = await _smbusService.WriteCommandAsync(0x1C, new byte[] { b });

        if (!rSuccess || !gSuccess || !bSuccess)
        {
            return false;
        }

        await Task.Delay(10);

        // 步骤2：如果指定了当前模式，重新启用该效果模式
        if (currentModeIndex >= 0)
        {
            var reEnableResult = await ReEnableModeByIndexAsync(currentModeIndex);
            if (!reEnableResult)
            {
                return false;
            }
        }

        return true;
    }
    catch (Exception)
    {
        return false;
    }
}

/// <summary>
/// 根据模式索引重新启用特定效果模式
/// </summary>
/// <param name="modeIndex">模式索引</param>
/// <returns>设置结果</returns>
private async Task<bool> ReEnableModeByIndexAsync(int modeIndex)
{
    try
    {
        // 添加短暂延时确保颜色值生效
        await Task.Delay(10);
        
        // 根据模式索引重新启用对应的效果模式
        switch (modeIndex)
        {
            case 3: // 呼吸灯模式
                return await _smbusService.WriteCommandAsync(LIGHT_MODE_CMD, new byte[] { BREATH_MODE_CMD });
                
            case 4: // 闪烁灯模式
                return await _smbusService.WriteCommandAsync(LIGHT_MODE_CMD, new byte[] { TWINK_MODE_CMD });
                
            case 5: // 流星灯模式
                return await _smbusService.WriteCommandAsync(LIGHT_MODE_CMD, new byte[] { SHOOTING_STAR_MODE_CMD });
                
            case 6: // 脉动灯模式
                return await _smbusService.WriteCommandAsync(LIGHT_MODE_CMD, new byte[] { PULSATION_MODE_CMD });
                
            case 7: // 极光灯模式
                return await _smbusService.WriteCommandAsync(LIGHT_MODE_CMD, new byte[] { AURORA_MODE_CMD });
                
            default:
                LogMessage($"未知的模式索引: {modeIndex}");
                return false;
        }
    }
    catch (Exception ex)
    {
        LogMessage($"重新启用模式异常: {ex.Message}");
        return false;
    }
}

        /// <summary>
        /// 启用音乐灯模式 (右跑马灯)
        /// </summary>
        /// <param name="enable">是否启用</param>
        /// <returns>设置结果</returns>
        public async Task<bool> EnableMusicModeAsync(bool enable)
        {
            try
            {
                // Passing false writes nothing and still returns true.
                if (enable)
                {
                    return await _smbusService.WriteCommandAsync(LIGHT_MODE_CMD, new byte[] { MUSIC1_MODE_CMD });
                }
                return true;
            }
            catch (Exception )
            {
                return false;
            }
        }

        /// <summary>
        /// 开始呼吸灯效果
        /// </summary>
        /// <param name="cancellationToken">取消令牌</param>
        /// <returns>效果任务</returns>
        public async Task StartBreathingEffectAsync(CancellationToken cancellationToken = default)
        {
            if (_isBreathingActive)
            {
                return;
            }
            // The finally block clears this flag on every exit, including the early return when
            // the mode write fails.
            _isBreathingActive = true;

            try
            {
                // 设置自定义模式
                var modeSuccess = await _smbusService.WriteCommandAsync(LIGHT_MODE_CMD, new byte[] { CUSTOMIZE_MODE_CMD });
                if (!modeSuccess)
                {
                    Console.WriteLine("无法设置单色模式");
                    return;
                }

                // 等待模式切换
                await Task.Delay(50);

                // 初始化取消令牌
                _breathingCts?.Dispose();
                // The previous source is disposed only while no loop is running, because
                // _isBreathingActive blocks re-entry.
                _breathingCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);

                // The returned task completes only when the loop ends: on cancellation or on a
                // failed brightness write. A caller awaiting it waits for that long.
                await Task.Run(async () =>
                {
                    var currentIndex = 0;
                    var isFadingOut = true;

                    while (!_breathingCts.Token.IsCancellationRequested)
                    {
                        var currentBrightness = _breathingBrightnessLevels[currentIndex];

                        // 设置当前亮度
                        if (!await SetBrightnessAsync(currentBrightness))
                            break;

                        // 移动到下一个索引
                        if (isFadingOut)
                        {
                            // The index bounces between the ends of the table. Indices run
                            // 0,1,2,3,4,5,4,3,2,1,0,1,… which gives brightness
                            // 10,8,5,2,5,8,5,2,5,8,10,8,…
                            if (currentIndex < _breathingBrightnessLevels.Length - 1)
                                currentIndex++;
                            else
                            {
                                isFadingOut = false;
                                currentIndex--;
                            }
                        }
                        else
                        {
                            if (currentIndex > 0)
                                currentIndex--;
                            else
                            {
                                isFadingOut = true;
                                currentIndex++;
                            }
                        }

                        // 控制速度
                        await Task.Delay(isFadingOut ? FADE_OUT_INTERVAL : FADE_IN_INTERVAL, _breathingCts.Token);
                    }
                }, _breathingCts.Token);
            }
            catch (OperationCanceledException)
            {
                // 正常取消
            }
            catch (Exception ex)
            {
                Console.WriteLine("呼吸灯效果异常: {0}", ex);
            }
            finally
            {
                _isBreathingActive = false;
            }
        }

        /// <summary>
        /// 停止呼吸灯效果
        /// </summary>
        public async Task StopBreathingEffectAsync()
        {
            if (!_isBreathingActive)
                return;

            // This returns without waiting for the loop to exit. The loop only checks cancellation
            // between writes, so the 50 ms wait lets a brightness write already under way finish
            // before the restore below.
            _breathingCts?.Cancel();

            // 等待平稳过渡
            await Task.Delay(50);

            // 恢复最大亮度
            await _smbusService.WriteCommandAsync(LIGHT_MODE_CMD, new byte[] { CUSTOMIZE_MODE_CMD });
            // 重置为最大亮度
            await SetBrightnessAsync(MAX_BRIGHTNESS);
        }

        /// <summary>
        /// 开启流水灯模式
        /// </summary>
        /// <returns>设置结果</returns>
        public async Task<bool> EnableSerialModeAsync()
        {
            try
            {
                // 先发送流水灯模式命令
                await Task.Delay(10);
                var result = await _smbusService.WriteCommandAsync(LIGHT_MODE_CMD, new byte[] { SERIAL_MODE_CMD });
                return result;
            }
            catch (Exception )
            {
                return false;
            }
        }

        /// <summary>
        /// 设置流水灯速度
        /// </summary>
        /// <param name="speed">速度值 (0x00-0x06)</param>
        /// <returns>设置结果</returns>
        public async Task<bool> SetSerialSpeedAsync(byte speed)
        {
            try
            {
                // The same register 0x1D is used by the serial, breath, music, twink,
                // shooting-star, pulsation and aurora speed setters. The value applies to
                // whichever mode is active.
                return await _smbusService.WriteCommandAsync(0x1D, new byte[] { speed });
            }
            catch (Exception )
            {
                return false;
            }
        }

        /// <summary>
        /// 开启呼吸灯模式
        /// </summary>
        /// <returns>设置结果</returns>
        public async Task<bool> EnableBreathModeAsync()
        {
            try
            {
                // 先发送呼吸灯模式命令
                await Task.Delay(10);
                var result = await _smbusService.WriteCommandAsync(LIGHT_MODE_CMD, new byte[] { BREATH_MODE_CMD });
                if (result)
                {
                    // 然后发送固定亮灯数
                    await SetFixedLedCountAsync(DEFAULT_LED_COUNT);
                }
                return result;
            }
            catch (Exception )
            {
                return false;
            }
        }

        /// <summary>
        /// 设置呼吸灯速度
        /// </summary>
        /// <param name="speed">速度值 (0x00-0x06)</param>
        /// <returns>设置结果</returns>
        public async Task<bool> SetBreathSpeedAsync(byte speed)
        {
            try
            {
                return await _smbusService.WriteCommandAsync(0x1D, new byte[] { speed });
            }
            catch (Exception )
            {
                return false;
            }
        }

        /// <summary>
        /// 设置呼吸灯颜色
        /// </summary>
        /// <param name="r">红色分量 (0x00-0xFF)</param>
        /// <param name="g">绿色分量 (0x00-0xFF)</param>
        /// <param name="b">蓝色分量 (0x00-0xFF)</param>
        /// <returns>设置结果</returns>
        public async Task<bool> SetBreathColorAsync(byte r, byte g, byte b)
        {
            try
            {
                var rSuccess = await _smbusService.WriteCommandAsync(0x1A, new byte[] { r });
                var gSuccess = await _smbusService.WriteCommandAsync(0x1B, new byte[] { g });
                var bSuccess = await _smbusService.WriteCommandAsync(0x1C, new byte[] { b });

                return rSuccess && gSuccess && bSuccess;
            }
            catch (Exception ex)
            {
                LogMessage($"设置呼吸颜色失败: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// 开启音乐灯1模式
        /// </summary>
        /// <returns>设置结果</returns>
        public async Task<bool> EnableMusic1ModeAsync()
        {
            try
            {
                // 先发送音乐灯模式命令
                await Task.Delay(10);
                var result = await _smbusService.WriteCommandAsync(LIGHT_MODE_CMD, new byte[] { MUSIC1_MODE_CMD });
                if (result)
                {
                    // 先设置模式，再设置LED数量
                    await SetFixedLedCountAsync(DEFAULT_LED_COUNT);
                }
                return result;
            }
            catch (Exception )
            {
                return false;
            }
        }

        /// <summary>
        /// 设置音乐灯1速度
        /// </summary>
        /// <param name="speed">速度值 (0x00-0x06)</param>
        /// <returns>设置结果</returns>
        public async Task<bool> SetMusic1SpeedAsync(byte speed)
        {
            try
            {
                return await _smbusService.WriteCommandAsync(0x1D, new byte[] { speed });
            }
            catch (Exception )
            {
                return false;
            }
        }

        /// <summary>
        /// 设置音乐灯速度 (兼容MainWindow.xaml.cs调用)
        /// </summary>
        /// <param name="speed">速度值 (0x00-0x06)</param>
        /// <returns>设置结果</returns>
        public async Task<bool> SetMusicSpeedAsync(byte speed)
        {
            return await SetMusic1SpeedAsync(speed);
        }

        /// <summary>
        /// 开启间隔灯模式
        /// </summary>
        /// <returns>设置结果</returns>
        public async Task<bool> EnableTwinkModeAsync()
        {
            try
            {
                // 先发送闪烁灯模式命令
                await Task.Delay(10);
                var result = await _smbusService.WriteCommandAsync(LIGHT_MODE_CMD, new byte[] { TWINK_MODE_CMD });
                if (result)
                {
                    // 然后发送固定亮灯数
                    await SetFixedLedCountAsync(DEFAULT_LED_COUNT);
                }
                return result;
            }
            catch (Exception )
            {
                return false;
            }
        }

        /// <summary>
        /// 设置间隔灯速度
        /// </summary>
        /// <param name="speed">速度值 (0x00-0x06)</param>
        /// <returns>设置结果</returns>
        public async Task<bool> SetTwinkSpeedAsync(byte speed)
        {
            try
            {
                return await _smbusService.WriteCommandAsync(0x1D, new byte[] { speed });
            }
            catch (Exception )
            {
                return false;
            }
        }

        /// <summary>
        /// 设置闪烁灯颜色
        /// </summary>
        /// <param name="r">红色分量 (0x00-0xFF)</param>
        /// <param name="g">绿色分量 (0x00-0xFF)</param>
        /// <param name="b">蓝色分量 (0x00-0xFF)</param>
        /// <returns>设置结果</returns>
        public async Task<bool> SetTwinkColorAsync(byte r, byte g, byte b)
        {
            try
            {
                var rSuccess = await _smbusService.WriteCommandAsync(0x1A, new byte[] { r });
                var gSuccess = await _smbusService.WriteCommandAsync(0x1B, new byte[] { g });
                var bSuccess = await _smbusService.WriteCommandAsync(0x1C, new byte[] { b });

                return rSuccess && gSuccess && bSuccess;
            }
            catch (Exception ex)
            {
                LogMessage($"设置闪烁颜色失败: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// 开启流星灯模式
        /// </summary>
        /// <returns>设置结果</returns>
        public async Task<bool> EnableShootingStarModeAsync()
        {
            try
            {
                // 先发送流星灯模式命令
                await Task.Delay(10);
                var result = await _smbusService.WriteCommandAsync(LIGHT_MODE_CMD, new byte[] { SHOOTING_STAR_MODE_CMD });
                if (result)
                {
                    // 然后发送固定亮灯数
                    await SetFixedLedCountAsync(DEFAULT_LED_COUNT);
                }
                return result;
            }
            catch (Exception )
            {
                return false;
            }
        }

        /// <summary>
        /// 设置流星灯速度
        /// </summary>
        /// <param name="speed">速度值 (0x00-0x06)</param>
        /// <returns>设置结果</returns>
        public async Task<bool> SetShootingStarSpeedAsync(byte speed)
        {
            try
            {
                return await _smbusService.WriteCommandAsync(0x1D, new byte[] { speed });
            }
            catch (Exception )
            {
                return false;
            }
        }

        /// <summary>
        /// 开启脉动灯模式
        /// </summary>
        /// <returns>设置结果</returns>
        public async Task<bool> EnablePulsationModeAsync()
        {
            try
            {
                // 先发送脉动灯模式命令
                await Task.Delay(10);
                var result = await _smbusService.WriteCommandAsync(LIGHT_MODE_CMD, new byte[] { PULSATION_MODE_CMD });
                if (result)
                {
                    // 然后发送固定亮灯数
                    await SetFixedLedCountAsync(DEFAULT_LED_COUNT);
                }
                return result;
            }
            catch (Exception )
            {
                return false;
            }
        }

        /// <summary>
        /// 设置脉动灯速度
        /// </summary>
        /// <param name="speed">速度值 (0x00-0x06)</param>
        /// <returns>设置结果</returns>
        public async Task<bool> SetPulsationSpeedAsync(byte speed)
        {
            try
            {
                return await _smbusService.WriteCommandAsync(0x1D, new byte[] { speed });
            }
            catch (Exception )
            {
                return false;
            }
        }

        /// <summary>
        /// 开启极光灯模式
        /// </summary>
        /// <returns>设置结果</returns>
        public async Task<bool> EnableAuroraModeAsync()
        {
            try
            {
                // 先发送极光灯模式命令
                await Task.Delay(10);
                var result = await _smbusService.WriteCommandAsync(LIGHT_MODE_CMD, new byte[] { AURORA_MODE_CMD });
                if (result)
                {
                    // 然后发送固定亮灯数
                    await SetFixedLedCountAsync(DEFAULT_LED_COUNT);
                }
                return result;
            }
            catch (Exception )
            {
                return false;
            }
        }

        /// <summary>
        /// 设置极光灯速度
        /// </summary>
        /// <param name="speed">速度值 (0x00-0x06)</param>
        /// <returns>设置结果</returns>
        public async Task<bool> SetAuroraSpeedAsync(byte speed)
        {
            try
            {
                return await _smbusService.WriteCommandAsync(0x1D, new byte[] { speed });
            }
            catch (Exception )
            {
                return false;
            }
        }

        /// <summary>
        /// 设置脉动灯颜色
        /// </summary>
        /// <param name="r">红色分量 (0x00-0xFF)</param>
        /// <param name="g">绿色分量 (0x00-0xFF)</param>
        /// <param name="b">蓝色分量 (0x00-0xFF)</param>
        /// <returns>设置结果</returns>
        public async Task<bool> SetPulsationColorAsync(byte r, byte g, byte b)
        {
            try
            {
                var rSuccess = await _smbusService.WriteCommandAsync(0x1A, new byte[] { r });
                var gSuccess = await _smbusService.WriteCommandAsync(0x1B, new byte[] { g });
                var bSuccess = await _smbusService.WriteCommandAsync(0x1C, new byte[] { b });

                return rSuccess && gSuccess && bSuccess;
            }
            catch (Exception ex)
            {
                LogMessage($"设置脉动颜色失败: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// 设置极光灯颜色
        /// </summary>
        /// <param name="r">红色分量 (0x00-0xFF)</param>
        /// <param name="g">绿色分量 (0x00-0xFF)</param>
        /// <param name="b">蓝色分量 (0x00-0xFF)</param>
        /// <returns>设置结果</returns>
        public async Task<bool> SetAuroraColorAsync(byte r, byte g, byte b)
        {
            try
            {
                var rSuccess = await _smbusService.WriteCommandAsync(0x1A, new byte[] { r });
                var gSuccess = await _smbusService.WriteCommandAsync(0x1B, new byte[] { g });
                var bSuccess = await _smbusService.WriteCommandAsync(0x1C, new byte[] { b });

                return rSuccess && gSuccess && bSuccess;
            }
            catch (Exception ex)
            {
                LogMessage($"设置极光颜色失败: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// 启用关闭模式
        /// </summary>
        /// <returns>是否成功</returns>
        public async Task<bool> EnableCloseModeAsync()
        {
            try
            {
                // 先发送关闭模式命令
                await Task.Delay(10);
                var result = await _smbusService.WriteCommandAsync(LIGHT_MODE_CMD, new byte[] { CLOSE_MODE_CMD });
                if (result)
                {
                    // 发送固定亮灯数
                    await SetFixedLedCountAsync(DEFAULT_LED_COUNT);
                }
                return result;
            }
            catch (Exception ex)
            {
                LogMessage($"启用关闭模式失败: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// 启动智能模式（环境光感应）
        /// </summary>
        public async Task StartSmartModeAsync(CancellationToken cancellationToken = default)
        {
            // Writing the custom mode happens before the previous effect is cancelled. Replacing
            // _effectCts then stops any effect started by this or a sibling Start*EffectAsync.
            await SetCustomMode();
            _effectCts?.Cancel();
            _effectCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            var token = _effectCts.Token;

            // The loop never returns on its own. Cancellation surfaces to the awaiting caller as
            // OperationCanceledException, because this method does not catch it as the breathing
            // effect does.
            await Task.Run(async () =>
            {
                // 预设色温颜色
                var colorPresets = new[]
                {
                    ((byte)255, (byte)165, (byte)0),    // 暖黄
                    ((byte)0, (byte)127, (byte)255),    // 冷蓝
                    ((byte)128, (byte)0, (byte)128)     // 紫色
                };

                while (!token.IsCancellationRequested)
                {
                    // 获取环境光强度
                    var ambientLight = (byte)Math.Clamp(GetAmbientLightLevel() * 0.1, 1, MAX_BRIGHTNESS);

                    // 根据时间选择色温
                    var hour = DateTime.Now.Hour;
                    // Hours 6–17 use index 0, hours 18–23 use index 2, and hours 0–5 use index 1.
                    var colorIndex = hour >= 6 ? (hour < 18 ? 0 :  // 白天暖黄
                                    2) : // 晚上紫色
                                    1; // 凌晨冷蓝

                    var (r, g, b) = colorPresets[colorIndex];

                    // 更新LED
                    await UpdateAllLeds(r, g, b, ambientLight);

                    // 每分钟检测一次环境光并评估色温变化
                    await Task.Delay(60000, token);
                }
            }, _effectCts.Token);
        }

        /// <summary>
        /// 启动闪烁效果
        /// </summary>
        public async Task StartBlinkEffectAsync(byte r, byte g, byte b, int intervalMs, CancellationToken cancellationToken = default)
        {
            await SetCustomMode();
            _effectCts?.Cancel();
            _effectCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            var token = _effectCts.Token;

            await Task.Run(async () =>
            {
                var isOn = true;

                while (!token.IsCancellationRequested)
                {
                    // intervalMs is the length of each on or off half-cycle. A negative value
                    // other than -1 makes Task.Delay throw.
                    await UpdateAllLeds(isOn ? r : (byte)0, isOn ? g : (byte)0, isOn ? b : (byte)0, MAX_BRIGHTNESS);
                    isOn = !isOn;
                    await Task.Delay(intervalMs, token);
                }
            }, _effectCts.Token);
        }

        /// <summary>
        /// 启动流星效果
        /// </summary>
        public async Task StartMeteorEffectAsync(byte r, byte g, byte b, int speedMs, CancellationToken cancellationToken = default)
        {
            await SetCustomMode();
            _effectCts?.Cancel();
            _effectCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            var token = _effectCts.Token;

            await Task.Run(async () =>
            {
                var position = 0;
                const int meteorLength = 5;

                while (!token.IsCancellationRequested)
                {
                    // 设置头部LED高亮
                    await SetSingleLed(position, r, g, b, MAX_BRIGHTNESS);

                    // 设置尾部灯光渐暗
                    for (var i = 1; i <= 3; i++)
                        if (position - i >= 0)
                        {
                            // Trail brightness drops by 2 per step behind the head: 8, 6, 4.
                            var trailBr = (byte)(MAX_BRIGHTNESS - i * 2);
                            await SetSingleLed(position - i, r, g, b, trailBr);
                        }

                    // 擦除尾巴
                    await SetSingleLed((position - meteorLength + 1 + 64) % 64, 0, 0, 0, 0);

                    // 下一个位置（假设有一个环形LED，64个LED）
                    position = (position + 1) % 64;
                    await Task.Delay(speedMs, token);
                }
            }, _effectCts.Token);
        }

        /// <summary>
        /// 启动脉冲光效果
        /// </summary>
        public async Task StartPulseEffectAsync(byte r, byte g, byte b, int intervalMs, CancellationToken cancellationToken = default)
        {
            await SetCustomMode();
            _effectCts?.Cancel();
            _effectCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            var token = _effectCts.Token;

            await Task.Run(async () =>
            {
                // 定义脉冲光的亮度等级
                var brightnessLevels = new[] { 0x03, 0x06, 0x0A, 0x06, 0x03 };

                while (!token.IsCancellationRequested)
                {
                    foreach (var br in brightnessLevels)
                    {
                        await UpdateAllLeds(r, g, b, (byte)br);
                        // Integer division splits the interval over the five levels. For example,
                        // 1000 ms gives 200 ms per level, and an interval below 5 ms gives no
                        // delay.
                        await Task.Delay(intervalMs / brightnessLevels.Length, token);
                    }
                }
            }, _effectCts.Token);
        }

        /// <summary>
        /// 启动极光效果
        /// </summary>
        public async Task StartAuroraEffectAsync(CancellationToken cancellationToken = default)
        {
            await SetCustomMode();
            _effectCts?.Cancel();
            _effectCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            var token = _effectCts.Token;

            await Task.Run(async () =>
            {
                // 极光主题颜色
                var colors = new[]
                {
                    new byte[] { 0x00, 0x7F, 0xFF }, // 光暖蓝
                    new byte[] { 0x4B, 0x00, 0x82 }, // 呼吸瓶色
                    new byte[] { 0x00, 0xFF, 0x7F }  // 春天绿
                };

                while (!token.IsCancellationRequested)
                {
                    // 随机选春两种颜色间的过渡
                    var fromColor = colors[_random.Next(colors.Length)];
                    // fromColor and toColor may be the same entry, in which case the transition
                    // holds one colour for its whole duration.
                    var toColor = colors[_random.Next(colors.Length)];

                    // Each transition is 101 updates about 50 ms apart (5000 / 100), followed by a
                    // 2 s pause.
                    await SmoothTransition(fromColor[0], fromColor[1], fromColor[2],
                                            toColor[0], toColor[1], toColor[2], 5000, token);
                    await Task.Delay(2000, token);
                }
            }, _effectCts.Token);
        }

        #region 辅助方法

        /// <summary>
        /// 设置自定义模式
        /// </summary>
        private async Task SetCustomMode()
        {
            // The write result is ignored. The 50 ms wait gives the mode switch time to take
            // effect before colour writes follow.
            await _smbusService.WriteCommandAsync(LIGHT_MODE_CMD, new byte[] { CUSTOMIZE_MODE_CMD });
            await Task.Delay(50);  // 等待模式切换
        }

        /// <summary>
        /// 更新全部LED
        /// </summary>
        private async Task UpdateAllLeds(byte r, byte g, byte b, byte brightness)
        {
            // 设置颜色
            await _smbusService.WriteCommandAsync(0x1A, new byte[] { r });  // R
            // Write results are ignored. The colour channels are written before brightness on
            // every update.
            await _smbusService.WriteCommandAsync(0x1B, new byte[] { g });  // G
            await _smbusService.WriteCommandAsync(0x1C, new byte[] { b });  // B

            // 设置亮度
            await _smbusService.WriteCommandAsync(BRIGHTNESS_CMD, new byte[] { brightness });
        }

        /// <summary>
        /// 设置单个LED
        /// </summary>
        private async Task SetSingleLed(int position, byte r, byte g, byte b, byte brightness)
        {
            // 计算寄存器地址
            var colorRegister = (byte)(0x20 + position);
            // The colour goes to one register as three bytes in R, G, B order. Brightness goes to
            // a second register offset by 0x10.
            var brRegister = (byte)(0x30 + position);

            // 设置颜色
            await _smbusService.WriteCommandAsync(colorRegister, new byte[] { r, g, b });

            // 设置亮度
            await _smbusService.WriteCommandAsync(brRegister, new byte[] { brightness });
        }

        /// <summary>
        /// 平稳色彩过渡
        /// </summary>
        private async Task SmoothTransition(byte startR, byte startG, byte startB,
                                            byte endR, byte endG, byte endB, int durationMs, CancellationToken token)
        {
            const int steps = 100;
            // Integer division: a duration below 100 ms gives no delay between steps.
            var delay = durationMs / steps;

            for (var i = 0; i <= steps; i++)
            {
                // Cancellation is checked only at the start of each step, and the delay below
                // ignores the token, so stopping can lag by up to one step.
                if (token.IsCancellationRequested)
                    break;

                var ratio = (double)i / steps;

                // 计算当前色彩
                var r = (byte)(startR + (endR - startR) * ratio);
                var g = (byte)(startG + (endG - startG) * ratio);
                var b = (byte)(startB + (endB - startB) * ratio);

                // 更新LED
                await UpdateAllLeds(r, g, b, MAX_BRIGHTNESS);
                await Task.Delay(delay);
            }
        }

        /// <summary>
        /// 获取环境光强度 (0-100)
        /// </summary>
        private double GetAmbientLightLevel()
        {
            // 模拟实现
            return _random.NextDouble() * 100;
        }
        #endregion
    }

    /// <summary>
    /// 进程隐藏配置
    /// </summary>
    public class ProcessHideConfig
    {
        /// <summary>
        /// 是否隐藏窗口
        /// </summary>
        public bool HideWindow { get; set; } = true;

        /// <summary>
        /// 是否隐藏可执行文件名
        /// </summary>
        public bool HideExecutable { get; set; } = true;

        /// <summary>
        /// 是否设置低优先级
        /// </summary>
        public bool SetLowPriority { get; set; } = true;

        /// <summary>
        /// 是否启用监控
        /// </summary>
        public bool EnableMonitoring { get; set; } = true;

        /// <summary>
        /// 监控间隔（毫秒）
        /// </summary>
        public int MonitorInterval { get; set; } = 5000;

        /// <summary>
        /// 是否从任务栏隐藏
        /// </summary>
        public bool HideFromTaskbar { get; set; } = true;

        /// <summary>
        /// 是否禁用窗口交互
        /// </summary>
        public bool DisableWindowInteraction { get; set; } = true;

        /// <summary>
        /// 默认配置（平衡隐藏效果）
        /// </summary>
        public static ProcessHideConfig Default => new ProcessHideConfig();

        /// <summary>
        /// 强力隐藏配置（最大化隐藏效果）
        /// </summary>
        public static ProcessHideConfig FullHide => new ProcessHideConfig
        {
            HideWindow = true,
            HideExecutable = true,
            SetLowPriority = true,
            EnableMonitoring = true,
            MonitorInterval = 3000,
            HideFromTaskbar = true,
            DisableWindowInteraction = true
        };

        /// <summary>
        /// 最小化隐藏配置（仅隐藏窗口，保持功能正常）
        /// </summary>
        public static ProcessHideConfig MinimalHide => new ProcessHideConfig
        {
            HideWindow = true,
            HideExecutable = false,
            SetLowPriority = false,
            EnableMonitoring = false,
            MonitorInterval = 5000,
            HideFromTaskbar = true,
            DisableWindowInteraction = false
        };
    }
}
