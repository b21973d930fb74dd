/*
 * Serializes module switches so that only one runs at a time and the same target is not entered
 * again within 500 ms of its last switch. SwitchModuleAsync sets a shared flag under _lock, checks
 * the cooldown, awaits a pause step for the old module, a 100 ms gap and an activation step for
 * the new one, records the time, and clears the flag in finally. The pause and activation steps
 * consist only of fixed delays chosen by module name. A separate per-module active flag is kept
 * through SetModuleState and GetModuleState and is not touched by switching.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using JALRELIX.V2.Services.LightAdjustment;

namespace JALRELIX.V2.Services
{
    /// <summary>
    /// 模块切换管理器，用于处理模块之间的快速切换和资源调度
    /// </summary>
    public static class ModuleSwitchManager
    {
        /// <summary>
        /// Guards _isSwitching and _moduleStates; _lastSwitchTimes is used only inside a switch
        /// that has passed the _isSwitching gate, and in Cleanup.
        /// </summary>
        private static readonly object _lock = new object();
        private static readonly Dictionary<string, DateTime> _lastSwitchTimes = new();
        private static readonly Dictionary<string, bool> _moduleStates = new();
        private static bool _isSwitching = false;

        // 模块名称常量
        public const string HardwareMonitor = "HardwareMonitorView";
        /// <summary>
        /// These names are matched with ordinal, case-sensitive string comparison in the switch
        /// statements, so a name that differs only in case gets the default delays.
        /// </summary>
        public const string LightAdjustment = "LightAdjustmentView";
        public const string SystemDiagnosis = "SystemDiagnosisView";
        public const string FanControl = "FanControlView";
        public const string SystemSetting = "SystemSettingView";

        /// <summary>
        /// 请求切换到指定模块
        /// </summary>
        /// <param name="fromModule">当前模块</param>
        /// <param name="toModule">目标模块</param>
        /// <returns>是否允许切换</returns>
        public static async Task<bool> SwitchModuleAsync(string fromModule, string toModule)
        {
            lock (_lock)
            {
                // A caller arriving during a switch gets false at once rather than waiting.
                if (_isSwitching)
                {
                    return false; // 正在切换中，避免并发切换
                }

                _isSwitching = true;
            }

            // Total delay from LightAdjustmentView to SystemDiagnosisView is 50 ms pause + 100 ms
            // gap + 150 ms activation = 300 ms; from HardwareMonitorView to itself it is 150 + 100
            // + 300 = 550 ms.
            try
            {
                // 检查是否可以切换（防止过于频繁的切换）
                if (!CanSwitchModule(toModule))
                {
                    // A refused request still passes through finally, which clears the flag.
                    return false;
                }

                // 暂停当前模块的资源使用
                await PauseModuleAsync(fromModule);

                // 小延迟确保资源释放
                await Task.Delay(100);

                // 激活新模块
                await ActivateModuleAsync(toModule);

                // 记录切换时间
                RecordSwitchTime(toModule);

                return true;
            }
            catch (Exception ex)
            {

                return false;
            }
            finally
            {
                lock (_lock)
                {
                    _isSwitching = false;
                }
            }
        }

        /// <summary>
        /// 检查是否可以切换到指定模块
        /// </summary>
        /// <param name="moduleName">目标模块名称</param>
        /// <returns>是否可以切换</returns>
        private static bool CanSwitchModule(string moduleName)
        {
            if (!_lastSwitchTimes.ContainsKey(moduleName))
            {
                return true;
            }

            DateTime lastSwitchTime = _lastSwitchTimes[moduleName];
            // The time is recorded after activation ends, so a switch to SystemDiagnosisView
            // finishing at t=0 blocks another to it at t=300 ms and allows one at t=600 ms.
            return (DateTime.Now - lastSwitchTime).TotalMilliseconds >= 500; // 500ms冷却时间
        }

        /// <summary>
        /// 记录模块切换时间
        /// </summary>
        /// <param name="moduleName">模块名称</param>
        private static void RecordSwitchTime(string moduleName)
        {
            _lastSwitchTimes[moduleName] = DateTime.Now;
        }

        /// <summary>
        /// 暂停指定模块的资源使用
        /// </summary>
        /// <param name="moduleName">模块名称</param>
        private static async Task PauseModuleAsync(string moduleName)
        {
            try
            {
                switch (moduleName)
                {

                    case HardwareMonitor:
                        await Task.Delay(100);
                        break;

                    case LightAdjustment:
                        break;

                    case SystemDiagnosis:
                        break;
                }

                // Runs for every name, so pausing takes 50 ms, or 150 ms when leaving
                // HardwareMonitorView.
                await Task.Delay(50); // 确保资源释放完成
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// 激活指定模块
        /// </summary>
        /// <param name="moduleName">模块名称</param>
        private static async Task ActivateModuleAsync(string moduleName)
        {
            try
            {
                switch (moduleName)
                {
                    case HardwareMonitor:
                        await Task.Delay(300);
                        break;

                    case ModuleSwitchManager.LightAdjustment:
                        await Task.Delay(200);
                        break;

                    case SystemDiagnosis:
                        await Task.Delay(150);
                        break;

                    default:
                        // FanControlView, SystemSettingView and any unrecognized name take this 50
                        // ms path.
                        await Task.Delay(50);
                        break;
                }
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// 设置模块状态
        /// </summary>
        /// <param name="moduleName">模块名称</param>
        /// <param name="isActive">是否激活</param>
        public static void SetModuleState(string moduleName, bool isActive)
        {
            lock (_lock)
            {
                _moduleStates[moduleName] = isActive;
            }
        }

        /// <summary>
        /// 获取模块状态
        /// </summary>
        /// <param name="moduleName">模块名称</param>
        /// <returns>模块是否处于活动状态</returns>
        public static bool GetModuleState(string moduleName)
        {
            lock (_lock)
            {
                // Names that were never set report false.
                return _moduleStates.ContainsKey(moduleName) && _moduleStates[moduleName];
            }
        }

        /// <summary>
        /// 检查是否正在切换模块
        /// </summary>
        /// <returns>是否正在切换</returns>
        public static bool IsSwitching()
        {
            lock (_lock)
            {
                return _isSwitching;
            }
        }

        /// <summary>
        /// 清理资源
        /// </summary>
        public static void Cleanup()
        {
            lock (_lock)
            {
                _lastSwitchTimes.Clear();
                _moduleStates.Clear();
                // Clearing the flag here lets a new SwitchModuleAsync start even while an earlier
                // one is still awaiting.
                _isSwitching = false;
            }
        }
    }
}
