/*
 * Stores the memory device list, the selected device IDs, a set of mode parameters per device
 * keyed by device ID, and a master switch, all as one JSON document. Load falls back to a fresh
 * default on any failure. Save creates the target directory first and lets write errors propagate
 * to the caller.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace JALRELIX.V2.Config.LightAdjustment
{
    /// <summary>
    /// 内存设备配置（MemoryService/memory_device_config.json）：设备勾选状态与每个设备的模式参数
    /// </summary>
    public class MemoryDeviceConfig
    {
        /// <summary>
        /// Collections start out initialised, so a new instance, or one loaded from JSON that lacks
        /// these keys, has empty rather than null collections. An explicit JSON null would still
        /// set them to null.
        /// </summary>
        public List<MemoryDeviceItem> Devices { get; set; } = new List<MemoryDeviceItem>();

        /// <summary>
        /// 当前选中的设备ID列表
        /// </summary>
        public List<int> CurrentSelectedDeviceIds { get; set; } = new List<int>();

        /// <summary>
        /// 每个设备的模式配置 - Key: 设备ID
        /// </summary>
        public Dictionary<int, MemoryModeConfig> DeviceModeConfigs { get; set; } = new Dictionary<int, MemoryModeConfig>();

        /// <summary>
        /// 内存设备总开关
        /// </summary>
        public bool IsMemorySelectAll { get; set; } = false;

        /// <summary>
        /// 从JSON文件加载配置，文件不存在时返回默认配置
        /// </summary>
        public static MemoryDeviceConfig Load(string filePath)
        {
            try
            {
                if (File.Exists(filePath))
                {
                    return JsonConvert.DeserializeObject<MemoryDeviceConfig>(File.ReadAllText(filePath)) ?? new MemoryDeviceConfig();
                }
            }
            catch (Exception)
            {
            }
            return new MemoryDeviceConfig();
        }

        /// <summary>
        /// 保存配置到JSON文件（目录不存在时创建）
        /// </summary>
        public void Save(string filePath)
        {
            try
            {
                // For a bare file name such as config.json, GetDirectoryName gives an empty
                // string. The check then skips CreateDirectory, which throws on an empty path.
                string directory = Path.GetDirectoryName(filePath);
                if (!string.IsNullOrEmpty(directory))
                {
                    Directory.CreateDirectory(directory);
                }
                File.WriteAllText(filePath, JsonConvert.SerializeObject(this, Formatting.Indented));
            }
            catch (Exception)
            {
                throw;
            }
        }
    }

    /// <summary>
    /// 内存设备项
    /// </summary>
    public class MemoryDeviceItem
    {
        public string Name { get; set; }

        /// <summary>
        /// The value -1 marks an item whose DeviceId was never assigned.
        /// </summary>
        public int DeviceId { get; set; } = -1;

        /// <summary>
        /// 设备是否开启
        /// </summary>
        public bool IsChecked { get; set; }
    }

    /// <summary>
    /// 单个内存设备的模式参数（默认值同 MemoryDeviceSoftMemory）
    /// </summary>
    public class MemoryModeConfig
    {
        public string SelectedModeName { get; set; } = "";
        public int SelectedModeIndex { get; set; } = 0;
        /// <summary>
        /// Brightness and Speed here are small integer levels that default to 2, unlike the 0 to
        /// 100 doubles of DeviceLightingConfig. The colour channels are ints, so their type does
        /// not limit them to 0 to 255.
        /// </summary>
        public int Brightness { get; set; } = 2;
        public int Speed { get; set; } = 2;
        public int ColorR { get; set; } = 255;
        public int ColorG { get; set; } = 255;
        public int ColorB { get; set; } = 255;
        public double HSVBrightness { get; set; } = 100.0;
        public double CirThumbPointX { get; set; } = 140.0;
        public double CirThumbPointY { get; set; } = 140.0;
    }
}
