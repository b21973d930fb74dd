/*
 * Gives raw byte-level access to the same SMBus controller, port and slave address as the lighting
 * service, with no lighting logic. Initialize opens the native device file once. ReadDataAsync
 * requires that and copies bytes out of an unmanaged buffer, while WriteCommandAsync copies the
 * caller's bytes into one and passes the native result straight back. Both run the blocking native
 * call on the thread pool. NativeMethods holds the four TRIXXMLIB.dll imports that both services
 * call.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using static JALRELIX.V2.Services.LightAdjustment.NativeMethods;

namespace JALRELIX.V2.Services.LightAdjustment;

/// <summary>
/// Closes the native device file once, either through Dispose() or from the finalizer.
/// </summary>
public class AmdSmbusService : IDisposable
{
    // 常量定义
    private const int SMBUS_AMD = 1;      // AMD SMBus控制器标识
    private const int SMBUS_PORT = 0xB00; // SMBus通信端口
    private const int MCU_SLAVE_ADDR = 41; // MCU从设备地址

    private bool _disposedValue;
    private bool _isInitialized = false;

    #region 公共方法

    /// <summary>
    /// 初始化设备连接
    /// </summary>
    /// <returns>初始化是否成功</returns>
    public bool Initialize()
    {
        // Repeat calls return true without calling the native open again.
        if (_isInitialized)
            return true;

        try
        {
            // Any exception from the native open gives false and leaves the flag unset, so
            // Initialize can be retried.
            OpenDeviceFile();
            _isInitialized = true;
            return true;
        }
        catch (Exception ex)
        {
            Console.WriteLine("Device initialization failed");
            return false;
        }
    }

    /// <summary>
    /// Called from the async ReadDataAsync, so its exception comes back through the returned task.
    /// </summary>
    private void EnsureInitialized()
    {
        if (!_isInitialized)
            throw new InvalidOperationException("Service must be initialized before use");
    }

    /// <summary>
    /// 异步读取数据
    /// </summary>
    /// <param name="command">命令码</param>
    /// <param name="length">数据长度</param>
    /// <returns>读取到的数据，失败时返回null</returns>
    public async Task<byte[]?> ReadDataAsync(int command, int length)
    {
        EnsureInitialized();

        return await Task.Run(() =>
        {
            IntPtr buffer = IntPtr.Zero;
            try
            {
                // The caller owns this buffer: it is sized to length, filled by the native read
                // and freed in the finally on every path.
                buffer = Marshal.AllocHGlobal(length);
                var success = NativeMethods.SmbusReadByte(SMBUS_AMD, SMBUS_PORT, MCU_SLAVE_ADDR, command, buffer, length);

                if (!success)
                {
                    Console.WriteLine($"Read operation failed (Command: 0x{command:X2})");
                    return null;
                }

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
    /// 异步写入命令
    /// </summary>
    /// <param name="command">命令码</param>
    /// <param name="data">要写入的数据</param>
    /// <returns>是否写入成功</returns>
    public async Task<bool> WriteCommandAsync(int command, byte[] data)
    {
        // There is no initialization check and no catch here. A false from the native call is
        // returned as is, and exceptions such as one from a null data array fault the returned
        // task.
        return await Task.Run(() =>
        {
            IntPtr buffer = IntPtr.Zero;
            try
            {
                buffer = Marshal.AllocHGlobal(data.Length);
                Marshal.Copy(data, 0, buffer, data.Length);

                return SmbusWriteByte(SMBUS_AMD, SMBUS_PORT, MCU_SLAVE_ADDR, command, buffer, data.Length);
            }
            finally
            {
                if (buffer != IntPtr.Zero)
                    Marshal.FreeHGlobal(buffer);
            }
        });
    }

    #endregion

    /// <summary>
    /// With no managed resources to release, both the Dispose() and finalizer paths do the same
    /// thing: close the device file if Initialize had succeeded.
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
        if (!_disposedValue)
        {
            // 确保关闭设备文件
            try
            {
                if (_isInitialized)
                {
                    CloseDeviceFile();
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Device close failed");
            }

            _disposedValue = true;
        }
    }

    ~AmdSmbusService()
    {
        Dispose(false);
    }

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }
}

/// <summary>
/// TRIXXMLIB.dll 的 SMBus 导入（AmdSmbusService 与 AmdSmbusLightingService 共用）
/// </summary>
internal static class NativeMethods
{
    #region Native方法声明

    /// <summary>
    /// Winapi means stdcall on 32-bit Windows and the platform default elsewhere. The bool results
    /// of the read and write imports are marshalled as 4-byte Win32 BOOL values by default.
    /// </summary>
    [DllImport("TRIXXMLIB.dll", CallingConvention = CallingConvention.Winapi, EntryPoint = "OpenDeviceFile")]
    internal static extern void OpenDeviceFile();

    [DllImport("TRIXXMLIB.dll", CallingConvention = CallingConvention.Winapi, EntryPoint = "CloseDeviceFile")]
    internal static extern void CloseDeviceFile();

    /// <summary>
    /// The caller passes an unmanaged buffer of length bytes. Both services allocate it before this
    /// call and free it afterwards.
    /// </summary>
    [DllImport("TRIXXMLIB.dll", CallingConvention = CallingConvention.Winapi, EntryPoint = "SmbusReadByte")]
    internal static extern bool SmbusReadByte(int controllerType, int smbusPort, int slaveAddress,
        int command, IntPtr buffer, int length);

    [DllImport("TRIXXMLIB.dll", CallingConvention = CallingConvention.Winapi, EntryPoint = "SmbusWriteByte")]
    internal static extern bool SmbusWriteByte(int controllerType, int smbusPort, int slaveAddress,
        int command, IntPtr buffer, int length);

    #endregion
}
