/*
 * Drives an LED controller through a native SMBus library, sending every read and write to one
 * fixed controller type, port and slave address on a thread-pool thread so callers can await it.
 * Initialize must succeed first, or ReadDataAsync and WriteDataAsync fault their task. The mode,
 * brightness, music and breathing methods all reduce to WriteDataAsync sending a one-byte payload
 * under a command code. Music mode records what the first active playback device plays and turns
 * each audio buffer into a 0–100 level for the device. The breathing effect is a cancellable loop
 * stepping through a brightness table, and Dispose cancels it, stops capture and closes the native
 * device file.
 */
using NAudio.CoreAudioApi;
using NAudio.Wave;
using Prism.Events;
using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace JALRELIX.V2.Services.LightAdjustment;

/// <summary>
/// AMD SMBus 通信类，提供设备通信和灯光控制的核心功能。
///     - 实现了 RGB 灯光效果、呼吸灯效果、音乐律动等功能；
///     - 通过 SMBus 协议与 AMD 主板芯片组通信；
///     - 支持异步操作，确保 UI 响应性。
/// </summary>
public class AmdSmbusLightingService
{
    /// <summary>
    /// SMBus 相关常量
    /// </summary>
    private const int SMBUS_AMD = 1;           // AMD SMBus 控制器标识
    private const int SMBUS_PORT = 0xB00;      // SMBus 端口地址
    private const int MCU_SLAVE_ADDR = 41;     // MCU 从设备地址

    /// <summary>
    /// 控制命令常量（对应硬件命令）
    /// </summary>
    private const byte FIXED_LED_CMD = 39;     // 固定 LED 灯数量控制 (0x27)
    private const byte BRIGHTNESS_CMD = 62;    // 亮度控制 (0x3E)
    private const byte LIGHT_MODE_CMD = 16;    // 灯光模式控制 (0x10)
    private const byte RAINBOW_MODE_CMD = 0;   // 彩虹模式值
    private const byte CUSTOMIZE_MODE_CMD = 6; // 自定义模式值
    private const byte DEFAULT_LED_COUNT = 16; // 默认灯数

    /// <summary>
    /// 事件聚合器(用于发布订阅模式)
    /// </summary>
    private readonly IEventAggregator _eventAggregator;

    /// <summary>
    /// 设备访问锁
    /// </summary>
    private readonly object _deviceLock = new object();

    /// <summary>
    /// Lets Dispose(bool) run its cleanup only once.
    /// </summary>
    private bool _disposedValue;               // 资源释放标志
    /// <summary>
    /// Set only by a successful Initialize. EnsureInitialized, EnableMusicModeAsync,
    /// StartBreathingEffectAsync and Dispose all read it.
    /// </summary>
    private bool _isInitialized = false;       // 初始化状态标志

    // ================= 呼吸灯相关 =================
    private CancellationTokenSource _breathingCts; // 呼吸灯控制令牌源
    /// <summary>
    /// Set at the start of StartBreathingEffectAsync and cleared in its finally, so it is true for
    /// exactly as long as that call's task is running. StopBreathingEffectAsync reads it to do
    /// nothing when no loop runs.
    /// </summary>
    private bool _isBreathingActive;               // 呼吸灯激活状态

    // 呼吸灯亮度等级(0-10)
    private readonly byte[] _breathingBrightnessLevels =
    {
        10,
        8,
        5,
        2,
        5,
        8,
    };

    /// <summary>
    /// 呼吸灯是否处于激活状态
    /// </summary>
    public bool IsBreathingActive => _isBreathingActive;

    /// <summary>
    /// 音频捕获设备(用于音乐律动效果)
    /// </summary>
    private readonly MMDeviceEnumerator _deviceEnumerator = new();

    /// <summary>
    /// Created by StartAudioCapture and disposed by StopAudioCapture.
    /// </summary>
    private WasapiLoopbackCapture? _audioCapture;  // 音频捕获实例
    private bool _musicModeEnabled;               // 音乐模式开启状态

    /// <summary>
    /// 初始化设备连接
    /// </summary>
    /// <returns>初始化是否成功</returns>
    public bool Initialize()
    {
        // Repeat calls return true without opening the native device again.
        if (_isInitialized) return true;

        // Any exception from the native open, including a missing DLL, gives false and leaves the
        // flag unset, so a later call tries again.
        try
        {
            NativeMethods.OpenDeviceFile();
            _isInitialized = true;
            return true;
        }
        catch (Exception)
        {
            Console.WriteLine("Device initialization failed");
            return false;
        }
    }

