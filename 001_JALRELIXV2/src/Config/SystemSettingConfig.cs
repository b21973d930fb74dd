/*
 * Settings read from and written to a JSON file with Newtonsoft.Json, where the int flags use 1
 * for on and 0 for off. Load and Save swallow every exception. A missing, unreadable or malformed
 * file therefore yields the defaults, and a failed write reports nothing.
 */
using System;
using System.IO;
using Newtonsoft.Json;

namespace JALRELIX.V2.Config
{
    /// <summary>
    /// 系统设置配置（systemSetting_config.json）
    /// </summary>
    public class SystemSettingConfig
    {
        // 界面语言（zh-CN / en-US）
        public string Language { get; set; } = "en-US";

        // 是否首次启动
        public bool IsFirstRun { get; set; } = true;

        // 开机自启动：1 开启，0 关闭
        public int IsAutoStart { get; set; }

        // 关闭选项：1 开启，0 关闭
        public int IsClose { get; set; }

        // 温度单位：1 华氏度，0 摄氏度
        public int IsFahrenheit { get; set; }

        /// <summary>
        /// 从JSON文件加载配置
        /// </summary>
        public static SystemSettingConfig Load(string filePath)
        {
            try
            {
                if (File.Exists(filePath))
                {
                    string jsonContent = File.ReadAllText(filePath);
                    // Deserializing a JSON null literal returns null, which is replaced with
                    // defaults. Properties absent from the file keep their initializer values.
                    return JsonConvert.DeserializeObject<SystemSettingConfig>(jsonContent) ?? new SystemSettingConfig();
                }
            }
            catch (Exception)
            {
            }
            return new SystemSettingConfig(); // 返回默认配置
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
