/*
 * Controls the RGB lighting of memory modules through COM objects found in the registry, and can
 * switch a graphics card's lighting off over I2C. Initialization runs on a pool thread. It
 * initializes COM, looks up a HAL CLSID under nested Instance registry keys, creates that object
 * and asks it for device pointers. Each device is wrapped with a capability record parsed from XML
 * or JSON and then named DIMM 1, DIMM 2 and so on in enumeration order. A device's position in
 * _devices is the index every public method takes. Effect, color, speed and brightness calls each
 * check that index and make the COM call on a pool thread.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Management;
using Microsoft.Win32;
using System.Windows;
using System.Xml.Linq;
using Newtonsoft.Json.Linq;
namespace JALRELIX.V2.Services.LightAdjustment
{
    /// <summary>
    /// Every public effect method resolves a device by its position in _devices. Each discovery
    /// pass empties that list and refills it from index 0, so an index refers to the current
    /// discovery only.
    /// </summary>
    public class EneLedService : IDisposable
    {
        // ==================== 成员变量 ====================
        private readonly List<EneDeviceWrapper> _devices = new List<EneDeviceWrapper>();
        /// <summary>
        /// HAL COM objects that produced devices are held here rather than as locals. They are
        /// released only by the next discovery pass or by Dispose.
        /// </summary>
        private readonly List<object> _halInstances = new List<object>();
        /// <summary>
        /// Maps a device index to its display name. It is filled together with each wrapper's
        /// FriendlyName, and GetMemoryDeviceFriendlyName reads it.
        /// </summary>
        private readonly Dictionary<int, string> _memoryDeviceNames = new Dictionary<int, string>();
        /// <summary>
        /// Becomes true only when a discovery pass (first attempt, retry loop or
        /// CheckAndReconnectAsync) finds at least one device. RefreshDevicesAsync does nothing
        /// while it is false, and Dispose resets it.
        /// </summary>
        private bool _isInitialized;

        // ==================== 日志 ====================
        private static readonly string _logFilePath = Path.Combine(
            AppDomain.CurrentDomain.BaseDirectory, "EneLedService.log");

        // ==================== COM 兼容初始化 ====================
        private const uint COINIT_MULTITHREADED = 0x0;
        /// <summary>
        /// HRESULT returned when the thread already has a COM apartment of the other threading
        /// model. CoInitializeForThread treats it as non-fatal.
        /// </summary>
        private const int RPC_E_CHANGED_MODE = unchecked((int)0x80010106);

        /// <summary>
        /// Called with COINIT_MULTITHREADED so that the pool thread running discovery joins the
        /// multithreaded apartment before any COM object is created.
        /// </summary>
        [DllImport("ole32.dll")]
        private static extern int CoInitializeEx(IntPtr pvReserved, uint dwCoInit);

        /// <summary>
        /// Reports whether the last initialization or reconnect found devices; it reads false again
        /// after Dispose.
        /// </summary>
        public bool IsInitialized => _isInitialized;

        // ==================== 日志辅助 ====================
        private static void LogMessage(string message)
        {
            // Any I/O failure, such as a locked or read-only log file, is swallowed, so logging
            // can never abort device work.
            try
            {
                // The local timestamp with milliseconds lets the order of discovery steps and
                // device calls be read back from the log.
                string logEntry = $"[{System.DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] {message}";
                File.AppendAllText(_logFilePath, logEntry + Environment.NewLine);
            }
            catch
            {
                // 记录日志失败不影响主流程
            }
        }

        // ==================== 初始化 ====================
        public async Task InitializeAsync()
        {
            // A second call after a success returns at once. A call after a failed attempt, where
            // the flag is still false, runs the whole discovery again.
            if (_isInitialized)
            {
                LogMessage("EneLedService已经初始化过，跳过重复初始化");
                return;
            }

            try
            {
                LogMessage("开始初始化EneLedService...");

                // COM initialization and discovery share one Task.Run delegate because
                // CoInitializeEx applies to the calling thread. It must run on the same pool
                // thread that then creates the HAL objects.
                await Task.Run(() =>
                {
                    CoInitializeForThread();
                    DiscoverAndEnumerateDevices();
                });

                // With devices, names are assigned once. With none, the retry loop re-runs
                // discovery up to 30 times one second apart, so this await can take about half a
                // minute before it reports failure.
                if (_devices.Count > 0)
                {
                    await InitializeMemoryDeviceNamesAsync();
                    _isInitialized = true;
                    LogMessage($"EneLedService初始化完成，找到 {_devices.Count} 个内存LED设备");
                }
                else
                {
                    LogMessage("警告: 未找到任何ENE LED设备");
                    await InitializeMemoryDeviceNamesWithRetryAsync();
                    // The flag reflects the retry outcome. The retry loop assigns names itself
                    // when it finds devices, so this branch does not call
                    // InitializeMemoryDeviceNamesAsync again.
                    _isInitialized = _devices.Count > 0;
                    if (_isInitialized)
                        LogMessage($"重试后找到 {_devices.Count} 个设备，初始化成功");
                    else
                        LogMessage("所有重试均未找到设备，初始化失败");
                }
            }
            catch (Exception ex)
            {
                LogMessage($"EneLedService初始化失败: {ex.Message}\n{ex.StackTrace}");
                // The exception is logged and rethrown unchanged. Because every flag assignment
                // comes after the awaits, _isInitialized keeps the value it had before this call.
                throw;
            }
        }

        // ==================== COM 兼容初始化 ====================
        private void CoInitializeForThread()
        {
            try
            {
                int hr = CoInitializeEx(IntPtr.Zero, COINIT_MULTITHREADED);
                // ThrowExceptionForHR throws only for negative HRESULTs. S_OK, and S_FALSE for a
                // thread already initialized in the same mode, pass silently.
                Marshal.ThrowExceptionForHR(hr);
            }
            catch (COMException ex) when (ex.HResult == RPC_E_CHANGED_MODE)
            {
                // The thread already has an apartment of the other model; COM remains usable
                // there, so discovery goes on.
                LogMessage("COM已在其他线程模式初始化，继续使用");
            }
            catch (Exception ex)
            {
                // Any other failure is only logged. Discovery still proceeds, and object creation
                // reports its own error if COM cannot be used.
                LogMessage($"CoInitializeEx 警告: {ex.Message}");
            }
        }

        // ==================== 设备发现与枚举 ====================
        private void DiscoverAndEnumerateDevices()
        {
            _devices.Clear();
            // Every previously held HAL object is fully released and the lists are emptied first,
            // so a retry or reconnect pass does not pile up references from earlier passes.
            _halInstances.ForEach(inst => Marshal.FinalReleaseComObject(inst));
            _halInstances.Clear();

            // 策略1: 从注册表找已知CLSID
            var targetClsids = FindTargetClsidsInRegistry();
            LogMessage($"从注册表找到 {targetClsids.Count} 个实际HAL CLSID");

            // With no CLSID there is nothing to create, so _devices stays empty, which every
            // caller reads as "no devices".
            if (targetClsids.Count == 0)
            {
                LogMessage("未找到任何HAL CLSID。请确认ENE HAL驱动已安装，且注册表中存在Instance子键。");
                LogMessage($"设备发现完成，共 {_devices.Count} 个设备");
                return;
            }

            // 逐个CLSID直接创建COM对象
            foreach (var clsid in targetClsids)
            {
                // Each CLSID gets its own HAL object. A failure in one is caught inside
                // TryCreateHalAndEnumerate, so the remaining CLSIDs are still tried and their
                // devices add to the same list.
                TryCreateHalAndEnumerate(clsid);
            }

            LogMessage($"设备发现完成，共 {_devices.Count} 个设备");
        }
        private void TryCreateHalAndEnumerate(Guid clsid)
        {
            try
            {
                LogMessage($"正在创建 HAL COM 对象, CLSID={clsid}...");

                // GetTypeFromCLSID builds a COM-backed Type from the CLSID. CreateInstance then
                // activates the object and throws, caught below, if the class cannot be created.
                Type type = Type.GetTypeFromCLSID(clsid);
                if (type == null)
                {
                    LogMessage($"Type.GetTypeFromCLSID 返回 null, CLSID={clsid}");
                    return;
                }

                object halObj = Activator.CreateInstance(type);
                if (halObj == null)
                {
                    LogMessage($"Activator.CreateInstance 返回 null");
                    return;
                }

                LogMessage($"COM 对象创建成功，类型: {halObj.GetType()}");

                // The "as" cast performs QueryInterface for IAacLedDeviceHal. An object without it
                // is released at once because it will never be stored.
                IAacLedDeviceHal hal = halObj as IAacLedDeviceHal;
                if (hal == null)
                {
                    LogMessage($"COM 对象不支持 IAacLedDeviceHal 接口 (QueryInterface 失败)");
                    Marshal.FinalReleaseComObject(halObj);
                    return;
                }

                LogMessage($"IAacLedDeviceHal 接口获取成功");
                // Stored before enumeration so the HAL object stays referenced for as long as its
                // devices are in use.
                _halInstances.Add(halObj);

                EnumerateDevicesFromHal(hal);
            }
            catch (Exception ex)
            {
                // Exceptions from activation or enumeration setup are logged here so the caller
                // can move on to the next CLSID.
                LogMessage($"TryCreateHalAndEnumerate 异常: {ex.Message}\n{ex.StackTrace}");
            }
        }

        private void EnumerateDevicesFromHal(IAacLedDeviceHal hal)
        {
            try
            {
                // 调用 Enumerate 原生 C API 获取设备数组
                uint count = 0;
                // Two-call pattern: the first call passes a null array to learn the device count,
                // and the second passes an array of that size. hr is only logged; the count alone
                // decides whether to go on.
                int hr = hal.Enumerate(null, ref count);
                LogMessage($"Enumerate(null) 返回: hr=0x{hr:X8}, count={count}");

                if (count == 0)
                {
                    LogMessage($"Enumerate 返回 0 个设备");
                    return;
                }

                IntPtr[] devPtrs = new IntPtr[count];
                // The second call may update count, and the loop below runs to that updated value.
                hr = hal.Enumerate(devPtrs, ref count);
                LogMessage($"Enumerate(array) 返回: hr=0x{hr:X8}, count={count}");

                for (uint i = 0; i < count; i++)
                {
                    // Null pointers are skipped without using up an index, so wrapper indices stay
                    // contiguous.
                    if (devPtrs[i] == IntPtr.Zero)
                    {
                        LogMessage($"设备 {i}: 指针为 null");
                        continue;
                    }

                    LogMessage($"设备 {i}: ptr=0x{devPtrs[i]:X}");

                    try
                    {
                        // 将设备指针转为 COM 对象（依赖真实 vtable）
                        object devObj = Marshal.GetObjectForIUnknown(devPtrs[i]);
                        // GetObjectForIUnknown wraps the raw pointer in a runtime callable
                        // wrapper. The "as" cast then queries IAacLedDevice, and objects that lack
                        // it are released straight away.
                        IAacLedDevice device = devObj as IAacLedDevice;
                        if (device == null)
                        {
                            LogMessage($"设备 {i}: 不支持 IAacLedDevice 接口");
                            Marshal.FinalReleaseComObject(devObj);
                            continue;
                        }

                        // Index is the current list length, so indices run 0, 1, 2 across all HALs
                        // in discovery order. For example, HAL A with two devices and HAL B with
                        // one give indices 0, 1 and 2.
                        EneDeviceWrapper wrapper = new EneDeviceWrapper
                        {
                            Index = _devices.Count,
                            Device = device,
                        };

                        // 调用 GetCapability 获取设备详情
                        EneLedCapability cap = GetDeviceCapability(device);
                        // A device whose capability cannot be read is still added with a null
                        // Capability. Later calls then fall back to one LED and the default effect
                        // table.
                        if (cap != null)
                        {
                            wrapper.Capability = cap;
                            // This name is provisional, because InitializeMemoryDeviceNamesAsync
                            // overwrites FriendlyName with a DIMM label for every device.
                            wrapper.FriendlyName = cap.Name;
                            LogMessage($"设备 {wrapper.Index}: Name={cap.Name}, LEDs={cap.Layout?.LedCount}, Effects={cap.Effects?.Count}");
                        }

                        _devices.Add(wrapper);
                        LogMessage($"添加设备 {wrapper.Index}");
                    }
                    catch (Exception ex)
                    {
                        // An exception on one device only skips that device; the loop continues
                        // with the next pointer.
                        LogMessage($"处理设备 {i} 异常: {ex.Message}");
                    }
                }
            }
            catch (Exception ex)
            {
                // Covers failures of the Enumerate calls themselves; devices already added from
                // this HAL stay in the list.
                LogMessage($"EnumerateDevicesFromHal 异常: {ex.Message}");
            }
        }

        // ==================== 注册表查找 HAL CLSID ====================
        private List<Guid> FindTargetClsidsInRegistry()
        {
            var result = new List<Guid>();
            // The "B" format gives braces, and upper case matches how the GUID is written in
            // registry key names. The string can therefore be put straight into a subkey path and
            // compared after normalization.
            string targetGuidStr = EneLedInterop.CLSID_EneRgbCategory.ToString("B").ToUpperInvariant();

            LogMessage($"开始搜索HAL CLSID: {targetGuidStr}");

            // 策略1: 已知父节点链 → E9BBD754 → Instance → HAL CLSID
            if (TryKnownParentChains(targetGuidStr, result))
            {
                LogMessage($"策略1(已知父链) 成功，找到 {result.Count} 个HAL CLSID");
                // The fixed chain wins outright. The global search runs only when that chain is
                // absent under both the native and the WOW6432Node CLSID roots.
                return result;
            }

            // 策略2: 全局递归搜索 HKLM\SOFTWARE\Classes\CLSID 下所有包含Instance的CLSID
            LogMessage("策略2: 全局递归搜索 HKEY_LOCAL_MACHINE\\SOFTWARE\\Classes\\CLSID ...");
            // The list is filled in place. If it is still empty after both strategies, discovery
            // stops with zero devices.
            TryGlobalRecursiveSearch(targetGuidStr, result);
            if (result.Count > 0)
            {
                LogMessage($"策略2(全局搜索) 成功，找到 {result.Count} 个HAL CLSID");
                return result;
            }

            LogMessage("所有策略均未找到HAL CLSID");
            return result;
        }

        /// <summary>
        /// 策略1: 用已知的父节点路径直接定位目标CLSID
        /// HKLM\SOFTWARE\Classes\CLSID\{父节点GUID}\Instance\{CATEGORY_GUID}\Instance\{TARGET_GUID}
        /// </summary>
        private bool TryKnownParentChains(string targetGuidStr, List<Guid> result)
        {
            // 已知的父节点链
            var knownChains = new string[][]
            {
                new[] { "{109DC3E4-B9FF-4AF3-9008-AB13705D4E5F}", "{E9BBD754-6CF4-492E-BA89-782177A2771B}" },
            };

            // 尝试直接路径：HKLM\SOFTWARE\Classes\CLSID\...
            foreach (var regPath in new[] { @"SOFTWARE\Classes\CLSID", @"SOFTWARE\WOW6432Node\Classes\CLSID" })
            {
                // Each CLSID root is opened per loop pass and disposed in finally, which also runs
                // when continue or return leaves the try block.
                RegistryKey? clsidRoot = null;
                try
                {
                    clsidRoot = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(regPath);
                    if (clsidRoot == null)
                    {
                        LogMessage($"策略1: HKEY_LOCAL_MACHINE\\{regPath} 不存在");
                        continue;
                    }

                    foreach (var chain in knownChains)
                    {
                        // 构建路径: {父1}\Instance\{父2}\Instance\{TargetGuid}
                        string childPath = chain[0];
                        for (int i = 1; i < chain.Length; i++)
                            childPath += $"\\Instance\\{chain[i]}";
                        // With the single known chain, the path becomes
                        // {first}\Instance\{second}\Instance\{target}, relative to the CLSID root.
                        // Each extra GUID in a chain would add one more Instance level.
                        childPath += $"\\Instance\\{targetGuidStr}";

                        string fullPath = $@"HKEY_LOCAL_MACHINE\{regPath}\{childPath}";
                        LogMessage($"策略1: 尝试路径 {fullPath}");

                        // Opening the whole relative path in one call succeeds only if every
                        // intermediate key exists. Null means the chain is incomplete under this
                        // root, and the next chain or root is tried.
                        using var key = clsidRoot.OpenSubKey(childPath);
                        if (key == null)
                        {
                            LogMessage($"策略1: 路径不存在");
                            continue;
                        }

                        LogMessage($"★ 策略1: 找到 HAL 组件！");
                        LogSubKeyInfo(key, fullPath);

                        // 从路径中提取实际GUID
                        if (Guid.TryParse(targetGuidStr, out var parsedGuid) && !result.Contains(parsedGuid))
                        {
                            result.Add(parsedGuid);
                            LogMessage($"策略1: 确认 HAL CLSID = {parsedGuid}");
                        }
                        // The GUID recorded is the target string itself, not a value read from the
                        // key; reaching the key only proves that it exists. Returning true ends
                        // both loops at the first hit.
                        return true;
                    }
                }
                catch (Exception ex)
                {
                    LogMessage($"策略1 在 {regPath} 搜索异常: {ex.Message}");
                }
                finally
                {
                    clsidRoot?.Dispose();
                }
            }

            // False sends the caller on to the global search. An exception under one root is
            // logged, and the other root is still tried.
            return false;
        }

        /// <summary>
        /// 策略2: 枚举 HKLM\SOFTWARE\Classes\CLSID 下所有CLSID
        /// 找到每个CLSID下的 Instance\{category}\Instance\{TARGET_CLSID}
        /// </summary>
        private void TryGlobalRecursiveSearch(string targetGuidStr, List<Guid> result)
        {
            foreach (var regPath in new[] { @"SOFTWARE\Classes\CLSID", @"SOFTWARE\WOW6432Node\Classes\CLSID" })
            {
                // The WOW6432Node root is searched only when the native root produced nothing.
                if (result.Count > 0) break;
                RegistryKey? clsidRoot = null;
                try
                {
                    clsidRoot = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(regPath);
                    if (clsidRoot == null) continue;

                    LogMessage($"策略2: 搜索 HKEY_LOCAL_MACHINE\\{regPath} ...");

                    // Every subkey of the CLSID root is a candidate parent. The list can be long,
                    // and the early break stops the scan as soon as one match is recorded.
                    var subKeyNames = clsidRoot.GetSubKeyNames();
                    foreach (var parentName in subKeyNames)
                    {
                        if (result.Count > 0) break;
                        try
                        {
                            using var parentKey = clsidRoot.OpenSubKey(parentName);
                            if (parentKey == null) continue;
                            // Keys that cannot be opened or searched, for example for lack of
                            // access, fall into the empty catch and are skipped so the scan
                            // continues.
                            SearchInstanceTreeForCategory(parentKey, parentName,
                                targetGuidStr, result, depth: 0);
                        }
                        catch { }
                    }
                }
                catch (Exception ex)
                {
                    LogMessage($"策略2 搜索异常: {ex.Message}");
                }
                finally
                {
                    clsidRoot?.Dispose();
                }
            }
        }

        /// <summary>
        /// 打印注册表键的子键和值（调试用）
        /// </summary>
        private void LogSubKeyInfo(RegistryKey key, string path)
        {
            try
            {
                var subKeys = key.GetSubKeyNames();
                var values = key.GetValueNames();

                LogMessage($"  键 {path} 下有 {subKeys.Length} 个子键, {values.Length} 个值");
                // At most ten subkeys and ten values are logged to keep the log bounded. The
                // unnamed default value is shown with a placeholder label.
                foreach (var sk in subKeys.Take(10))
                    LogMessage($"  子键: {sk}");
                foreach (var val in values.Take(10))
                {
                    var data = key.GetValue(val);
                    LogMessage($"  值: {(string.IsNullOrEmpty(val) ? "(默认)" : val)} = {data}");
                }
            }
            catch (Exception ex)
            {
                LogMessage($"  读取键信息失败: {ex.Message}");
            }
        }

        /// <summary>
        /// 递归搜索: parentKey\Instance\{target}
        /// </summary>
        private void SearchInstanceTreeForCategory(
            RegistryKey parentKey, string parentPath,
            string targetGuidStr, List<Guid> result, int depth)
        {
            // depth counts the Instance levels already descended below the CLSID entry. Past 6 the
            // branch is abandoned, and any recorded match stops every pending branch.
            if (depth > 6 || result.Count > 0) return;

            try
            {
                using var instKey = parentKey.OpenSubKey("Instance");
                if (instKey == null) return;

                var instNames = instKey.GetSubKeyNames();
                foreach (var instName in instNames)
                {
                    if (result.Count > 0) break;

                    // Both sides are normalized to braced upper-case form, so a key named without
                    // braces or in lower case still matches the target.
                    string normalized = NormalizeGuid(instName);
                    string target = NormalizeGuid(targetGuidStr);

                    // A match records the GUID. Any other subkey is treated as a possible further
                    // parent, and its own Instance subkey is searched one level deeper.
                    if (normalized == target)
                    {
                        string fullPath = $"{parentPath}\\Instance\\{instName}";
                        LogMessage($"★ 策略2: 在 {fullPath} 找到 HAL 组件");
                        if (Guid.TryParse(instName, out var parsed) && !result.Contains(parsed))
                        {
                            result.Add(parsed);
                            LogMessage($"策略2: 确认 HAL CLSID = {parsed}");
                        }
                    }
                    else
                    {
                        // 尝试进入子Instance
                        try
                        {
                            using var instSub = instKey.OpenSubKey(instName);
                            if (instSub != null)
                            {
                                // The child key itself is passed down, so the next level opens
                                // child\Instance. This follows the alternating GUID\Instance\GUID
                                // layout.
                                SearchInstanceTreeForCategory(instSub,
                                    $"{parentPath}\\Instance\\{instName}",
                                    targetGuidStr, result, depth + 1);
                            }
                        }
                        catch { }
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors are logged per subtree, so one unreadable branch does not stop the search
                // of its siblings, which happens at the caller's level.
                LogMessage($"搜索 {parentPath} 时出错: {ex.Message}");
            }
        }

        /// <summary>
        /// 从Instance键收集HAL CLSID（兼容旧代码路径）
        /// </summary>
        private void CollectHalClsidsFromInstanceKey(RegistryKey instanceKey, List<Guid> result, string context)
        {
            // Each subkey contributes at most one CLSID: its CLSID value if that parses as a GUID,
            // otherwise its own name if that parses. Duplicates are skipped in both cases.
            var subKeyNames = instanceKey.GetSubKeyNames();
            LogMessage($"[{context}] 共有 {subKeyNames.Length} 个子键");

            foreach (var subKeyName in subKeyNames)
            {
                LogMessage($"[{context}] 处理子键: {subKeyName}");

                try
                {
                    using var subKey = instanceKey.OpenSubKey(subKeyName);
                    if (subKey != null)
                    {
                        string? clsidValue = subKey.GetValue("CLSID")?.ToString();
                        if (!string.IsNullOrEmpty(clsidValue) && Guid.TryParse(clsidValue, out var clsid))
                        {
                            if (!result.Contains(clsid))
                            {
                                result.Add(clsid);
                                LogMessage($"[{context}] ✓ 从CLSID值收集到HAL: {clsid}");
                            }
                            // Once the value gives a GUID, the name fallback is skipped, even when
                            // that GUID was already collected.
                            continue;
                        }
                    }
                }
                catch { }

                // Reached when the subkey is missing or unreadable, or when its CLSID value is
                // absent or does not parse.
                if (Guid.TryParse(subKeyName, out var clsidFromName))
                {
                    if (!result.Contains(clsidFromName))
                    {
                        result.Add(clsidFromName);
                        LogMessage($"[{context}] ✓ 从子键名收集到HAL: {clsidFromName}");
                    }
                }
            }
        }

        private static string NormalizeGuid(string guidStr)
        {
            if (Guid.TryParse(guidStr, out var guid))
                return guid.ToString("B").ToUpperInvariant();
            // Strings that are not GUIDs are only trimmed and upper-cased. They compare without
            // regard to case but cannot equal a braced GUID form unless they are written that way.
            return guidStr.Trim().ToUpperInvariant();
        }

        // ==================== 获取设备能力 ====================
        private EneLedCapability? GetDeviceCapability(IAacLedDevice device)
        {
            try
            {
                string? capData;
                // capData comes back as an out string. A negative HRESULT or empty text counts as
                // no capability, and the caller keeps a null Capability.
                int hr = device.GetCapability(out capData);

                LogMessage($"GetCapability 返回: hr=0x{hr:X8}");

                if (hr < 0 || string.IsNullOrEmpty(capData))
                {
                    LogMessage("GetCapability 失败或返回空数据");
                    return null;
                }

                // Only the first 500 characters are logged, so large capability documents do not
                // flood the log.
                LogMessage($"GetCapability 原始数据: {capData!.Substring(0, Math.Min(500, capData.Length))}...");

                return ParseCapability(capData);
            }
            catch (Exception ex)
            {
                LogMessage($"GetDeviceCapability 异常: {ex.Message}");
                return null;
            }
        }

        private EneLedCapability ParseCapability(string capData)
        {
            var cap = new EneLedCapability();

            try
            {
                // The format is judged by the first non-blank character: "<" means XML, and
                // anything else goes to the JSON parser.
                if (capData.TrimStart().StartsWith("<"))
                {
                    ParseCapabilityXml(capData, cap);
                }
                else
                {
                    ParseCapabilityJson(capData, cap);
                }
            }
            catch (Exception ex)
            {
                LogMessage($"Capability 解析失败: {ex.Message}");
                // On a parse failure, fields already set stay, but Name and Layout are overwritten
                // with a fallback of "ENE DRAM" with five LEDs, and Effects is replaced by the
                // default table.
                cap.Name = "ENE DRAM";
                cap.Layout = new EneLedLayout { LedCount = 5 };
                BuildDefaultEffects(cap);
            }

            // Also covers documents that parse but list no effects, so a capability returned from
            // here has a non-empty effect list.
            if (cap.Effects == null || cap.Effects.Count == 0)
            {
                BuildDefaultEffects(cap);
            }

            return cap;
        }

        private void ParseCapabilityXml(string xmlData, EneLedCapability cap)
        {
            // XDocument.Parse throws on malformed XML, and ParseCapability catches that. Missing
            // elements only leave default values.
            var doc = XDocument.Parse(xmlData);
            var root = doc.Root;
            if (root == null) return;

            cap.Version = root.Element("version")?.Value ?? "";
            // Numeric fields use TryParse with 0 as the fallback, so a missing or non-numeric
            // element never throws here.
            cap.Type = uint.TryParse(root.Element("type")?.Value, out var t) ? t : 0;

            var deviceEl = root.Element("device");
            // Without a device element, only version and type are filled. Name, layout and effects
            // keep their defaults, and ParseCapability then adds the default effects.
            if (deviceEl == null) return;

            cap.Name = deviceEl.Element("name")?.Value ?? "ENE DRAM";
            cap.FirmwareInfo = deviceEl.Element("fwinfo")?.Value ?? "";
            cap.Id = uint.TryParse(deviceEl.Element("id")?.Value, out var id) ? id : 0;

            var layoutEl = deviceEl.Element("layout");
            if (layoutEl != null)
            {
                cap.Layout = new EneLedLayout();
                cap.Layout.LedCount = uint.TryParse(layoutEl.Element("led_count")?.Value, out var ledCount) ? ledCount : 0;

                var sizeEl = layoutEl.Element("size");
                if (sizeEl != null)
                {
                    cap.Layout.Width = uint.TryParse(sizeEl.Element("width")?.Value, out var w) ? w : 0;
                    cap.Layout.Height = uint.TryParse(sizeEl.Element("height")?.Value, out var h) ? h : 0;
                }

                var nameEl = layoutEl.Element("led_name");
                if (nameEl != null)
                {
                    // LED names are read in document order from the led children of led_name.
                    cap.Layout.LedNames = nameEl.Elements("led").Select(e => e.Value).ToList();
                }
            }

            var effectEl = deviceEl.Element("supported_effect");
            if (effectEl != null)
            {
                foreach (var effectNode in effectEl.Elements("effect"))
                {
                    var effect = new EneLedEffect();
                    var rawName = effectNode.Element("name")?.Value ?? "";
                    effect.Name = NormalizeEffectDisplayName(rawName);
                    effect.Id = uint.TryParse(effectNode.Element("id")?.Value, out var eid) ? eid : 0;
                    // Only the exact text "1" counts as synchronizable; "0", "true" or a missing
                    // element all give false.
                    effect.SynchronizeSupported = effectNode.Element("synchronizable")?.Value == "1";

                    var speedEl = effectNode.Element("speed_supported");
                    if (speedEl != null)
                    {
                        // XElement.Value joins the text of all descendants. Nested levels or
                        // default children therefore make the value non-empty, and it then counts
                        // as supported unless it is exactly "0".
                        effect.SpeedSupported = speedEl.Value != "0" && !string.IsNullOrEmpty(speedEl.Value);
                        effect.MaxSpeed = uint.TryParse(speedEl.Element("levels")?.Value, out var ml) ? ml : 0;
                        effect.DefaultSpeed = uint.TryParse(speedEl.Element("default")?.Value, out var ds) ? ds : 0;
                    }

                    effect.DirectionSupported = effectNode.Element("direction_supported")?.Value == "1";
                    // 哪些 Effect 支持自定义颜色由 ID 决定
                    // Static(1), Breathing(2), Flashing(3), Chase(7), ChaseFade(9), Manual(0) 需要颜色
                    // 其它效果(Rainbow等)不需要颜色
                    effect.CustomColorSupported = IsColorCustomizable(effect.Id);

                    cap.Effects.Add(effect);
                    LogMessage($"  XML效果: {rawName} -> {effect.Name}, id=0x{effect.Id:X2}, speed={effect.SpeedSupported}, color={effect.CustomColorSupported}");
                }
            }

            LogMessage($"XML解析成功: Name={cap.Name}, LEDs={cap.Layout?.LedCount}, Effects={cap.Effects.Count}");
        }

        private void ParseCapabilityJson(string jsonData, EneLedCapability cap)
        {
            // JObject.Parse throws on invalid JSON or on a root that is not an object, and
            // ParseCapability catches that.
            var json = JObject.Parse(jsonData);

            cap.Version = json["version"]?.ToString() ?? "";
            // Value<uint>() throws on a token that cannot convert to uint, which sends the whole
            // parse to the fallback in ParseCapability.
            cap.Type = json["type"]?.Value<uint>() ?? 0;
            cap.Name = json["name"]?.ToString() ?? "Unknown ENE Device";
            cap.DevicePath = json["device_path"]?.ToString() ?? "";
            cap.FirmwareInfo = json["fw_info"]?.ToString() ?? "";
            cap.DeviceColor = json["dev_color"]?.ToString() ?? "";
            cap.Id = json["id"]?.Value<uint>() ?? 0;

            var layout = json["layout"];
            if (layout != null)
            {
                // The LED count accepts both ledCount and led_count, with ledCount taking
                // priority. Width and height default to 0.
                cap.Layout = new EneLedLayout
                {
                    LedCount = layout["ledCount"]?.Value<uint>() ?? layout["led_count"]?.Value<uint>() ?? 0,
                    Width = layout["width"]?.Value<uint>() ?? 0,
                    Height = layout["height"]?.Value<uint>() ?? 0
                };
            }

            // Either key is accepted, and "effects" is checked first.
            var effectsArray = json["effects"] ?? json["supported_effect"];

            if (effectsArray != null)
            {
                foreach (var effectJson in effectsArray)
                {
                    // Synchronization reads "synchronized" or "synchronizable", and any non-zero
                    // integer means true. Unlike the XML path, no speed levels or defaults are
                    // read, and the color flag again comes from the ID alone.
                    cap.Effects.Add(new EneLedEffect
                    {
                        Name = NormalizeEffectDisplayName(effectJson["name"]?.ToString() ?? ""),
                        Id = effectJson["id"]?.Value<uint>() ?? 0,
                        SynchronizeSupported = (effectJson["synchronized"]?.Value<int>() ?? effectJson["synchronizable"]?.Value<int>() ?? 0) != 0,
                        SpeedSupported = (effectJson["speed_supported"]?.Value<int>() ?? 0) != 0,
                        DirectionSupported = (effectJson["direction_supported"]?.Value<int>() ?? 0) != 0,
                        CustomColorSupported = IsColorCustomizable(effectJson["id"]?.Value<uint>() ?? 0)
                    });
                }
            }
        }

        /// <summary>
        /// 将 DLL 返回的效果名称映射为标准显示名称
        /// DLL 可能返回: "flash", "Starry Night", "Comet" 等不规范名称
        /// 统一映射为: "Flashing", "Random Flicker", "Chase" 等显示名称
        /// </summary>
        private static string NormalizeEffectDisplayName(string rawName)
        {
            // Underscores become spaces and case is folded before matching, so "MOVING_FLASH" and
            // "moving flash" both map to Chase Fade. Unmatched names are returned trimmed but keep
            // their original case and underscores. The display names round-trip through
            // MapModeNameToEffectId; for example, "starry night" becomes Random Flicker, which
            // maps to 13.
            var trimmed = rawName.Trim().Replace("_", " ").ToLower();
            return trimmed switch
            {
                "static" => "Static",
                "breathing" => "Breathing",
                "flash" or "strobing" => "Flashing",
                "color cycle" => "Spectrum Cycle",
                "rainbow" => "Rainbow",
                "breath rainbow" => "Breath Rainbow",
                "comet" => "Chase",
                "rainbow comet" => "Rainbow Comet",
                "moving flash" => "Chase Fade",
                "moving flash rainbow" => "Flash and Dash",
                "wave" => "Wave",
                "glowing yoyo" => "Glowing Yoyo",
                "starry night" => "Random Flicker",
                "manual" or "default" => "Off",
                _ => rawName.Trim()
            };
        }

        private void BuildDefaultEffects(EneLedCapability cap)
        {
            // Replaces any existing list with eight effects. IDs 6, 8, 10, 11 and 12 are absent,
            // and every color flag here agrees with IsColorCustomizable.
            cap.Effects = new List<EneLedEffect>
            {
                new() { Name = "Static", Id = 1, CustomColorSupported = true },
                new() { Name = "Breathing", Id = 2, SpeedSupported = true, CustomColorSupported = true },
                new() { Name = "Flashing", Id = 3, SpeedSupported = true, CustomColorSupported = true },
                new() { Name = "Spectrum Cycle", Id = 4, SpeedSupported = true },
                new() { Name = "Rainbow", Id = 5, SpeedSupported = true },
                new() { Name = "Chase", Id = 7, SpeedSupported = true, CustomColorSupported = true },
                new() { Name = "Chase Fade", Id = 9, SpeedSupported = true, CustomColorSupported = true },
                new() { Name = "Random Flicker", Id = 13, SpeedSupported = true },
            };
        }

        // ==================== 重试逻辑 ====================
        private async Task InitializeMemoryDeviceNamesWithRetryAsync()
        {
            // Up to 30 passes with a one-second pause between them and none after the last. A run
            // that never finds devices therefore waits 29 seconds plus the time of the discovery
            // passes.
            int maxRetries = 30;
            int retryDelayMs = 1000;

            for (int attempt = 1; attempt <= maxRetries; attempt++)
            {
                LogMessage($"内存设备扫描重试 {attempt}/{maxRetries}...");
                // Each pass repeats COM initialization because Task.Run may run the pass on a
                // different pool thread.
                await Task.Run(() =>
                {
                    CoInitializeForThread();
                    DiscoverAndEnumerateDevices();
                });

                LogMessage($"尝试 {attempt}: 找到 {_devices.Count} 个设备");
                if (_devices.Count > 0)
                {
                    // Names are assigned as soon as a pass succeeds; the caller then only sets the
                    // flag.
                    await InitializeMemoryDeviceNamesAsync();
                    LogMessage($"内存设备名称初始化成功，映射了 {_devices.Count} 个设备");
                    return;
                }
                else if (attempt < maxRetries)
                {
                    await Task.Delay(retryDelayMs);
                }
            }

            LogMessage("所有重试都失败，跳过内存设备名称映射");
        }

        // ==================== WMI 设备名称映射 ====================
        /// <summary>
        /// 初始化内存设备名称映射 - 按 ENE 设备枚举顺序分配 DIMM 编号
        /// </summary>
        private async Task InitializeMemoryDeviceNamesAsync()
        {
            await Task.Run(() =>
            {
                try
                {
                    LogMessage("开始初始化内存设备名称映射...");

                    // The Win32_PhysicalMemory query only supplies a module count for the log.
                    // Labels come purely from enumeration order, so DIMM 1 is the first ENE device
                    // enumerated, whatever slot it is in.
                    using var s = new ManagementObjectSearcher("SELECT * FROM Win32_PhysicalMemory");
                    var physicalMemoryList = s.Get().Cast<ManagementObject>().ToList();
                    LogMessage($"WMI查询到 {physicalMemoryList.Count} 个物理内存模块");

                    // 按 ENE 设备枚举顺序分配 DIMM 编号
                    for (int i = 0; i < _devices.Count; i++)
                    {
                        // Labels are one-based; for example, three devices give DIMM 1, DIMM 2 and
                        // DIMM 3. The dictionary and the wrapper get the same string.
                        _memoryDeviceNames[i] = $"DIMM {i + 1}";
                        _devices[i].FriendlyName = $"DIMM {i + 1}";
                        LogMessage($"内存设备 {i}: 设置为 DIMM {i + 1}");
                    }

                    LogMessage($"内存设备名称映射完成，共 {_memoryDeviceNames.Count} 个设备");
                }
                catch (Exception ex)
                {
                    // If the WMI query fails, for example because the service is unavailable, the
                    // same labels are still assigned, so every device ends up named.
                    LogMessage($"获取内存设备信息失败: {ex.Message}");
                    for (int i = 0; i < _devices.Count; i++)
                    {
                        _memoryDeviceNames[i] = $"DIMM {i + 1}";
                        _devices[i].FriendlyName = $"DIMM {i + 1}";
                    }
                }
            });
        }

        // ==================== 设备刷新 ====================
        public async Task RefreshDevicesAsync()
        {
            // Only the existing wrappers' capabilities are reread; there is no rediscovery, so
            // devices added or removed since initialization are not picked up.
            if (!_isInitialized)
            {
                LogMessage("RefreshDevicesAsync: 服务未初始化");
                return;
            }

            await Task.Run(() =>
            {
                LogMessage("RefreshDevicesAsync: 重新读取设备能力...");
                foreach (var wrapper in _devices)
                {
                    try
                    {
                        if (wrapper.Device != null)
                        {
                            // A failed read sets Capability to null. The device then falls back to
                            // one LED and the default effects until a later refresh succeeds.
                            wrapper.Capability = GetDeviceCapability(wrapper.Device);
                        }
                    }
                    catch (Exception ex)
                    {
                        LogMessage($"刷新设备 {wrapper.Index} 失败: {ex.Message}");
                    }
                }
                LogMessage($"RefreshDevicesAsync: 共 {_devices.Count} 个设备");
            });
        }

        public int GetDramDeviceCount()
        {
            return _devices.Count;
        }

        public IEnumerable<(EneDeviceInfo Device, string DeviceName)> GetDramDevicesWithNames()
        {
            LogMessage($"GetDramDevicesWithNames: 返回 {_devices.Count} 个设备");
            // The projection is lazy. Each enumeration of the result reads _devices afresh and
            // builds new EneDeviceInfo objects, while the log line is written once at call time.
            // Effects is the capability's own list, not a copy.
            return _devices.Select(d => (
                Device: new EneDeviceInfo
                {
                    Index = d.Index,
                    Name = d.Capability?.Name ?? "ENE DRAM",
                    LedCount = (int)(d.Capability?.Layout?.LedCount ?? 0),
                    Effects = d.Capability?.Effects ?? new List<EneLedEffect>(),
                    ActiveEffectId = d.ActiveEffectId
                },
                DeviceName: d.FriendlyName ?? $"DIMM {d.Index + 1}"
            ));
        }

        /// <summary>
        /// 获取指定设备支持的 Effect 列表，供前端动态构建效果选择下拉框
        /// 返回设备 Capability 中所有支持的效果，包括名称、ID、是否支持速度/方向/自定义颜色
        /// </summary>
        public List<EneDeviceEffect> GetDeviceEffects(int deviceIndex)
        {
            // An index out of range gives an empty list. The default table is used only for a
            // valid device whose capability has no effect list.
            if (!ValidateDeviceIndex(deviceIndex))
                return new List<EneDeviceEffect>();

            var wrapper = _devices[deviceIndex];
            var result = new List<EneDeviceEffect>();

            if (wrapper.Capability?.Effects != null)
            {
                foreach (var e in wrapper.Capability.Effects)
                {
                    result.Add(new EneDeviceEffect
                    {
                        Name = e.Name,
                        EffectId = e.Id,
                        SupportsSpeed = e.SpeedSupported,
                        SupportsDirection = e.DirectionSupported,
                        SupportsCustomColor = e.CustomColorSupported,
                    });
                }
            }
            else
            {
                // Capability 为空时，返回硬编码默认效果表
                // 确保下拉框不会为空
                result = GetDefaultEffectsList();
            }

            return result;
        }

        public string GetMemoryDeviceFriendlyName(int deviceIndex)
        {
            // Only the name dictionary is checked, so any index gets an answer, even one with no
            // device behind it.
            if (!_memoryDeviceNames.ContainsKey(deviceIndex))
                return $"DIMM {deviceIndex + 1}";
            return _memoryDeviceNames[deviceIndex];
        }

        /// <summary>
        /// 批量设置所有设备的效果（支持每个设备独立参数）
        /// </summary>
        public class DeviceEffectParam
        {
            public int DeviceIndex { get; set; }
            /// <summary>
            /// Matched against "off", "manual" and "static" without regard to case; any other value
            /// goes through MapModeNameToEffectId.
            /// </summary>
            public string ModeName { get; set; }
            /// <summary>
            /// The color defaults to white and is sent only for modes other than off or manual.
            /// </summary>
            public byte ColorR { get; set; } = 255;
            public byte ColorG { get; set; } = 255;
            public byte ColorB { get; set; } = 255;
            /// <summary>
            /// Speed uses the UI scale 0 to 4, where the default 2 means Normal, and is converted
            /// by ConvertSpeedToEneLevel. Direction is passed to the device unchanged.
            /// </summary>
            public uint Speed { get; set; } = 2;
            public uint Direction { get; set; } = 0;
        }

        /// <summary>
        /// 核心方法：批量设置多个设备效果
        /// </summary>
        public async Task SetEffectBatchAsync(List<DeviceEffectParam> paramList)
        {
            // A null or empty list returns without touching any device. All per-device work then
            // runs on a single pool thread.
            if (paramList == null || paramList.Count == 0) return;

            await Task.Run(() =>
            {
                LogMessage($"=== 批量设置效果: {paramList.Count} 个设备 ===");

                // 第一阶段：对所有设备调用 SetEffect
                foreach (var p in paramList)
                {
                    // Invalid indices and wrappers without a device interface are skipped, after
                    // the index check has logged the bad index.
                    if (!ValidateDeviceIndex(p.DeviceIndex)) continue;
                    var dev = _devices[p.DeviceIndex];
                    if (dev.Device == null) continue;

                    if (p.ModeName.Equals("off", StringComparison.OrdinalIgnoreCase) ||
                        p.ModeName.Equals("manual", StringComparison.OrdinalIgnoreCase))
                    {
                        // Off and manual both become Static (1) with every LED black. LastColors
                        // is left untouched, so a later color-based call goes back to the previous
                        // color. The LED count falls back to 1 when the capability or layout is
                        // missing.
                        uint ledCount = dev.Capability?.Layout?.LedCount ?? 1;
                        uint[] colors = CreateColorArray(0, 0, 0, ledCount);
                        try
                        {
                            dev.Device.SetEffect(1, colors, ledCount);
                            dev.ActiveEffectId = 1;
                            LogMessage($"[Batch] device={dev.Index} -> Off (Static+黑色)");
                        }
                        catch (Exception ex)
                        {
                            LogMessage($"[Batch] device={dev.Index} Off 异常: {ex.Message}");
                        }
                    }
                    else
                    {
                        uint effectId = MapModeNameToEffectId(p.ModeName);
                        uint ledCount = dev.Capability?.Layout?.LedCount ?? 1;
                        uint[] colors = CreateColorArray(p.ColorR, p.ColorG, p.ColorB, ledCount);
                        // Maps the UI speed to the device level; for example, 0 (Fastest) gives
                        // 0xFE and 4 (Very Slow) gives 0x02.
                        uint eneSpeed = ConvertSpeedToEneLevel(p.Speed);
                        try
                        {
                            // The returned HRESULT is not checked; only exceptions are logged. On
                            // return, the effect ID and color array are remembered for later speed
                            // and brightness updates.
                            dev.Device.SetEffectOptSpeed(effectId, colors, ledCount, eneSpeed, p.Direction);
                            dev.ActiveEffectId = effectId;
                            dev.LastColors = colors;
                            LogMessage($"[Batch] device={dev.Index} -> effect=0x{effectId:X2}, RGB({p.ColorR},{p.ColorG},{p.ColorB}), speed={eneSpeed}");
                        }
                        catch (Exception ex)
                        {
                            LogMessage($"[Batch] device={dev.Index} SetEffectOptSpeed 异常: {ex.Message}");
                        }
                    }
                }

                // 第二阶段：对动态效果的设备调 Synchronize
                foreach (var p in paramList)
                {
                    if (!ValidateDeviceIndex(p.DeviceIndex)) continue;
                    var dev = _devices[p.DeviceIndex];
                    if (dev.Device == null) continue;

                    bool isOff = p.ModeName.Equals("off", StringComparison.OrdinalIgnoreCase) ||
                                 p.ModeName.Equals("manual", StringComparison.OrdinalIgnoreCase);
                    bool isStatic = p.ModeName.Equals("static", StringComparison.OrdinalIgnoreCase);

                    // Synchronize is sent in a second pass, so every device already has its effect
                    // before any device is synchronized. Off, manual and static requests are left
                    // out.
                    if (!isOff && !isStatic)
                    {
                        try
                        {
                            uint effectId = MapModeNameToEffectId(p.ModeName);
                            dev.Device.Synchronize(effectId, 0);
                            LogMessage($"[Batch] device={dev.Index} -> Synchronize(0x{effectId:X2}, 0)");
                        }
                        catch (Exception ex)
                        {
                            LogMessage($"[Batch] device={dev.Index} Synchronize 异常: {ex.Message}");
                        }
                    }
                }

                LogMessage("=== 批量设置效果完成 ===");
            });
        }

        // ==================== 效果控制 ====================
        public async Task SetActiveModeAsync(int deviceIndex, string modeName)
        {
            // The index is checked before the pool hop, and the wrapper is read inside it.
            if (!ValidateDeviceIndex(deviceIndex)) return;

            await Task.Run(() =>
            {
                var dev = _devices[deviceIndex];

                if (modeName.Equals("off", StringComparison.OrdinalIgnoreCase) ||
                    modeName.Equals("manual", StringComparison.OrdinalIgnoreCase))
                {
                    // Off and manual go to SetDeviceOff (black Static), which changes
                    // ActiveEffectId but not LastColors.
                    SetDeviceOff(dev);
                    return;
                }

                uint effectId = MapModeNameToEffectId(modeName);
                LogMessage($"SetActiveModeAsync: device={deviceIndex}, mode={modeName} -> effectId=0x{effectId:X2}");

                uint ledCount = dev.Capability?.Layout?.LedCount ?? 1;
                // Reuses the last color array so that a mode switch keeps the user's color. A
                // white array sized to the LED count is the fallback when nothing is stored.
                uint[] colors = dev.LastColors ?? CreateColorArray(255, 255, 255, ledCount);

                // The count passed is the array's own length, so a stored array is sent whole even
                // if its size differs from the current LED count.
                SetDeviceEffect(dev, effectId, colors, (uint)colors.Length);
                // Recorded even when SetDeviceEffect failed, because that helper logs errors
                // instead of reporting them.
                dev.ActiveEffectId = effectId;
            });
        }

        public async Task SetStaticColor(int deviceIndex, byte r, byte g, byte b)
        {
            if (!ValidateDeviceIndex(deviceIndex)) return;

            await Task.Run(() =>
            {
                var dev = _devices[deviceIndex];
                uint ledCount = dev.Capability?.Layout?.LedCount ?? 1;
                // Every LED gets the same COLORREF; for example, RGB (255,128,0) becomes
                // 0x000080FF. SetDeviceEffect also stores the array as LastColors.
                uint[] colors = CreateColorArray(r, g, b, ledCount);

                SetDeviceEffect(dev, 1, colors, ledCount);
                dev.ActiveEffectId = 1;

                LogMessage($"SetStaticColor: device={deviceIndex}, RGB({r},{g},{b}), leds={ledCount}");
            });
        }

        /// <summary>
        /// 更新模式颜色 - 只刷新 colors 值参数，不重设模式
        /// </summary>
        public async Task UpdateModeColorAsync(
            int deviceIndex, byte r, byte g, byte b)
        {
            if (!ValidateDeviceIndex(deviceIndex)) return;

            await Task.Run(() =>
            {
                var dev = _devices[deviceIndex];
                // Uses the effect the device was last set to. The initial 0xFF, meaning no effect
                // applied since discovery, is not color-customizable, so colors are ignored until
                // a mode has been applied.
                uint effectId = dev.ActiveEffectId;

                if (!IsColorCustomizable(effectId))
                {
                    LogMessage($"UpdateModeColorAsync: 效果0x{effectId:X2}不支持自定义颜色，跳过");
                    return;
                }

                uint ledCount = dev.Capability?.Layout?.LedCount ?? 1;
                uint[] colors = CreateColorArray(r, g, b, ledCount);
                // Reapplies the current effect with the new colors through plain SetEffect, which
                // also stores them in LastColors.
                SetDeviceEffect(dev, effectId, colors, ledCount);

                LogMessage($"UpdateModeColorAsync: device={deviceIndex}, effectId=0x{effectId:X2}, RGB({r},{g},{b})");
            });
        }

        /// <summary>
        /// 更新模式速度 - 只刷新 speed 参数
        /// </summary>
        public async Task UpdateModeSpeedAsync(
            int deviceIndex, string modeName, uint speed)
        {
            if (!ValidateDeviceIndex(deviceIndex)) return;

            await Task.Run(() =>
            {
                var dev = _devices[deviceIndex];
                if (dev.Device == null) return;

                // The effect comes from the mode name passed in, not from ActiveEffectId.
                uint effectId = MapModeNameToEffectId(modeName);
                // For example, UI speed 3 (Slow) becomes device level 1.
                uint eneSpeed = ConvertSpeedToEneLevel(speed);

                uint ledCount = dev.Capability?.Layout?.LedCount ?? 1;
                // Colors come from LastColors or a white fallback, so the speed change keeps the
                // current color.
                uint[] colors = CreateColorArrayFromCurrent(dev, ledCount);

                try
                {
                    // Direction is fixed at 0 here. Neither ActiveEffectId nor LastColors is
                    // updated by a speed change.
                    int hr = dev.Device.SetEffectOptSpeed(effectId, colors, ledCount, eneSpeed, 0);
                    LogMessage($"SetEffectOptSpeed: device={deviceIndex}, effectId=0x{effectId:X2}, speed=0x{eneSpeed:X2}, hr=0x{hr:X8}");
                }
                catch (Exception ex)
                {
                    LogMessage($"SetEffectOptSpeed 异常: {ex.Message}");
                }
            });
        }

        /// <summary>
        /// 更新模式亮度 - 亮度用 RGB × brightness/255 计算
        /// </summary>
        public async Task UpdateModeBrightnessAsync(
            int deviceIndex, string modeName, uint brightness)
        {
            if (!ValidateDeviceIndex(deviceIndex)) return;

            await Task.Run(() =>
            {
                var dev = _devices[deviceIndex];
                // The effect again comes from modeName. Fixed-color effects such as Rainbow skip
                // the adjustment entirely.
                uint effectId = MapModeNameToEffectId(modeName);

                if (!IsColorCustomizable(effectId))
                {
                    LogMessage($"UpdateModeBrightnessAsync: 效果0x{effectId:X2}颜色固定，跳过亮度调整");
                    return;
                }

                uint ledCount = dev.Capability?.Layout?.LedCount ?? 1;
                uint[] baseColors = CreateColorArrayFromCurrent(dev, ledCount);
                // The array is cloned because CreateColorArrayFromCurrent can return the stored
                // LastColors array itself. Scaling it in place would make brightness compound on
                // every call.
                uint[] colors = (uint[])baseColors.Clone();

                if (colors != null && colors.Length > 0)
                {
                    // Each COLORREF is split into R (bits 0–7), G (8–15) and B (16–23), scaled and
                    // repacked. Casting truncates: at brightness 128 the ratio is about 0.502, so
                    // a channel of 200 becomes 100 and a channel of 10 becomes 5.
                    double ratio = brightness / 255.0;
                    for (int i = 0; i < colors.Length; i++)
                    {
                        byte origR = (byte)(colors[i] & 0xFF);
                        byte origG = (byte)((colors[i] >> 8) & 0xFF);
                        byte origB = (byte)((colors[i] >> 16) & 0xFF);
                        colors[i] = MakeColorRef(
                            (byte)(origR * ratio),
                            (byte)(origG * ratio),
                            (byte)(origB * ratio));
                    }
                    SetDeviceEffect(dev, effectId, colors, ledCount);
                    // SetDeviceEffect has just stored the scaled array in LastColors. This line
                    // puts the unscaled base back, so the next brightness change starts from the
                    // full color.
                    dev.LastColors = baseColors; // 保留未缩放的颜色，亮度不叠加
                }

                LogMessage($"UpdateModeBrightnessAsync: device={deviceIndex}, brightness={brightness}");
            });
        }

        /// <summary>
        /// With no devices, a single discovery pass runs (no retry loop) and the service is marked
        /// initialized on success. With devices, only capabilities are reread, and true is returned
        /// whatever the refresh did.
        /// </summary>
        public async Task<bool> CheckAndReconnectAsync()
        {
            try
            {
                if (_devices.Count == 0)
                {
                    LogMessage("CheckAndReconnectAsync: 无设备，尝试重新发现...");
                    await Task.Run(() =>
                    {
                        CoInitializeForThread();
                        DiscoverAndEnumerateDevices();
                    });

                    if (_devices.Count > 0)
                    {
                        await InitializeMemoryDeviceNamesAsync();
                        _isInitialized = true;
                        return true;
                    }
                    return false;
                }

                await RefreshDevicesAsync();
                return true;
            }
            catch (Exception ex)
            {
                LogMessage($"CheckAndReconnectAsync 失败: {ex.Message}");
                return false;
            }
        }

        // ==================== 显卡灯效 ====================
        /// <summary>
        /// 设置显卡灯效：经 GraphicsI2cService 写模式寄存器 0x10（同 TurnOffGraphicsAsync）。
        /// 调用方只用 "off"（0x07）；显卡只有一个 I2C 控制器，deviceId 只记入日志。
        /// </summary>
        public async Task<bool> SetGraphicsLedEffectAsync(int deviceId, string modeName, byte r, byte g, byte b, uint speed)
        {
            // Only "off" is accepted. Any other mode returns false without touching the hardware,
            // and the color and speed arguments are not used.
            if (!modeName.Equals("off", StringComparison.OrdinalIgnoreCase))
            {
                LogMessage($"SetGraphicsLedEffectAsync: 不支持的模式 {modeName}");
                return false;
            }

            return await Task.Run(() =>
            {
                using var gpuService = new GraphicsI2cService();
                // A new GraphicsI2cService is created and disposed on every call. Because &&
                // short-circuits, the register write happens only after Initialize returns true.
                bool result = gpuService.Initialize() && gpuService.WriteByte(0x10, 0x07);
                LogMessage($"SetGraphicsLedEffectAsync: device={deviceId}, mode=off, result={result}");
                return result;
            });
        }
        // ==================== COLORREF 格式辅助 ====================
        /// <summary>
        /// 将 RGB 转换为 COLORREF (0x00BBGGRR 格式)
        /// </summary>
        private static uint MakeColorRef(byte r, byte g, byte b) =>
            (uint)(r | (g << 8) | (b << 16));

        /// <summary>
        /// 创建颜色数组 - 每个 LED 使用相同颜色
        /// </summary>
        private static uint[] CreateColorArray(byte r, byte g, byte b, uint ledCount)
        {
            // For example, ledCount 5 with RGB (0,0,255) gives five entries of 0x00FF0000. A
            // ledCount of 0 gives an empty array.
            uint colorRef = MakeColorRef(r, g, b);
            uint[] arr = new uint[ledCount];
            for (int i = 0; i < (int)ledCount; i++)
            {
                arr[i] = colorRef;
            }
            return arr;
        }

        /// <summary>
        /// 从当前状态读取颜色，不存在则返回白色
        /// </summary>
        private uint[] CreateColorArrayFromCurrent(EneDeviceWrapper dev, uint ledCount)
        {
            if (dev.LastColors != null && dev.LastColors.Length > 0)
            {
                // Returns the stored array itself, not a copy, and ignores ledCount. A caller that
                // changes the result must clone it first, as UpdateModeBrightnessAsync does.
                return dev.LastColors;
            }
            return CreateColorArray(255, 255, 255, ledCount);
        }

        // ==================== SetEffect 封装 ====================
        private void SetDeviceEffect(EneDeviceWrapper dev, uint effectId, uint[]? colors, uint colorCount)
        {
            // Shared by the single-device methods. It fills null colors from LastColors or white,
            // stores the array as LastColors, and logs failures instead of throwing.
            if (dev.Device == null)
            {
                LogMessage($"SetDeviceEffect: 设备 {dev.Index} 接口无效");
                return;
            }

            try
            {
                if (colors == null)
                {
                    colors = dev.LastColors ?? CreateColorArray(255, 255, 255, dev.Capability?.Layout?.LedCount ?? 1);
                    colorCount = (uint)colors.Length;
                }

                // Stored before SetEffect, so LastColors changes even when the call that follows
                // fails.
                dev.LastColors = colors;

                int hr = dev.Device!.SetEffect(effectId, colors, colorCount);

                // Negative HRESULTs are failures. Positive success codes pass without a log line.
                if (hr < 0)
                {
                    LogMessage($"SetEffect 失败: hr=0x{hr:X8}, effectId=0x{effectId:X2}");
                }
            }
            catch (Exception ex)
            {
                LogMessage($"SetDeviceEffect 异常: {ex.Message}");
            }
        }

        private void SetDeviceOff(EneDeviceWrapper dev)
        {
            if (dev.Device == null) return;
            try
            {
                // Off is emulated as Static (1) with all LEDs black rather than with a separate
                // off ID. LastColors is kept, so the previous color comes back when a color mode
                // is set again.
                uint ledCount = dev.Capability?.Layout?.LedCount ?? 1;
                uint[] colors = CreateColorArray(0, 0, 0, ledCount);
                int hr = dev.Device.SetEffect(1, colors, ledCount);
                dev.ActiveEffectId = 1;
                LogMessage($"SetDeviceOff: device={dev.Index}, hr=0x{hr:X8} (Static+黑色)");
            }
            catch (Exception ex)
            {
                LogMessage($"SetDeviceOff 异常: {ex.Message}");
            }
        }

        private bool ValidateDeviceIndex(int deviceIndex)
        {
            // The valid range is 0 to Count−1 of the current list, so every index is rejected
            // after Dispose or after a discovery that found nothing.
            if (deviceIndex < 0 || deviceIndex >= _devices.Count)
            {
                LogMessage($"无效的设备索引: {deviceIndex}, 当前设备数: {_devices.Count}");
                return false;
            }
            return true;
        }

        // Rainbow, SpectrumCycle, RainbowComet, FlashAndDash, Wave 等不支持颜色
        // 这些 Effect 由设备自行处理颜色
        // 支持自定义颜色的只有: Static(1), Breathing(2), Flashing(3), Chase(7), ChaseFade(9), Manual(0)
        private static bool IsColorCustomizable(uint effectId)
        {
            // Any other ID returns false, including 0xFF (no effect applied yet) and every
            // rainbow-type effect.
            return effectId switch
            {
                0 => true,   // Manual
                1 => true,   // Static
                2 => true,   // Breathing
                3 => true,   // Flashing
                7 => true,   // Chase
                9 => true,   // Chase Fade
                _ => false,
            };
        }

        public static uint MapModeNameToEffectId(string modeName)
        {
            // Matching ignores case through ToLower, and a null name falls to the discard arm.
            // Display names and raw device names are both accepted; for example, "Moving Flash"
            // and "Chase Fade" both give 9.
            return modeName?.ToLower() switch
            {
                "off" => 0xFF,
                "static" => 1,
                "manual" => 0,
                "breathing" => 2,
                "flashing" or "strobing" => 3,
                "spectrum cycle" or "color cycle" or "colorcycle" => 4,
                "rainbow" => 5,
                "breath rainbow" => 6,
                "chase" or "comet" => 7,
                "rainbow comet" => 8,
                "chase fade" or "moving flash" => 9,
                "flash and dash" => 10,
                "wave" => 11,
                "glowing yoyo" => 12,
                "random flicker" or "starry night" => 13,
                "default" => 0xFF,
                _ => 1,                            // 未知模式降级到 Static，不是 Manual
            };
        }

        public static string MapEffectIdToModeName(uint effectId)
        {
            // Reverses MapModeNameToEffectId for IDs 1 to 13. 0 reads back as Off, and any other
            // value, including 0xFF, reads back as Static.
            return effectId switch
            {
                1 => "Static",
                0 => "Off",
                2 => "Breathing",
                3 => "Flashing",
                4 => "Spectrum Cycle",
                5 => "Rainbow",
                6 => "Breath Rainbow",
                7 => "Chase",
                8 => "Rainbow Comet",
                9 => "Chase Fade",
                10 => "Flash and Dash",
                11 => "Wave",
                12 => "Glowing Yoyo",
                13 => "Random Flicker",
                _ => "Static", // 回退到 Static（非 Manual）
            };
        }

        /// <summary>
        /// 前端速度 (0=Fastest, 1=Fast, 2=Normal, 3=Slow, 4=Very Slow) → ENE 速度级别
        /// </summary>
        private static uint ConvertSpeedToEneLevel(uint speed) => speed switch
        {
            0 => 0xFE, // UI "Fastest" → ENE 254
            1 => 0xFF, // UI "Fast"    → ENE 255
            2 => 0x00, // UI "Normal"  → ENE 0
            3 => 0x01, // UI "Slow"    → ENE 1
            4 => 0x02, // UI "Very Slow" → ENE 2
            _ => 0x00
        };

        /// <summary>
        /// Fallback list for a valid device with no capability effects. Unlike BuildDefaultEffects,
        /// it includes an Off entry with ID 0xFF.
        /// </summary>
        private static List<EneDeviceEffect> GetDefaultEffectsList() => new()
        {
            new() { Name = "Off", EffectId = 0xFF, SupportsSpeed = false, SupportsCustomColor = false },
            new() { Name = "Static", EffectId = 1, SupportsSpeed = false, SupportsCustomColor = true },
            new() { Name = "Breathing", EffectId = 2, SupportsSpeed = true, SupportsCustomColor = true },
            new() { Name = "Flashing", EffectId = 3, SupportsSpeed = true, SupportsCustomColor = true },
            new() { Name = "Spectrum Cycle", EffectId = 4, SupportsSpeed = true, SupportsCustomColor = false },
            new() { Name = "Chase Fade", EffectId = 9, SupportsSpeed = true, SupportsCustomColor = true },
            new() { Name = "Chase", EffectId = 7, SupportsSpeed = true, SupportsCustomColor = true },
            new() { Name = "Rainbow", EffectId = 5, SupportsSpeed = true, SupportsCustomColor = false },
            new() { Name = "Random Flicker", EffectId = 13, SupportsSpeed = true, SupportsCustomColor = false },
        };

        // ==================== 资源清理 ====================
        public void Dispose()
        {
            LogMessage("开始清理EneLedService资源...");
            try
            {
                // Device wrappers are released before the HAL objects that produced them. Each
                // release has its own try, so one failure does not stop the rest.
                foreach (var wrapper in _devices)
                {
                    try
                    {
                        if (wrapper.Device != null)
                            Marshal.FinalReleaseComObject(wrapper.Device);
                    }
                    catch (Exception ex)
                    {
                        LogMessage($"释放设备 {wrapper.Index} 失败: {ex.Message}");
                    }
                }
                _devices.Clear();

                foreach (var inst in _halInstances)
                {
                    try
                    {
                        if (inst != null)
                            Marshal.FinalReleaseComObject(inst);
                    }
                    catch (Exception ex)
                    {
                        LogMessage($"释放HAL对象失败: {ex.Message}");
                    }
                }
                _halInstances.Clear();

                _memoryDeviceNames.Clear();
                // With the lists emptied and the flag cleared, a later InitializeAsync runs
                // discovery from scratch.
                _isInitialized = false;

                LogMessage("EneLedService资源清理完成");
            }
            catch (Exception ex)
            {
                LogMessage($"Dispose error: {ex.Message}");
            }
        }

        // ==================== 设备封装 ====================
        private class EneDeviceWrapper
        {
            /// <summary>
            /// Equals the wrapper's position in _devices at the time it was created.
            /// </summary>
            public int Index { get; set; }
            /// <summary>
            /// Discovery always sets this from a successful IAacLedDevice cast.
            /// </summary>
            public IAacLedDevice? Device { get; set; }
            /// <summary>
            /// Null when GetCapability failed or returned no data, on discovery or on a later
            /// refresh.
            /// </summary>
            public EneLedCapability? Capability { get; set; }
            /// <summary>
            /// First set from the capability name, then replaced by the DIMM label.
            /// </summary>
            public string? FriendlyName { get; set; }
            /// <summary>
            /// The colors last sent with an effect. Mode switches, speed updates and brightness
            /// scaling reuse them.
            /// </summary>
            public uint[]? LastColors { get; set; }
            /// <summary>
            /// 0xFF means no effect has been applied since discovery. It is not color-customizable,
            /// so UpdateModeColorAsync does nothing until a mode is set.
            /// </summary>
            public uint ActiveEffectId { get; set; } = 0xFF;
        }

    }
}
