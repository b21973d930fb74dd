/*
 * Persists a list of ConfigurationItem entries as indented JSON under the lowercase key
 * configurations. Load returns a configuration with an empty list for a missing, unreadable,
 * malformed or null file, and Save discards any write exception.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using JALRELIX.V2.ViewModels.LightAdjustment;

namespace JALRELIX.V2.Config.LightAdjustment
{

    public class SettingConfig
    {
        // 配置列表
        [JsonProperty("configurations")]
        public List<ConfigurationItem> Configurations { get; set; } = new List<ConfigurationItem>();

        /// <summary>
        /// 从JSON文件加载配置
        /// </summary>
        public static SettingConfig Load(string filePath)
        {
            try
            {
                if (File.Exists(filePath))
                {
                    string jsonContent = File.ReadAllText(filePath);
                    // The null fallback handles a file whose JSON is the literal null; other
                    // failures reach the default below.
                    return JsonConvert.DeserializeObject<SettingConfig>(jsonContent) ?? new SettingConfig();
                }
            }
            catch (Exception)
            {
            }
            return new SettingConfig(); // 返回默认配置
        }

        /// <summary>
        /// 保存配置到JSON文件
        /// </summary>
        public void Save(string filePath)
        {
            try
            {
                string jsonContent = JsonConvert.SerializeObject(this, Formatting.Indented);
                File.WriteAllText(filePath, jsonContent);
            }
            catch (Exception)
            {
            }
        }
    }
}
