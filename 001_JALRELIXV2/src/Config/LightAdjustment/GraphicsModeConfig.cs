/*
 * Stores graphics-card lighting settings as indented JSON under fixed property names: the chosen
 * mode, brightness and speed for each mode, and one custom RGB color. Load replaces any of the
 * four speed fields holding exactly 7 with that mode's own value. When any field changed, it
 * rewrites the file through Save. A failed rewrite is ignored, and any other failure during Load
 * returns defaults, so Load itself never throws. Save, when called directly, reports failures by
 * wrapping them in a new exception.
 */
using System;
using System.IO;
using Newtonsoft.Json;

namespace JALRELIX.V2.Config.LightAdjustment
{
    /// <summary>
    /// 显卡模式配置类
    /// 用于保存和加载每个显卡模式的参数配置
    /// </summary>
    public class GraphicsModeConfig
    {
        /// <summary>
        /// 当前选中的模式名称
        /// </summary>
        [JsonProperty("SelectedMode")]
        public string SelectedMode { get; set; } = "Rainbow";

        /// <summary>
        /// Rainbow模式参数
        /// </summary>
        [JsonProperty("RainbowBrightness")]
        public int RainbowBrightness { get; set; } = 1;

        /// <summary>
        /// This default of 4 is also what Load writes for a stored 7, so a new file and a converted
        /// one agree.
        /// </summary>
        [JsonProperty("RainbowSpeed")]
        public int RainbowSpeed { get; set; } = 4; // 7档=Fastest(4)

        /// <summary>
        /// Runway模式参数
        /// </summary>
        [JsonProperty("RunwayBrightness")]
        public int RunwayBrightness { get; set; } = 1;

        [JsonProperty("RunwaySpeed")]
        public int RunwaySpeed { get; set; } = 6; // 7档=Fastest(6)

        /// <summary>
        /// OneColor模式参数
        /// </summary>
        [JsonProperty("OneColorBrightness")]
        public int OneColorBrightness { get; set; } = 1;

        [JsonProperty("OneColorSpeed")]
        public int OneColorSpeed { get; set; } = 9; // 7档=Fastest(9)

        /// <summary>
        /// Seria模式参数（仅有Speed）
        /// </summary>
        [JsonProperty("SeriaSpeed")]
        public int SeriaSpeed { get; set; } = 3; // 7档=Fastest(3)

        /// <summary>
        /// Customize模式参数（用户自定义颜色）
        /// </summary>
        [JsonProperty("CustomizeBrightness")]
        public int CustomizeBrightness { get; set; } = 1;

        /// <summary>
        /// Color channels are bytes, which limits each to 0–255; the default color is white.
        /// </summary>
        [JsonProperty("CustomizeColorR")]
        public byte CustomizeColorR { get; set; } = 255;

        [JsonProperty("CustomizeColorG")]
        public byte CustomizeColorG { get; set; } = 255;

        [JsonProperty("CustomizeColorB")]
        public byte CustomizeColorB { get; set; } = 255;

        [JsonProperty("IsGraphicsSelectAll")]
        public bool IsGraphicsSelectAll { get; set; } = false;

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
            catch (Exception ex)
            {
                // The new exception keeps the original as InnerException. Inside Load it is
                // caught, but a direct caller of Save receives it.
                throw new Exception($"保存显卡配置失败: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// 从JSON文件加载配置
        /// </summary>
        public static GraphicsModeConfig Load(string filePath)
        {
            try
            {
                GraphicsModeConfig config;
                // A missing file returns defaults at once, without creating the file or running
                // the speed conversion.
                if (File.Exists(filePath))
                {
                    string jsonContent = File.ReadAllText(filePath);
                    // A file whose JSON is null falls back to defaults. These then pass the checks
                    // below unchanged, because no default speed is 7.
                    config = JsonConvert.DeserializeObject<GraphicsModeConfig>(jsonContent) ?? new GraphicsModeConfig();
                }
                else
                {
                    return new GraphicsModeConfig();
                }

                // 兼容性处理：将旧样式的Speed值7转换为协议值（根据模式区分）
                bool configChanged = false;

                // Rainbow模式：旧7档=Fastest(4)
                if (config.RainbowSpeed == 7)
                {
                    // Only an exact 7 matches: a stored 7 loads as 4, while 5 or 8 passes through
                    // unchanged.
                    config.RainbowSpeed = 4;
                    configChanged = true;
                }

                // Runway模式：旧7档=Fastest(6)
                if (config.RunwaySpeed == 7)
                {
                    config.RunwaySpeed = 6;
                    configChanged = true;
                }

                // OneColor模式：旧7档=Fastest(9)
                if (config.OneColorSpeed == 7)
                {
                    // Here the replacement, 9, is higher than 7, unlike the other three modes.
                    config.OneColorSpeed = 9;
                    configChanged = true;
                }

                // Seria模式：旧7档=Fastest(3)
                if (config.SeriaSpeed == 7)
                {
                    config.SeriaSpeed = 3;
                    configChanged = true;
                }

                // 如果配置发生了变化，自动保存转换后的配置
                if (configChanged)
                {
                    try
                    {
                        // If this write fails, the file still holds the 7s, so the same conversion
                        // runs again on the next load.
                        config.Save(filePath);
                    }
                    catch
                    {
                        // 保存失败时不抛出异常，仍然返回转换后的配置
                    }
                }

                return config;
            }
            catch (Exception)
            {
                // 加载失败时返回新的默认配置
                return new GraphicsModeConfig();
            }
        }
    }
}
