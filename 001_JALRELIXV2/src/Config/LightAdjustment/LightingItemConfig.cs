/*
 * Persists a single integer, LightingItem, as indented JSON. Load falls back to a new instance
 * with LightingItem 0 when the file is missing, unreadable, malformed or null, while Save lets
 * write errors reach the caller.
 */
using System;
using System.IO;
using Newtonsoft.Json;

namespace JALRELIX.V2.Config.LightAdjustment
{
    public class LightingItemConfig
    {
        [JsonProperty("LightingItem")]
        public int LightingItem { get; set; }

        /// <summary>
        /// 从JSON文件加载配置
        /// </summary>
        public static LightingItemConfig Load(string filePath)
        {
            try
            {
                if (File.Exists(filePath))
                {
                    string jsonContent = File.ReadAllText(filePath);
                    return JsonConvert.DeserializeObject<LightingItemConfig>(jsonContent) ?? new LightingItemConfig();
                }
            }
            catch (Exception)
            {
            }
            return new LightingItemConfig(); // 返回默认配置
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
                // A bare throw rethrows with the original stack trace, so this catch changes
                // nothing about the failure.
                throw;
            }
        }
    }
}
