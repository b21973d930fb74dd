/*
 * Keeps a process-wide, lock-guarded registry of disposable resources and cleanup callbacks for
 * shutdown. ForceCleanupAllAsync runs once: it sets the shutdown flag, invokes the callbacks in
 * registration order, disposes a snapshot of the resources, waits briefly and empties both lists,
 * swallowing every exception. Once the flag is set, new registrations are silently dropped until
 * Reset clears it.
 */
using System;
using System.Collections.Generic;

namespace JALRELIX.V2.Services
{
    public static class GlobalResourceManager
    {
        private static readonly object _lock = new object();
        private static readonly List<IDisposable> _managedResources = new List<IDisposable>();
        private static readonly List<Action> _cleanupActions = new List<Action>();
        /// <summary>
        /// Set under the lock at the start of shutdown and cleared only by Reset; it makes shutdown
        /// one-shot and blocks new registrations.
        /// </summary>
        private static bool _isShuttingDown = false;

        /// <summary>
        /// 注册需要清理的资源
        /// </summary>
        /// <param name="resource">需要管理的资源</param>
        public static void RegisterResource(IDisposable resource)
        {
            if (resource == null) return;
            
            lock (_lock)
            {
                // A registration made after shutdown has begun is ignored, so the manager never
                // disposes that resource.
                if (!_isShuttingDown)
                {
                    _managedResources.Add(resource);
                }
            }
        }

        /// <summary>
        /// 注册清理动作
        /// </summary>
        /// <param name="cleanupAction">清理动作</param>
        public static void RegisterCleanupAction(Action cleanupAction)
        {
            if (cleanupAction == null) return;
            
            lock (_lock)
            {
                if (!_isShuttingDown)
                {
                    _cleanupActions.Add(cleanupAction);
                }
            }
        }

        /// <summary>
        /// 从管理器中移除资源（如果已经手动清理了）
        /// </summary>
        /// <param name="resource">资源</param>
        public static void UnregisterResource(IDisposable resource)
        {
            if (resource == null) return;
            
            lock (_lock)
            {
                // Removing an absent resource has no effect. Removal still works during shutdown,
                // which is why resources are disposed from a snapshot.
                _managedResources.Remove(resource);
            }
        }

        /// <summary>
        /// 强制清理所有注册的资源
        /// </summary>
        public static async System.Threading.Tasks.Task ForceCleanupAllAsync()
        {
            lock (_lock)
            {
                // A second or concurrent call returns at once, without waiting for the first call
                // to finish.
                if (_isShuttingDown) return;
                _isShuttingDown = true;
            }

            // The action list is read outside the lock; no registration can add to it now because
            // the flag is already set. Each action and each Dispose call has its own try, so one
            // failure does not stop the rest.
            try
            {
                // 执行清理动作
                foreach (var cleanupAction in _cleanupActions)
                {
                    try
                    {
                        cleanupAction();
                    }
                    catch (Exception)
                    {
                    }
                }

                IDisposable[] resources;
                lock (_lock)
                {
                    // Copied under the lock so that UnregisterResource cannot change the list
                    // while it is being walked.
                    resources = _managedResources.ToArray();
                }

                foreach (var resource in resources)
                {
                    try
                    {
                        resource?.Dispose();
                    }
                    catch (Exception)
                    {
                    }
                }

                // After the short pause both lists are emptied, dropping references to the
                // disposed items.
                await System.Threading.Tasks.Task.Delay(100);

                lock (_lock)
                {
                    _managedResources.Clear();
                    _cleanupActions.Clear();
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// 获取注册的资源数量
        /// </summary>
        /// <returns>资源数量</returns>
        public static int GetResourceCount()
        {
            lock (_lock)
            {
                return _managedResources.Count;
            }
        }

        /// <summary>
        /// 获取资源使用统计
        /// </summary>
        /// <returns>资源统计信息</returns>
        public static string GetResourceStatistics()
        {
            lock (_lock)
            {
                // Counts resources by runtime type name; for example, two Timer entries and one
                // Process entry give lines "  Timer: 2" and "  Process: 1" after the totals line.
                // Types with the same simple name from different namespaces share one count.
                var groupedResources = new Dictionary<string, int>();
                
                foreach (var resource in _managedResources)
                {
                    var typeName = resource.GetType().Name;
                    groupedResources[typeName] = groupedResources.ContainsKey(typeName) 
                        ? groupedResources[typeName] + 1 
                        : 1;
                }

                var stats = $"资源统计 - 总数: {_managedResources.Count}, 清理动作: {_cleanupActions.Count}\n";
                foreach (var kvp in groupedResources)
                {
                    stats += $"  {kvp.Key}: {kvp.Value}\n";
                }
                
                return stats;
            }
        }

        /// <summary>
        /// 重置管理器状态
        /// </summary>
        public static void Reset()
        {
            // Empties both lists without disposing anything or running any action, and lets
            // registration start again.
            lock (_lock)
            {
                _isShuttingDown = false;
                _managedResources.Clear();
                _cleanupActions.Clear();
            }
        }
    }
}