    /// <summary>
    /// 异步读取设备数据
    /// </summary>
    /// <param name="command">SMBus命令码</param>
    /// <param name="length">读取数据长度</param>
    /// <returns>读取到的字节数组</returns>
    public async Task<byte[]?> ReadDataAsync(int command, int length)
    {
        // Because the method is async, the InvalidOperationException for an uninitialized service
        // comes back through the returned task, not as a direct throw.
        EnsureInitialized();

        return await Task.Run(() =>
        {
            IntPtr buffer = IntPtr.Zero;
            try
            {
                // The native read fills this unmanaged block of length bytes, and the finally
                // frees it on every path.
                buffer = Marshal.AllocHGlobal(length);
                var success = NativeMethods.SmbusReadByte(
                    SMBUS_AMD, SMBUS_PORT, MCU_SLAVE_ADDR, command, buffer, length);

                if (!success)
                {
                    Console.WriteLine($"Read operation failed (Command: 0x{command:X2})");
                    return null;
                }

                // The bytes are copied into a managed array because the unmanaged buffer is freed
                // before the caller sees the result.
                var data = new byte[length];
                Marshal.Copy(buffer, data, 0, length);
                return data;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Read operation error (Command: 0x{command:X2})", ex);
                return null;
            }
            finally
            {
                if (buffer != IntPtr.Zero)
                    Marshal.FreeHGlobal(buffer);
            }
        });
    }

