/*
 * Reads and sets an AmbientLightingEnabled DWORD stored under each lighting device subkey in the
 * current user's registry hive. Device subkeys are matched by a substring of their names. Setting
 * writes 1 or 0 to every match, or to every device subkey when none match. Reading uses the same
 * matching and the same all-devices fallback, and returns the value of the first device that has
 * one. Setting swallows all errors, so it never throws to callers.
 */
using System;
using System.Linq;
using Microsoft.Win32;
using System.IO;

namespace JALRELIX.V2.Services
{
    /// <summary>
    /// Windows动态光效服务，用于控制Windows系统的动态光效开关
    /// </summary>
    public class WindowsDynamicLightingService
    {
        private const string BaseRegistryPath = @"Software\Microsoft\Lighting\Devices";
        /// <summary>
        /// Matched as a case-sensitive substring anywhere in the subkey name, not only as a prefix.
        /// </summary>
        private const string SearchKeyword = "HID#VID_2E82"; // 搜索包含此关键词的子项
        private const string ValueName = "AmbientLightingEnabled";

        /// <summary>
        /// 检查动态光效是否已启用
        /// </summary>
        /// <returns>true表示已启用，false表示已禁用</returns>
        public bool IsAmbientLightingEnabled()
        {
            if (string.IsNullOrEmpty(BaseRegistryPath))
                return false;

            // 尝试从当前用户注册表读取（SetAmbientLightingEnabled 写入的设备子项）
            string[] deviceKeys = FindDeviceKeys(Registry.CurrentUser, BaseRegistryPath, SearchKeyword);
            // With no matching device, falls back to every subkey, since any name contains the
            // empty string.
            if (deviceKeys.Length == 0)
                deviceKeys = FindDeviceKeys(Registry.CurrentUser, BaseRegistryPath, string.Empty);
            // Takes the first device, in registry enumeration order, that has the value; devices
            // lacking it are skipped, and if none has it the result is false.
            object currentUserValue = deviceKeys
                .Select(deviceKey => ReadRegistryValue(Registry.CurrentUser, deviceKey, ValueName))
                .FirstOrDefault(value => value != null);

            if (currentUserValue != null)
            {
                // Treats exactly 1 as enabled and any other integer as disabled; the value must be
                // stored as a DWORD for the int cast to succeed.
                return (int)currentUserValue == 1;
            }

            return false;
        }

        /// <summary>
        /// 设置动态光效开关
        /// </summary>
        /// <param name="enabled">true表示启用，false表示禁用</param>
        public void SetAmbientLightingEnabled(bool enabled)
        {
            try
            {
                // 查找所有包含HID#VID_2E82的子项
                string[] deviceKeys = FindDeviceKeys(Registry.CurrentUser, BaseRegistryPath, SearchKeyword);
                
                // Every matching device gets the same value, so several devices are switched
                // together.
                foreach (string deviceKey in deviceKeys)
                {
                    if (deviceKey != null)
                    {
                        int value = enabled ? 1 : 0;
                        WriteRegistryValue(Registry.CurrentUser, deviceKey, ValueName, value);
                    }
                }

                // 如果没有找到特定设备，则尝试为所有子项设置
                if (deviceKeys.Length == 0)
                {
                    // Fallback for when no subkey matched: writes to every subkey under the
                    // devices key; if that key itself is missing, nothing is written.
                    SetAmbientLightingOnAllDevices(enabled);
                }
            }
            catch (Exception)
            {
                // 忽略错误，不抛出异常，避免影响应用程序其他功能
            }
        }

        /// <summary>
        /// 为所有设备设置动态光效
        /// </summary>
        /// <param name="enabled">true表示启用，false表示禁用</param>
        private void SetAmbientLightingOnAllDevices(bool enabled)
        {
            try
            {
                // 获取Devices下的所有子项
                using (RegistryKey baseKey = Registry.CurrentUser.OpenSubKey(BaseRegistryPath))
                {
                    if (baseKey != null)
                    {
                        string[] subKeyNames = baseKey.GetSubKeyNames();
                        foreach (string subKeyName in subKeyNames)
                        {
                            // 构建完整子项路径
                            string subKeyPath = Path.Combine(BaseRegistryPath, subKeyName);
                            int value = enabled ? 1 : 0;
                            WriteRegistryValue(Registry.CurrentUser, subKeyPath, ValueName, value);
                        }
                    }
                }
            }
            catch (Exception)
            {
                // 忽略错误，不抛出异常，避免影响应用程序其他功能
            }
        }

        /// <summary>
        /// 查找包含特定关键词的设备子项
        /// </summary>
        /// <param name="baseKey">基础注册表键</param>
        /// <param name="baseRegistryPath">基础注册表路径</param>
        /// <param name="searchKeyword">搜索关键词</param>
        /// <returns>匹配的设备子项路径数组</returns>
        private static string[] FindDeviceKeys(RegistryKey baseKey, string baseRegistryPath, string searchKeyword)
        {
            // Opened read-only; a missing devices key yields an empty array rather than null, so
            // callers can test Length.
            using (RegistryKey devicesKey = baseKey.OpenSubKey(baseRegistryPath))
            {
                if (devicesKey != null)
                {
                    string[] subKeyNames = devicesKey.GetSubKeyNames();
                    // Returns paths relative to the hive: a subkey named X becomes
                    // Software\Microsoft\Lighting\Devices\X, because Path.Combine joins with a
                    // backslash on Windows, the same separator the registry uses.
                    return subKeyNames
                        .Where(subKeyName => subKeyName.Contains(searchKeyword))
                        .Select(subKeyName => Path.Combine(baseRegistryPath, subKeyName))
                        .ToArray();
                }
            }
            return Array.Empty<string>();
        }

        /// <summary>
        /// 读取注册表值
        /// </summary>
        /// <param name="baseKey">基础注册表键</param>
        /// <param name="keyPath">注册表路径</param>
        /// <param name="valueName">值名称</param>
        /// <returns>注册表值，如果失败则返回null</returns>
        private static object ReadRegistryValue(RegistryKey baseKey, string keyPath, string valueName)
        {
            using (RegistryKey key = baseKey.OpenSubKey(keyPath))
            {
                if (key != null)
                {
                    // GetValue returns null when the value is absent, which the read path treats
                    // as no data for that device.
                    return key.GetValue(valueName);
                }
            }
            return null;
        }

        /// <summary>
        /// 写入注册表值
        /// </summary>
        /// <param name="baseKey">基础注册表键</param>
        /// <param name="keyPath">注册表路径</param>
        /// <param name="valueName">值名称</param>
        /// <param name="value">要设置的值</param>
        private static void WriteRegistryValue(RegistryKey baseKey, string keyPath, string valueName, int value)
        {
            // CreateSubKey opens the key for writing and creates it if absent.
            using (RegistryKey key = baseKey.CreateSubKey(keyPath))
            {
                if (key != null)
                {
                    // Stored as REG_DWORD, the kind the read path's int cast expects.
                    key.SetValue(valueName, value, RegistryValueKind.DWord);
                }
            }
        }

        /// <summary>
        /// 禁用动态光效
        /// </summary>
        public void DisableDynamicLighting()
        {
            SetAmbientLightingEnabled(false);
        }

        /// <summary>
        /// 启用动态光效
        /// </summary>
        public void EnableDynamicLighting()
        {
            SetAmbientLightingEnabled(true);
        }
    }
}
