/*
 * Builds view objects ahead of time on the UI thread and caches them by name, so later navigation
 * can reuse an instance that is already constructed. PreloadAllViewsAsync resolves a fixed list of
 * five views one after another through the Prism container. Each name is mapped to a type in the
 * JALRELIX.V2.Views namespace of the JALRELIX.V2 assembly. The cache is shared across threads
 * under one lock. A view that fails to resolve is simply absent, so GetPreloadedView returns null
 * for it.
 */
using Prism.Ioc;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;

namespace JALRELIX.V2.Services
{
    /// <summary>
    /// 视图预加载服务，用于在应用程序启动时预加载所有视图
    /// </summary>
    public class ViewPreloadService
    {
        private readonly IContainerProvider _containerProvider;
        /// <summary>
        /// Keyed by the short view name; each name is stored at most once, so the first instance
        /// resolved for it is kept.
        /// </summary>
        private readonly Dictionary<string, object> _preloadedViews = new Dictionary<string, object>();
        private readonly object _lock = new object();

        public ViewPreloadService(IContainerProvider containerProvider)
        {
            _containerProvider = containerProvider;
        }

        /// <summary>
        /// 预加载所有视图
        /// </summary>
        public async Task PreloadAllViewsAsync()
        {
            string[] viewNames = new[]
            {
                "HardwareMonitorView",
                "SystemDiagnosisView",
                "LightAdjustmentView",
                "FanControlView",
                "SystemSettingView"
            };

            // Awaited one at a time, so views are constructed in list order rather than
            // concurrently.
            foreach (string viewName in viewNames)
            {
                await PreloadViewAsync(viewName);
            }
        }

        /// <summary>
        /// 预加载指定视图
        /// </summary>
        public async Task PreloadViewAsync(string viewName)
        {
            if (string.IsNullOrEmpty(viewName))
                return;

            // Early exit for names already cached; the check is repeated inside the dispatcher
            // callback, because two calls can both pass here before either stores its view.
            lock (_lock)
            {
                if (_preloadedViews.ContainsKey(viewName))
                    return;
            }

            try
            {
                // Resolution is marshalled onto the UI thread through the application dispatcher;
                // if Application.Current is null, the resulting exception is swallowed by the
                // outer catch.
                await Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    // A type the container fails to build throws inside the callback and is
                    // dropped, leaving the name uncached so a later call tries again.
                    try
                    {
                        // 使用容器在界面线程上解析视图实例
                        var view = _containerProvider.Resolve(Type.GetType("JALRELIX.V2.Views." + viewName + ", JALRELIX.V2"));

                        lock (_lock)
                        {
                            if (!_preloadedViews.ContainsKey(viewName))
                            {
                                _preloadedViews[viewName] = view;
                            }
                        }
                    }
                    catch (Exception)
                    {
                    }
                });
            }
            catch (Exception)
            {
                // 静默失败，不影响应用程序启动
            }
        }

        /// <summary>
        /// 获取预加载的视图实例
        /// </summary>
        public object GetPreloadedView(string viewName)
        {
            if (string.IsNullOrEmpty(viewName))
                return null;

            lock (_lock)
            {
                // Returns null both for unknown names and for null or empty input.
                return _preloadedViews.TryGetValue(viewName, out var view) ? view : null;
            }
        }

        /// <summary>
        /// 清除所有预加载的视图
        /// </summary>
        public void ClearPreloadedViews()
        {
            lock (_lock)
            {
                // Removes only the cache's references; the views themselves are not disposed here.
                _preloadedViews.Clear();
            }
        }

        /// <summary>
        /// 检查视图是否已预加载
        /// </summary>
        public bool IsPreloaded(string viewName)
        {
            if (string.IsNullOrEmpty(viewName))
                return false;

            lock (_lock)
            {
                return _preloadedViews.ContainsKey(viewName);
            }
        }
    }
}
