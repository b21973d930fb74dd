/*
 * Keeps one shared HardwareMonitorService per process behind a lazily created singleton and hands
 * it out with a reference count. Callers get the service through GetService or GetServiceAsync.
 * Each of these creates the service on first use and increments the count. Every successful get
 * must be paired with one ReleaseService, and the last release disposes the service so the next
 * get builds a fresh one. ReinitializeServiceAsync waits for the count to reach zero, disposes an
 * idle service and pauses, while its _isInitializing flag makes GetServiceAsync poll until it
 * finishes. Dispose shuts the manager down for good, after which both getters throw
 * ObjectDisposedException.
 */
using System;
using System.Threading.Tasks;

namespace JALRELIX.V2.Services
{
    /// <summary>
    /// 硬件监控服务单例管理器
    /// 确保整个应用程序只创建一个HardwareMonitorService实例
    /// 避免多实例导致的资源冲突和性能问题
    /// </summary>
    public sealed class HardwareMonitorServiceManager : IDisposable
    {
        /// <summary>
        /// Created on first access to Instance and never replaced, so after Dispose the Instance
        /// property keeps returning a manager whose getters throw.
        /// </summary>
        private static HardwareMonitorServiceManager _instance;
        /// <summary>
        /// Guards the one-time creation in Instance and the service, count and disposed state in
        /// every method that locks it.
        /// </summary>
        private static readonly object _lock = new object();
        private HardwareMonitorService _monitorService;
        /// <summary>
        /// Number of gets not yet matched by ReleaseService; the service is disposed when it falls
        /// back to 0.
        /// </summary>
        private int _referenceCount;
        private bool _isDisposed;
        /// <summary>
        /// True while ReinitializeServiceAsync runs; GetServiceAsync polls every 100 ms until it
        /// clears, and IsServiceInitialized reports false meanwhile.
        /// </summary>
        private bool _isInitializing;

        /// <summary>
        /// 获取单例实例
        /// </summary>
        public static HardwareMonitorServiceManager Instance
        {
            get
            {
                // Double-checked creation: the unlocked test skips the lock once the instance
                // exists, and the retest inside the lock stops two threads that both saw null from
                // creating two managers.
                if (_instance == null)
                {
                    lock (_lock)
                    {
                        if (_instance == null)
                        {
                            _instance = new HardwareMonitorServiceManager();
                        }
                    }
                }
                return _instance;
            }
        }

        /// <summary>
        /// 私有构造函数，防止外部实例化
        /// </summary>
        private HardwareMonitorServiceManager()
        {
        }

        /// <summary>
        /// 获取硬件监控服务实例
        /// </summary>
        /// <returns>硬件监控服务实例</returns>
        public HardwareMonitorService GetService()
        {
            lock (_lock)
            {
                if (_isDisposed)
                {
                    throw new ObjectDisposedException(nameof(HardwareMonitorServiceManager));
                }

                // Lazily recreated, so a get after the last release or after a reinitialization
                // returns a new service object.
                if (_monitorService == null)
                {
                    _monitorService = new HardwareMonitorService();
                }

                // Counts every get, including those that return an existing service; for example,
                // two gets and then one release leave the count at 1 and the service alive.
                _referenceCount++;
                return _monitorService;
            }
        }

        /// <summary>
        /// 获取硬件监控服务实例（异步）
        /// </summary>
        /// <returns>硬件监控服务实例</returns>
        public async Task<HardwareMonitorService> GetServiceAsync()
        {
            // 如果正在初始化，等待完成
            while (_isInitializing)
            {
                // Waits by polling with Task.Delay rather than blocking, so the calling thread is
                // not held while a reinitialization runs.
                await Task.Delay(100);
            }

            lock (_lock)
            {
                if (_isDisposed)
                {
                    throw new ObjectDisposedException(nameof(HardwareMonitorServiceManager));
                }

                if (_monitorService == null)
                {
                    _isInitializing = true;
                    _monitorService = new HardwareMonitorService();
                    _isInitializing = false;
                }

                _referenceCount++;
                return _monitorService;
            }
        }

        /// <summary>
        /// 释放硬件监控服务实例的引用
        /// </summary>
        public void ReleaseService()
        {
            lock (_lock)
            {
                // A release at count 0 is ignored, so unmatched releases cannot push the count
                // negative.
                if (_referenceCount > 0)
                {
                    _referenceCount--;

                    // 只有当引用计数为0时才真正释放服务
                    if (_referenceCount == 0 && _monitorService != null)
                    {
                        _monitorService.Dispose();
                        _monitorService = null;
                    }
                }
            }
        }

        /// <summary>
        /// 重新初始化硬件监控服务（用于驱动切换后）
        /// </summary>
        /// <returns>异步任务</returns>
        public async Task ReinitializeServiceAsync()
        {
            lock (_lock)
            {
                // A second concurrent call returns at once instead of waiting for the first
                // reinitialization to finish.
                if (_isInitializing)
                {
                    return; // 已经在初始化中
                }
                _isInitializing = true;
            }

            try
            {
                // 等待所有引用释放
                while (_referenceCount > 0)
                {
                    // Reinitialization continues only after every holder has called
                    // ReleaseService; until then this loop keeps waiting.
                    await Task.Delay(100);
                }

                // 释放现有服务（等待结束后又被取走的服务仍在使用，不释放）
                lock (_lock)
                {
                    // When the last ReleaseService has already disposed the service, the field is
                    // null here and nothing happens.
                    if (_monitorService != null && _referenceCount == 0)
                    {
                        _monitorService.Dispose();
                        _monitorService = null;
                    }
                }

                // 等待一段时间确保驱动切换完成
                await Task.Delay(500);
            }
            finally
            {
                lock (_lock)
                {
                    // Cleared in finally so that a throwing dispose or delay still lets waiting
                    // GetServiceAsync callers proceed.
                    _isInitializing = false;
                }
            }
        }

        /// <summary>
        /// 检查服务是否已初始化
        /// </summary>
        /// <returns>是否已初始化</returns>
        public bool IsServiceInitialized()
        {
            lock (_lock)
            {
                // Reports false both before the first get and while a reinitialization is running.
                return _monitorService != null && !_isInitializing;
            }
        }

        /// <summary>
        /// 获取当前引用计数
        /// </summary>
        /// <returns>引用计数</returns>
        public int GetReferenceCount()
        {
            lock (_lock)
            {
                return _referenceCount;
            }
        }

        /// <summary>
        /// 释放资源
        /// </summary>
        public void Dispose()
        {
            lock (_lock)
            {
                if (_isDisposed)
                {
                    return;
                }

                // Disposes the service even while references are outstanding; later ReleaseService
                // calls then only decrement the count, because the field is null.
                if (_monitorService != null)
                {
                    _monitorService.Dispose();
                    _monitorService = null;
                }

                _isDisposed = true;
            }
        }
    }
}
