/*
 * Keeps the last lighting mode and its parameters for each memory device in one JSON file, so they
 * can be read back later by device index. The constructor fixes the path under the application
 * base folder, creates the folder and loads the file, writing a fresh one when none exists. All
 * state lives in one in-memory MemoryDeviceConfigFile; each record or clear call edits its Devices
 * list and then rewrites the whole file through SaveConfiguration. The small classes at the top
 * are the shapes Newtonsoft.Json serializes, with MemoryColorInfo holding plain channel bytes in
 * place of the OpenRGB.NET color type.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Formatting = Newtonsoft.Json.Formatting;
using JsonConvert = Newtonsoft.Json.JsonConvert;
using OpenRGB.NET;

namespace JALRELIX.V2.Services.LightAdjustment
{
    /// <summary>
    /// 内存设备自动配置数据结构
    /// </summary>
    public class MemoryDeviceConfiguration
    {
        /// <summary>
        /// 设备索引
        /// </summary>
        public int DeviceIndex { get; set; }

        /// <summary>
        /// 设备名称
        /// </summary>
        public string DeviceName { get; set; } = string.Empty;

        /// <summary>
        /// 最后使用的灯光模式索引
        /// </summary>
        public int ModeIndex { get; set; }

        /// <summary>
        /// 最后使用的灯光模式名称
        /// </summary>
        public string ModeName { get; set; } = string.Empty;

        /// <summary>
        /// 模式参数（速度、亮度、颜色等）
        /// </summary>
        public MemoryModeParameters Parameters { get; set; } = new MemoryModeParameters();

        /// <summary>
        /// 最后更新时间
        /// </summary>
        public DateTime LastUpdated { get; set; } = DateTime.Now;
    }

    /// <summary>
    /// 内存模式参数
    /// </summary>
    public class MemoryModeParameters
    {
        /// <summary>
        /// 效果速度
        /// </summary>
        public uint? Speed { get; set; }

        /// <summary>
        /// 亮度值
        /// </summary>
        public byte? Brightness { get; set; }

        /// <summary>
        /// 颜色数组
        /// </summary>
        public List<MemoryColorInfo> Colors { get; set; } = new List<MemoryColorInfo>();
    }

    /// <summary>
    /// 内存颜色信息
    /// </summary>
    public class MemoryColorInfo
    {
        /// <summary>
        /// Plain settable bytes so a color can be written to and read from JSON; the OpenRGB.NET
        /// color is rebuilt from them on demand.
        /// </summary>
        public byte R { get; set; }
        public byte G { get; set; }
        public byte B { get; set; }

        /// <summary>
        /// Lets Newtonsoft.Json create the object and then fill R, G and B from the file.
        /// </summary>
        public MemoryColorInfo() { }

        public MemoryColorInfo(byte r, byte g, byte b)
        {
            R = r;
            G = g;
            B = b;
        }

        /// <summary>
        /// Copies only the R, G and B channels of an OpenRGB.NET color.
        /// </summary>
        public MemoryColorInfo(Color color)
        {
            R = color.R;
            G = color.G;
            B = color.B;
        }

        /// <summary>
        /// Builds a new OpenRGB.NET color from the stored channels, the inverse of the Color
        /// constructor above.
        /// </summary>
        public Color ToOpenRgbColor() => new Color(R, G, B);
    }

    /// <summary>
    /// 内存设备配置文件结构
    /// </summary>
    public class MemoryDeviceConfigFile
    {
        /// <summary>
        /// 配置文件版本
        /// </summary>
        public string Version { get; set; } = "1.0";

        /// <summary>
        /// 创建时间
        /// </summary>
        public DateTime CreatedAt { get; set; } = DateTime.Now;

        /// <summary>
        /// 最后修改时间
        /// </summary>
        public DateTime LastModified { get; set; } = DateTime.Now;

        /// <summary>
        /// 设备配置列表
        /// </summary>
        public List<MemoryDeviceConfiguration> Devices { get; set; } = new List<MemoryDeviceConfiguration>();
    }

    /// <summary>
    /// 内存设备配置持久化服务
    /// 专门负责内存设备的模式保存和参数恢复
    /// </summary>
    public class MemoryDeviceConfigService
    {
        private readonly string _configDirectoryPath;
        /// <summary>
        /// Both paths are set once in the constructor, giving base
        /// folder\MemoryService\memory_devices_config.json.
        /// </summary>
        private readonly string _configFilePath;
        /// <summary>
        /// The single in-memory copy that getters read and record or clear calls edit;
        /// LoadConfiguration replaces the whole object, so references handed out earlier then point
        /// at discarded entries.
        /// </summary>
        private MemoryDeviceConfigFile _configFile;
        /// <summary>
        /// Taken only by LoadConfiguration and SaveConfiguration; the list reads and edits in the
        /// public methods run outside it. Monitor locks are re-entrant, so Load can call Save while
        /// holding it.
        /// </summary>
        private readonly object _lockObject = new object();

        /// <summary>
        /// 默认配置文件名
        /// </summary>
        public const string ConfigFileName = "memory_devices_config.json";

        /// <summary>
        /// 默认配置目录名
        /// </summary>
        public const string ConfigDirectoryName = "MemoryService";

        /// <summary>
        /// 初始化内存设备配置服务
        /// </summary>
        public MemoryDeviceConfigService()
        {
            // 配置文件保存在程序运行目录下的MemoryService文件夹中
            string appDirectory = AppDomain.CurrentDomain.BaseDirectory;
            // BaseDirectory is the application's base folder, not the working directory, so the
            // file location does not change with how the program is launched.
            _configDirectoryPath = Path.Combine(appDirectory, ConfigDirectoryName);
            _configFilePath = Path.Combine(_configDirectoryPath, ConfigFileName);

            // 确保配置目录存在
            InitializeConfigDirectory();
            // Order matters: the folder must exist before LoadConfiguration, which immediately
            // writes a new file when none is found.
            LoadConfiguration();
        }

        /// <summary>
        /// 初始化配置目录
        /// </summary>
        private void InitializeConfigDirectory()
        {
            try
            {
                // A failure to create the folder is swallowed; later writes then fail inside
                // SaveConfiguration's own catch, and the service keeps working from memory.
                if (!Directory.Exists(_configDirectoryPath))
                {
                    Directory.CreateDirectory(_configDirectoryPath);
                }
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// 加载配置文件
        /// </summary>
        private void LoadConfiguration()
        {
            lock (_lockObject)
            {
                try
                {
                    if (File.Exists(_configFilePath))
                    {
                        string jsonContent = File.ReadAllText(_configFilePath);
                        // JSON that deserializes to null, such as the literal null, yields a fresh
                        // empty configuration rather than a null field.
                        _configFile = JsonConvert.DeserializeObject<MemoryDeviceConfigFile>(jsonContent) ?? new MemoryDeviceConfigFile();
                    }
                    else
                    {
                        _configFile = new MemoryDeviceConfigFile();
                        // Writes an empty file right away, nesting a second lock on the same
                        // object, which the re-entrant lock allows.
                        SaveConfiguration();
                    }
                }
                catch (Exception ex)
                {
                    // On unreadable or invalid JSON the service starts empty in memory, and the
                    // file stays as it is until the next save overwrites it.
                    _configFile = new MemoryDeviceConfigFile();
                }
            }
        }

        /// <summary>
        /// 保存配置文件
        /// </summary>
        private void SaveConfiguration()
        {
            lock (_lockObject)
            {
                try
                {
                    // LastModified is stamped on each save, while CreatedAt keeps the value loaded
                    // from the file or set when the object was made.
                    _configFile.LastModified = DateTime.Now;
                    string jsonContent = JsonConvert.SerializeObject(_configFile, Formatting.Indented);
                    // The whole file is rewritten each time, so every record or clear call costs
                    // one full serialization and write.
                    File.WriteAllText(_configFilePath, jsonContent);
                }
                catch (Exception ex)
                {
                }
            }
        }

        /// <summary>
        /// 记录内存设备的模式和参数变更
        /// </summary>
        public void RecordModeChange(int deviceIndex, string deviceName, int modeIndex, string modeName, MemoryModeParameters? parameters = null)
        {
            try
            {
                // Entries are keyed by DeviceIndex only; if several share an index, only the first
                // is updated, and DeviceName is stored only when an entry is created.
                var devices = _configFile.Devices.Where(d => d.DeviceIndex == deviceIndex).ToList();
                
                if (devices.Any())
                {
                    var existingConfig = devices.First();
                    existingConfig.ModeIndex = modeIndex;
                    existingConfig.ModeName = modeName;
                    // Parameters are replaced wholesale, unlike in RecordParameterChange; passing
                    // null resets speed, brightness and colors to an empty set.
                    existingConfig.Parameters = parameters ?? new MemoryModeParameters();
                    existingConfig.LastUpdated = DateTime.Now;
                }
                else
                {
                    var newConfig = new MemoryDeviceConfiguration
                    {
                        DeviceIndex = deviceIndex,
                        DeviceName = deviceName,
                        ModeIndex = modeIndex,
                        ModeName = modeName,
                        Parameters = parameters ?? new MemoryModeParameters(),
                        LastUpdated = DateTime.Now
                    };
                    _configFile.Devices.Add(newConfig);
                }
                
                SaveConfiguration();
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// 记录内存设备的模式参数变更
        /// </summary>
        public void RecordParameterChange(int deviceIndex, string deviceName, MemoryModeParameters parameters)
        {
            try
            {
                // Merges into the existing entry: a null Speed or Brightness, or a null or empty
                // Colors list, keeps the saved value. Saved Speed 3 and Brightness 100 with
                // incoming Speed null and Brightness 50 give Speed 3 and Brightness 50.
                var devices = _configFile.Devices.Where(d => d.DeviceIndex == deviceIndex).ToList();
                
                if (devices.Any())
                {
                    var existingConfig = devices.First();
                    
                    if (parameters.Speed.HasValue)
                    {
                        existingConfig.Parameters.Speed = parameters.Speed;
                    }
                    
                    if (parameters.Brightness.HasValue)
                    {
                        existingConfig.Parameters.Brightness = parameters.Brightness;
                    }
                    
                    if (parameters.Colors != null && parameters.Colors.Count > 0)
                    {
                        // The caller's list object itself is stored, so later changes the caller
                        // makes to it also change the saved entry in memory.
                        existingConfig.Parameters.Colors = parameters.Colors;
                    }
                    
                    existingConfig.LastUpdated = DateTime.Now;
                }
                else
                {
                    // A new entry keeps the default ModeIndex 0 and an empty ModeName, and takes
                    // the parameters object as given.
                    var newConfig = new MemoryDeviceConfiguration
                    {
                        DeviceIndex = deviceIndex,
                        DeviceName = deviceName,
                        Parameters = parameters,
                        LastUpdated = DateTime.Now
                    };
                    _configFile.Devices.Add(newConfig);
                }
                
                SaveConfiguration();
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// 获取内存设备的保存配置
        /// </summary>
        public MemoryDeviceConfiguration? GetDeviceConfiguration(int deviceIndex)
        {
            // Returns the stored object itself, or null when no entry has this index; edits to it
            // change memory and reach the file only with the next save.
            return _configFile.Devices.FirstOrDefault(d => d.DeviceIndex == deviceIndex);
        }

        /// <summary>
        /// 获取所有内存设备配置
        /// </summary>
        public List<MemoryDeviceConfiguration> GetAllConfigurations()
        {
            // ToList gives a new list, so adding or removing items leaves the stored list alone,
            // but its elements are the same objects.
            return _configFile.Devices.ToList();
        }

        /// <summary>
        /// 清除指定内存设备的配置
        /// </summary>
        public void ClearDeviceConfiguration(int deviceIndex)
        {
            try
            {
                // RemoveAll drops every entry with this index, duplicates included, and the file
                // is rewritten even when nothing matched.
                _configFile.Devices.RemoveAll(d => d.DeviceIndex == deviceIndex);
                SaveConfiguration();
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// 清除所有内存设备配置
        /// </summary>
        public void ClearAllConfigurations()
        {
            try
            {
                _configFile.Devices.Clear();
                SaveConfiguration();
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// 获取配置文件路径
        /// </summary>
        public string GetConfigFilePath()
        {
            return _configFilePath;
        }

        /// <summary>
        /// 重新加载配置文件
        /// </summary>
        public void ReloadConfiguration()
        {
            // Replaces the in-memory state with the file's contents, dropping any edits to
            // returned objects that were not followed by a save.
            LoadConfiguration();
        }
    }
}
