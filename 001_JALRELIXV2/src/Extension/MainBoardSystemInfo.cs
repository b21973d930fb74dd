/*
 * Reads the baseboard product and manufacturer strings from the registry on Windows. Elsewhere, or
 * when the key or a value is missing or is not a string, the fields stay empty.
 */
using System;
using Microsoft.Win32;

namespace JALRELIX.V2.Extension
{
    /// <summary>
    /// 主板信息：产品名称与制造商（Windows 保存在 HKLM\HARDWARE\DESCRIPTION\System\BIOS）
    /// </summary>
    public class MainBoardSystemInfo
    {
        public string HwProductName { get; set; } = "";

        public string HwManufacturer { get; set; } = "";

        /// <summary>
        /// 读取当前主板的产品名称与制造商
        /// </summary>
        public static MainBoardSystemInfo GetSystemInfo()
        {
            MainBoardSystemInfo info = new MainBoardSystemInfo();
            // The check keeps Registry calls off other platforms, where Microsoft.Win32.Registry
            // is not supported.
            if (OperatingSystem.IsWindows())
            {
                using RegistryKey key = Registry.LocalMachine.OpenSubKey(@"HARDWARE\DESCRIPTION\System\BIOS");
                info.HwProductName = key?.GetValue("BaseBoardProduct") as string ?? "";
                info.HwManufacturer = key?.GetValue("BaseBoardManufacturer") as string ?? "";
            }
            return info;
        }
    }
}
