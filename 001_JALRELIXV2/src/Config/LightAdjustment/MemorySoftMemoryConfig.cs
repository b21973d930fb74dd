/*
 * Keeps memory-device lighting settings per device in a dictionary keyed by device name, saved as
 * indented JSON with a version string and a timestamp. Load gives an empty configuration when the
 * file is missing or cannot be parsed. Save creates the folder, stamps LastUpdated and lets write
 * errors reach the caller. The accessors treat a null or empty name as absent: lookup returns
 * null, set ignores it, and the check and removal return false. MemoryDeviceSoftMemory converts to
 * and from MemoryModeConfig, and both conversions into it clear IsFirstTimeConfig, so configured
 * entries can be told apart from fresh ones.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace JALRELIX.V2.Config.LightAdjustment
{
    /// <summary>
    /// 内存设备软件记忆配置主类 - 按设备存储配置
    /// 支持每个设备独立保存和恢复配置，包括首次配置默认值
    /// </summary>
    public class MemorySoftMemoryConfig
    {
        /// <summary>
        /// 设备配置字典 - Key: 设备名称, Value: 设备配置
        /// </summary>
        [JsonProperty("DeviceConfigs")]
        public Dictionary<string, MemoryDeviceSoftMemory> DeviceConfigs { get; set; } = new Dictionary<string, MemoryDeviceSoftMemory>();

        /// <summary>
        /// 配置版本号
        /// </summary>
        [JsonProperty("Version")]
        public string Version { get; set; } = "1.0";

        /// <summary>
        /// 最后更新时间
        /// </summary>
        [JsonProperty("LastUpdated")]
        public DateTime LastUpdated { get; set; } = DateTime.Now;

        /// <summary>
        /// 从文件加载配置
        /// </summary>
        public static MemorySoftMemoryConfig Load(string filePath)
        {
            try
            {
                if (File.Exists(filePath))
                {
                    string jsonContent = File.ReadAllText(filePath);
                    // Deserialized keys use the dictionary's default string comparison, which is
                    // case sensitive: MemA and mema are two separate devices.
                    return JsonConvert.DeserializeObject<MemorySoftMemoryConfig>(jsonContent) ?? new MemorySoftMemoryConfig();
                }
            }
            catch (Exception)
            {
                // 如果加载失败，返回空配置
            }

            // Also reached after any read or parse exception, so a damaged file becomes an empty
            // configuration without notice.
            return new MemorySoftMemoryConfig();
        }

        /// <summary>
        /// 保存配置到文件
        /// </summary>
        public void Save(string filePath)
        {
            try
            {
                // 确保目录存在
                string directory = Path.GetDirectoryName(filePath);
                // For a bare file name, GetDirectoryName yields no directory part. No folder is
                // then created, and the file is written relative to the current working directory.
                if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
                {
                    // CreateDirectory also creates any missing parent folders.
                    Directory.CreateDirectory(directory);
                }

                // 更新最后更新时间
                LastUpdated = DateTime.Now;

                // 序列化并保存
                string jsonContent = JsonConvert.SerializeObject(this, Formatting.Indented);
                File.WriteAllText(filePath, jsonContent);
            }
            catch (Exception)
            {
                // Failures propagate to the caller, and by then LastUpdated has already been
                // changed in memory.
                throw;
            }
        }

        /// <summary>
        /// 获取指定设备的配置
        /// </summary>
        public MemoryDeviceSoftMemory GetDeviceConfig(string deviceName)
        {
            if (string.IsNullOrEmpty(deviceName))
                return null;

            // TryGetValue leaves config null for an unknown name, so a missing device and an empty
            // name both return null.
            DeviceConfigs.TryGetValue(deviceName, out var config);
            return config;
        }

        /// <summary>
        /// 设置或更新设备配置
        /// </summary>
        public void SetDeviceConfig(string deviceName, MemoryDeviceSoftMemory config)
        {
            // A null or empty name, or a null config, is ignored without any signal.
            if (string.IsNullOrEmpty(deviceName) || config == null)
                return;

            // The indexer adds a new entry or replaces an existing one. It stores the given object
            // itself, so later edits to that object show up in the dictionary and in the next
            // Save.
            DeviceConfigs[deviceName] = config;
        }

        /// <summary>
        /// 检查是否存在指定设备的配置
        /// </summary>
        public bool HasDeviceConfig(string deviceName)
        {
            return !string.IsNullOrEmpty(deviceName) && DeviceConfigs.ContainsKey(deviceName);
        }

        /// <summary>
        /// 删除指定设备的配置
        /// </summary>
        public bool RemoveDeviceConfig(string deviceName)
        {
            if (string.IsNullOrEmpty(deviceName))
                return false;

            // Remove returns false when no entry has this name.
            return DeviceConfigs.Remove(deviceName);
        }

        /// <summary>
        /// 清除所有设备配置
        /// </summary>
        public void ClearAllConfigs()
        {
            // Only the in-memory dictionary is emptied; the file keeps its entries until Save is
            // called.
            DeviceConfigs.Clear();
        }

        /// <summary>
        /// 获取所有已配置的设备名称列表
        /// </summary>
        public List<string> GetConfiguredDeviceNames()
        {
            // Returns a copy of the keys, so adding or removing devices afterwards does not change
            // this list.
            return new List<string>(DeviceConfigs.Keys);
        }
    }

    /// <summary>
    /// 单个内存设备的软件记忆配置
    /// 包含设备标识、模式配置和状态信息
    /// </summary>
    public class MemoryDeviceSoftMemory
    {
        /// <summary>
        /// 设备名称
        /// </summary>
        [JsonProperty("DeviceName")]
        public string DeviceName { get; set; } = "";

        /// <summary>
        /// 设备ID
        /// </summary>
        [JsonProperty("DeviceId")]
        public int DeviceId { get; set; } = -1;

        /// <summary>
        /// 选中的模式名称
        /// </summary>
        [JsonProperty("ModeName")]
        public string ModeName { get; set; } = "";

        /// <summary>
        /// 选中的模式索引
        /// </summary>
        [JsonProperty("ModeIndex")]
        public int ModeIndex { get; set; } = 0;

        /// <summary>
        /// 模式显示名称
        /// </summary>
        [JsonProperty("ModeDisplayName")]
        public string ModeDisplayName { get; set; } = "";

        /// <summary>
        /// 亮度值
        /// </summary>
        [JsonProperty("Brightness")]
        public int Brightness { get; set; } = 2;

        /// <summary>
        /// 速度值
        /// </summary>
        [JsonProperty("Speed")]
        public int Speed { get; set; } = 2;

        /// <summary>
        /// LED颜色RGB值 - 红色分量
        /// </summary>
        [JsonProperty("ColorR")]
        public int ColorR { get; set; } = 255;

        /// <summary>
        /// LED颜色RGB值 - 绿色分量
        /// </summary>
        [JsonProperty("ColorG")]
        public int ColorG { get; set; } = 255;

        /// <summary>
        /// LED颜色RGB值 - 蓝色分量
        /// </summary>
        [JsonProperty("ColorB")]
        public int ColorB { get; set; } = 255;

        /// <summary>
        /// HSV亮度值
        /// </summary>
        [JsonProperty("HSVBrightness")]
        public double HSVBrightness { get; set; } = 100.0;

        /// <summary>
        /// 色轮拾取点X坐标
        /// </summary>
        [JsonProperty("CirThumbPointX")]
        public double CirThumbPointX { get; set; } = 140.0;

        /// <summary>
        /// 色轮拾取点Y坐标
        /// </summary>
        [JsonProperty("CirThumbPointY")]
        public double CirThumbPointY { get; set; } = 140.0;

        /// <summary>
        /// 是否为首次配置（用于区分默认设置）
        /// </summary>
        [JsonProperty("IsFirstTimeConfig")]
        public bool IsFirstTimeConfig { get; set; } = true;

        /// <summary>
        /// 配置创建时间
        /// </summary>
        [JsonProperty("CreatedAt")]
        public DateTime CreatedAt { get; set; } = DateTime.Now;

        /// <summary>
        /// 最后更新时间
        /// </summary>
        [JsonProperty("LastUpdated")]
        public DateTime LastUpdated { get; set; } = DateTime.Now;

        /// <summary>
        /// 从ModeConfig创建MemoryDeviceSoftMemory
        /// </summary>
        public static MemoryDeviceSoftMemory FromModeConfig(string deviceName, int deviceId, MemoryModeConfig modeConfig)
        {
            // A null modeConfig throws NullReferenceException. The new entry leaves
            // ModeDisplayName empty, takes CreatedAt and LastUpdated from now, and sets
            // IsFirstTimeConfig to false, unlike a default-constructed entry.
            return new MemoryDeviceSoftMemory
            {
                DeviceName = deviceName,
                DeviceId = deviceId,
                ModeName = modeConfig.SelectedModeName,
                ModeIndex = modeConfig.SelectedModeIndex,
                Brightness = modeConfig.Brightness,
                Speed = modeConfig.Speed,
                ColorR = modeConfig.ColorR,
                ColorG = modeConfig.ColorG,
                ColorB = modeConfig.ColorB,
                HSVBrightness = modeConfig.HSVBrightness,
                CirThumbPointX = modeConfig.CirThumbPointX,
                CirThumbPointY = modeConfig.CirThumbPointY,
                IsFirstTimeConfig = false,
                LastUpdated = DateTime.Now
            };
        }

        /// <summary>
        /// 转换为MemoryModeConfig
        /// </summary>
        public MemoryModeConfig ToModeConfig()
        {
            // Only mode, brightness, speed, color, HSV brightness and thumb point are copied back.
            // Device name and id, ModeDisplayName, the first-time flag and the timestamps are not
            // carried into the result.
            return new MemoryModeConfig
            {
                SelectedModeIndex = this.ModeIndex,
                SelectedModeName = this.ModeName,
                Brightness = this.Brightness,
                Speed = this.Speed,
                ColorR = this.ColorR,
                ColorG = this.ColorG,
                ColorB = this.ColorB,
                HSVBrightness = this.HSVBrightness,
                CirThumbPointX = this.CirThumbPointX,
                CirThumbPointY = this.CirThumbPointY
            };
        }

        /// <summary>
        /// 更新配置项
        /// </summary>
        public void UpdateFromModeConfig(MemoryModeConfig modeConfig)
        {
            // Updates this object in place. When it is the instance stored in DeviceConfigs, the
            // dictionary sees the change without another SetDeviceConfig call. DeviceName,
            // DeviceId, ModeDisplayName and CreatedAt stay as they were.
            this.ModeName = modeConfig.SelectedModeName;
            this.ModeIndex = modeConfig.SelectedModeIndex;
            this.Brightness = modeConfig.Brightness;
            this.Speed = modeConfig.Speed;
            this.ColorR = modeConfig.ColorR;
            this.ColorG = modeConfig.ColorG;
            this.ColorB = modeConfig.ColorB;
            this.HSVBrightness = modeConfig.HSVBrightness;
            this.CirThumbPointX = modeConfig.CirThumbPointX;
            this.CirThumbPointY = modeConfig.CirThumbPointY;
            // Marks the entry as configured, matching what FromModeConfig produces.
            this.IsFirstTimeConfig = false;
            this.LastUpdated = DateTime.Now;
        }

        /// <summary>
        /// 克隆配置
        /// </summary>
        public MemoryDeviceSoftMemory Clone()
        {
            // Copies every field except LastUpdated, which is set to now, so a clone differs from
            // its source in that one value. All fields are value types or strings, so the copy
            // shares no mutable state with the source.
            return new MemoryDeviceSoftMemory
            {
                DeviceName = this.DeviceName,
                DeviceId = this.DeviceId,
                ModeName = this.ModeName,
                ModeIndex = this.ModeIndex,
                ModeDisplayName = this.ModeDisplayName,
                Brightness = this.Brightness,
                Speed = this.Speed,
                ColorR = this.ColorR,
                ColorG = this.ColorG,
                ColorB = this.ColorB,
                HSVBrightness = this.HSVBrightness,
                CirThumbPointX = this.CirThumbPointX,
                CirThumbPointY = this.CirThumbPointY,
                IsFirstTimeConfig = this.IsFirstTimeConfig,
                CreatedAt = this.CreatedAt,
                LastUpdated = DateTime.Now
            };
        }
    }
}