    /// <summary>
    /// 异步写入设备数据
    /// </summary>
    /// <param name="command">SMBus命令码</param>
    /// <param name="data">写入的数据</param>
    /// <returns>写入是否成功</returns>
    public async Task<bool> WriteDataAsync(int command, byte[] data)
    {
        EnsureInitialized();

        return await Task.Run(() =>
        {
            IntPtr buffer = IntPtr.Zero;
            try
            {
                // A null or empty array throws here, and the catch below turns that into false, so
                // callers see false rather than an exception.
                if (data == null || data.Length == 0)
                    throw new ArgumentException("Data cannot be null or empty");

                buffer = Marshal.AllocHGlobal(data.Length);
                Marshal.Copy(data, 0, buffer, data.Length);

                var success = NativeMethods.SmbusWriteByte(
                    SMBUS_AMD, SMBUS_PORT, MCU_SLAVE_ADDR, command, buffer, data.Length);

                if (!success)
                {
                    Console.WriteLine($"Write operation failed (Command: 0x{command:X2})");
                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Write operation error (Command: 0x{command:X2})", ex);
                return false;
            }
            finally
            {
                if (buffer != IntPtr.Zero)
                    Marshal.FreeHGlobal(buffer);
            }
        });
    }

    /// <summary>
    /// 设置固定LED灯数量
    /// </summary>
    /// <param name="ledCount">灯数量(0-255)</param>
    /// <returns>操作是否成功</returns>
    public async Task<bool> SetFixedLedCountAsync(byte ledCount)
    {
        try
        {
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// 设置灯光亮度
    /// </summary>
    /// <param name="level">亮度等级(0-100)</param>
    /// <returns>操作是否成功</returns>
    public async Task<bool> SetBrightnessAsync(byte level)
    {
        try
        {
            // Sends one byte under command 62. The breathing loop passes table values from 2 to
            // 10, and StopBreathingEffectAsync passes 10.
            return await WriteDataAsync(BRIGHTNESS_CMD, new[] { level });
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// 启用彩虹灯光模式
    /// </summary>
    /// <returns>操作是否成功</returns>
    public async Task<bool> EnableRainbowModeAsync()
    {
        try
        {
            var result = await WriteDataAsync(LIGHT_MODE_CMD, new byte[] { RAINBOW_MODE_CMD });
            if (result)
            {
                // Only the mode write decides the returned value, because the result of this call
                // is discarded.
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
    /// 启用单色灯光模式
    /// </summary>
    /// <returns>操作是否成功</returns>
    public async Task<bool> EnableSingleColorModeAsync()
    {
        try
        {
            // Writes mode byte 6, the same mode that the breathing effect sets before it changes
            // brightness.
            var result = await WriteDataAsync(LIGHT_MODE_CMD, new[] { CUSTOMIZE_MODE_CMD });
            if (result)
            {
                await SetFixedLedCountAsync(DEFAULT_LED_COUNT);
            }
            return result;
        }
        catch (Exception)
        {
            return false;
        }
    }

    public async Task<bool> EnableMusicModeAsync(bool enable)
    {
        try
        {
            // Unlike the read and write methods, this returns false instead of throwing when the
            // service is not initialized.
            if (!_isInitialized)
            {
                return false;
            }

            // To enable, it writes mode byte 5, then byte 0x32 under command code MCU_SLAVE_ADDR
            // (41), then starts capture. A failed write stops the sequence before capture begins,
            // and && skips both writes when enable is false.
            if (enable && !await WriteDataAsync(LIGHT_MODE_CMD, new byte[] { 5 }))
            {
                return false;
            }

            if (enable && !await WriteDataAsync(MCU_SLAVE_ADDR, new[] { (byte)0x32 }))
            {
                return false;
            }

            if (enable)
            {
                return StartAudioCapture();
            }
            else
            {
                // Disabling only stops capture and writes no mode byte, so the controller keeps
                // its current mode.
                StopAudioCapture();
            }

            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// 启动音频捕获
    /// </summary>
    /// <returns>是否成功启动音频捕获</returns>
    private bool StartAudioCapture()
    {
        try
        {
            // Loopback capture records what an output device plays. It uses the first active
            // render endpoint and returns false if there is none.
            var devices = _deviceEnumerator.EnumerateAudioEndPoints(DataFlow.Render, DeviceState.Active);
            if (devices.Count == 0)
            {
                return false;
            }

            // Any existing capture is stopped first, so enabling twice does not leave two captures
            // feeding the device.
            StopAudioCapture();
            // The format is forced to 32-bit float stereo at 44.1 kHz, which OnAudioDataReceived
            // relies on when it reads the bytes as 4-byte floats.
            _audioCapture = new WasapiLoopbackCapture(devices[0])
            {
                ShareMode = AudioClientShareMode.Shared,
                WaveFormat = WaveFormat.CreateIeeeFloatWaveFormat(44100, 2)
            };

            _audioCapture.DataAvailable += OnAudioDataReceived;
            _audioCapture.StartRecording();
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// 处理接收到的音频数据
    /// </summary>
    /// <param name="sender">事件发送者</param>
    /// <param name="e">音频数据事件参数</param>
    private void OnAudioDataReceived(object? sender, WaveInEventArgs e)
    {
        // Runs on the capture callback for each buffer. The device write is started but not
        // awaited, so each buffer launches its own SMBus write and its result is ignored.
        try
        {
            // Both channels stay interleaved in one float array. A trailing partial float (a
            // BytesRecorded that is not a multiple of 4) is left out.
            var samples = new float[e.BytesRecorded / 4];
            Buffer.BlockCopy(e.Buffer, 0, samples, 0, e.BytesRecorded);

            // 计算音频能量
            var energy = 0.0;
            // The level is the RMS of the samples times 200, clamped to 0–100. For example, RMS
            // 0.25 gives 50, RMS 0.5 or more gives 100, and silence gives 0.
            foreach (var sample in samples)
            {
                energy += sample * sample;
            }

            // 将能量值转换为 0-100 的范围
            var value = (byte)Math.Clamp(Math.Sqrt(energy / samples.Length) * 200, 0, 100);

            // 发送数据到设备
            _ = WriteDataAsync(MCU_SLAVE_ADDR, new[] { value });
        }
        catch (Exception)
        {
            // 忽略处理错误
        }
    }

    /// <summary>
    /// 停止音频捕获
    /// </summary>
    private void StopAudioCapture()
    {
        try
        {
            // StopRecording is called only while capturing, but Dispose runs whenever a capture
            // object exists.
            if (_audioCapture?.CaptureState == CaptureState.Capturing)
            {
                _audioCapture?.StopRecording();
            }
            _audioCapture?.Dispose();
        }
        catch (Exception)
        {
            // 忽略清理错误
        }
    }

    /// <summary>
    /// 启动呼吸灯效果
    /// </summary>
    /// <param name="cancellationToken">取消令牌</param>
    /// <returns>启动操作任务</returns>
    public async Task StartBreathingEffectAsync(CancellationToken cancellationToken = default)
    {
        // Throws instead of returning false, unlike EnableMusicModeAsync.
        if (!_isInitialized) throw new InvalidOperationException("硬件未初始化");
        // A second call while the loop runs returns at once, and the flag is set before any await
        // so a call that follows returns too.
        if (_isBreathingActive) return;
        _isBreathingActive = true;

        try
        {
            // 设置单色模式
            if (!await WriteDataAsync(LIGHT_MODE_CMD, new[] { CUSTOMIZE_MODE_CMD }))
            {
                Console.WriteLine("无法设置单色模式");
                return;
            }

            // Leaves a 50 ms gap between the mode write and the first brightness write.
            await Task.Delay(50);

            // The new source is linked to the caller's token, so either the caller's cancellation
            // or StopBreathingEffectAsync ends the loop.
            _breathingCts?.Dispose();
            _breathingCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);

            // This await is why the task returned by the method completes only when the loop ends,
            // whether by cancellation, a failed brightness write or an exception.
            await Task.Run(async () =>
            {
                var currentIndex = 0;
                var isFadingOut = true;

                while (!_breathingCts.Token.IsCancellationRequested)
                {
                    // The index walks back and forth over the table, giving levels 10, 8, 5, 2, 5,
                    // 8, then 5, 2, 5, 8, 10, then forward again.
                    var level = _breathingBrightnessLevels[currentIndex];

                    if (!await SetBrightnessAsync(level))
                    {
                        // A failed brightness write ends the effect, and the finally then clears
                        // the active flag.
                        break;
                    }

                    // 更新索引位置
                    if (isFadingOut)
                    {
                        if (currentIndex < _breathingBrightnessLevels.Length - 1)
                            currentIndex++;
                        else
                        {
                            // At the last index the walk turns back to index 4, and at index 0 it
                            // turns forward to index 1. The delay chosen after this update is 200
                            // ms while moving forward and 100 ms while moving back.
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

                    // 控制亮度变化速度
                    await Task.Delay(isFadingOut ? FADE_OUT_INTERVAL : FADE_IN_INTERVAL,
                                   _breathingCts.Token);
                }
            }, _breathingCts.Token);

        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            Console.WriteLine("呼吸灯效果异常: {0}", ex);
        }
        finally
        {
            // Runs on every exit path, including cancellation and an early mode-write failure.
            _isBreathingActive = false;
        }
    }

    /// <summary>
    /// 停止呼吸灯效果
    /// </summary>
    /// <returns>停止操作任务</returns>
    public async Task StopBreathingEffectAsync()
    {
        // Does nothing when no breathing loop is running.
        if (!_isBreathingActive) return;

        _breathingCts?.Cancel();
        // This is a fixed pause, not a wait on the loop's task. After it, mode 6 and brightness
        // MAX_BRIGHTNESS leave a steady full-level single colour.
        await Task.Delay(50); // 等待资源释放
        await WriteDataAsync(LIGHT_MODE_CMD, new[] { CUSTOMIZE_MODE_CMD });
        await SetBrightnessAsync(MAX_BRIGHTNESS);
    }

    /// <summary>
    /// 确保设备已初始化
    /// </summary>
    /// <exception cref="InvalidOperationException"></exception>
    private void EnsureInitialized()
    {
        if (!_isInitialized)
            throw new InvalidOperationException("Service must be initialized before use");
    }

    /// <summary>
    /// The cancel runs on every call, even after disposal. Audio capture is stopped only when
    /// disposing is true, and the device file is closed on both paths if Initialize had succeeded.
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
        _breathingCts?.Cancel();

        if (!_disposedValue)
        {
            if (disposing)
            {
                StopAudioCapture();
            }

            try
            {
                if (_isInitialized)
                {
                    NativeMethods.CloseDeviceFile();
                }
            }
            catch (Exception)
            {
                Console.WriteLine("Device close failed");
            }

            _disposedValue = true;
        }
    }

    /// <summary>
    /// Cleanup from the finalizer closes the device file but leaves the audio capture alone.
    /// </summary>
    ~AmdSmbusLightingService()
    {
        Dispose(false);
    }

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }


    /// <summary>
    /// Matches the highest value in the breathing table and is the level StopBreathingEffectAsync
    /// restores.
    /// </summary>
    private const byte MAX_BRIGHTNESS = 10;       // 最大亮度值
    /// <summary>
    /// The loop picks this delay while its index moves forward through the table, and
    /// FADE_IN_INTERVAL while the index moves back.
    /// </summary>
    private const int FADE_OUT_INTERVAL = 200;    // 渐暗间隔(ms)
    private const int FADE_IN_INTERVAL = 100;     // 渐亮间隔(ms)
}
