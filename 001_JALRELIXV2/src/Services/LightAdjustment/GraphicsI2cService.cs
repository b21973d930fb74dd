/*
 * Wraps a native GraphicsI2cController library that reads and writes bytes at an offset on a
 * graphics card's I2C-attached storage. Its integer status codes become null or false results plus
 * log entries. Initialize must succeed before Read or Write do anything: it sets the shared
 * _isInitialized flag, which both methods check first and which Dispose clears after the native
 * cleanup. Read and Write accept 1 to 256 bytes, and the async variants run the same synchronous
 * calls on the thread pool.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace JALRELIX.V2.Services.LightAdjustment
{
    /// <summary>
    /// 显卡I2C读写服务（调用GraphicsI2cController.dll）
    /// 用于读写显卡RGB控制器的EEPROM
    /// </summary>
    public class GraphicsI2cService : IDisposable
    {
        /// <summary>
        /// The runtime resolves this library at the first P/Invoke call, so a missing library
        /// surfaces as an exception inside the try blocks below and is logged rather than thrown.
        /// </summary>
        private const string DLL_NAME = "GraphicsI2cController.dll";
        private bool _disposed = false;
        /// <summary>
        /// Set only after the native initializer returns success, and reset after cleanup; it gates
        /// Read, Write and whether Dispose calls the native cleanup.
        /// </summary>
        private bool _isInitialized = false;

        #region DLL导入

        [DllImport(DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
        private static extern int GraphicsI2c_Initialize();

        [DllImport(DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
        private static extern void GraphicsI2c_Cleanup();

        /// <summary>
        /// The caller allocates outData with at least dataSize bytes; [Out] marshals the native
        /// writes back into that managed array.
        /// </summary>
        [DllImport(DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
        private static extern int GraphicsI2c_Read(byte offset, int dataSize, [Out] byte[] outData);

        [DllImport(DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
        private static extern int GraphicsI2c_Write(byte offset, int dataSize, [In] byte[] inData);

        #endregion

        #region 错误码常量

        /// <summary>
        /// Results are compared only against I2C_SUCCESS; any other return is reported as its raw
        /// number in the log message.
        /// </summary>
        private const int I2C_SUCCESS = 0;
        private const int I2C_ERROR_INIT_FAILED = -1;
        private const int I2C_ERROR_NO_GPU = -2;
        private const int I2C_ERROR_READ_FAILED = -3;
        private const int I2C_ERROR_WRITE_FAILED = -4;
        private const int I2C_ERROR_INVALID_PARAMETER = -5;

        #endregion

        #region 公共方法

        /// <summary>
        /// 初始化I2C服务
        /// </summary>
        /// <returns>成功返回true，失败返回false</returns>
        public bool Initialize()
        {
            // Repeated calls return true without re-running the native initializer.
            if (_isInitialized)
            {
                return true;
            }

            try
            {
                int result = GraphicsI2c_Initialize();
                if (result == I2C_SUCCESS)
                {
                    _isInitialized = true;
                    return true;
                }
                else
                {
                    LogService.Error($"GraphicsI2c初始化失败，错误码: {result}");
                    return false;
                }
            }
            catch (Exception ex)
            {
                LogService.Error($"GraphicsI2c初始化异常: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// 读取显卡EEPROM数据
        /// </summary>
        /// <param name="offset">读取偏移地址</param>
        /// <param name="dataSize">读取数据大小</param>
        /// <returns>读取成功返回byte[]，失败返回null</returns>
        public byte[] Read(byte offset, int dataSize)
        {
            if (!_isInitialized)
            {
                LogService.Error("GraphicsI2c服务未初始化");
                return null;
            }

            // Accepted sizes are 1 to 256; for example, dataSize 0 or 300 is logged and yields
            // null before any native call.
            if (dataSize <= 0 || dataSize > 256)
            {
                LogService.Error($"GraphicsI2c读取参数无效: dataSize={dataSize}");
                return null;
            }

            try
            {
                byte[] outData = new byte[dataSize];
                int result = GraphicsI2c_Read(offset, dataSize, outData);
                if (result == I2C_SUCCESS)
                {
                    return outData;
                }
                else
                {
                    LogService.Error($"GraphicsI2c读取失败，错误码: {result}, offset=0x{offset:X2}, size={dataSize}");
                    return null;
                }
            }
            catch (Exception ex)
            {
                LogService.Error($"GraphicsI2c读取异常: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// 异步读取显卡EEPROM数据
        /// </summary>
        /// <param name="offset">读取偏移地址</param>
        /// <param name="dataSize">读取数据大小</param>
        /// <returns>读取成功返回byte[]，失败返回null</returns>
        public async Task<byte[]> ReadAsync(byte offset, int dataSize)
        {
            // The native read blocks, so it runs on a pool thread; the result, including null on
            // failure, passes through unchanged.
            return await Task.Run(() => Read(offset, dataSize));
        }

        /// <summary>
        /// 写入显卡EEPROM数据
        /// </summary>
        /// <param name="offset">写入偏移地址</param>
        /// <param name="data">要写入的数据</param>
        /// <returns>成功返回true，失败返回false</returns>
        public bool Write(byte offset, byte[] data)
        {
            if (!_isInitialized)
            {
                LogService.Error("GraphicsI2c服务未初始化");
                return false;
            }

            if (data == null || data.Length == 0 || data.Length > 256)
            {
                LogService.Error($"GraphicsI2c写入参数无效: data长度={data?.Length ?? 0}");
                return false;
            }

            try
            {
                // The size sent is the full array length, so the whole array is written starting
                // at offset.
                int result = GraphicsI2c_Write(offset, data.Length, data);
                if (result == I2C_SUCCESS)
                {
                    return true;
                }
                else
                {
                    LogService.Error($"GraphicsI2c写入失败，错误码: {result}, offset=0x{offset:X2}, size={data.Length}");
                    return false;
                }
            }
            catch (Exception ex)
            {
                LogService.Error($"GraphicsI2c写入异常: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// 写入单字节数据
        /// </summary>
        /// <param name="offset">写入偏移地址</param>
        /// <param name="value">要写入的值</param>
        /// <returns>成功返回true，失败返回false</returns>
        public bool WriteByte(byte offset, byte value)
        {
            // Goes through Write, so the same initialization and length checks apply.
            return Write(offset, new byte[] { value });
        }

        /// <summary>
        /// 异步写入显卡EEPROM数据
        /// </summary>
        /// <param name="offset">写入偏移地址</param>
        /// <param name="data">要写入的数据</param>
        /// <returns>成功返回true，失败返回false</returns>
        public async Task<bool> WriteAsync(byte offset, byte[] data)
        {
            // Same pool-thread pattern as ReadAsync; the data array is captured by reference, so
            // changes made to it before the task runs are what gets written.
            return await Task.Run(() => Write(offset, data));
        }

        #endregion

        #region IDisposable实现

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Standard dispose pattern: disposing is true from Dispose and false from the finalizer,
        /// and _disposed makes repeated calls do nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                if (disposing)
                {
                    if (_isInitialized)
                    {
                        try
                        {
                            // If cleanup throws, _isInitialized stays true but _disposed is still
                            // set, so cleanup is not retried.
                            GraphicsI2c_Cleanup();
                            _isInitialized = false;
                        }
                        catch (Exception ex)
                        {
                            LogService.Error($"GraphicsI2c清理异常: {ex.Message}");
                        }
                    }
                }
                _disposed = true;
            }
        }

        /// <summary>
        /// Passes false, so a service that is never disposed does not call the native cleanup from
        /// the finalizer thread.
        /// </summary>
        ~GraphicsI2cService()
        {
            Dispose(false);
        }

        #endregion
    }
}
