/*
 * Stores lighting-mode settings as one flat JSON object. It holds the selected mode number, a
 * shared color with its HSV brightness and color-wheel thumb point, and a brightness and speed
 * pair for each effect. It also keeps separate color, HSV brightness and thumb point sets for
 * single color, breath, twinkle, pulsation and aurora. EffectMode and SingleColor are computed
 * from stored fields on each read and are skipped when serializing. Load returns defaults for a
 * missing, unreadable, malformed or null file, and Save discards any write exception.
 */
using System;
using System.IO;
using Newtonsoft.Json;

namespace JALRELIX.V2.Config.LightAdjustment
{
    /// <summary>
    /// The mode number is read and written under the JSON key LightingMode, although the property
    /// is named LightingItem. Changing that key string would leave the value in existing files
    /// unread.
    /// </summary>
    public class LightingModeConfig
    {
        // 基础属性
        [JsonProperty("LightingMode")]
        public int LightingItem { get; set; } = 1;

        // 灯效模式（即 LightingItem，不另存）
        [JsonIgnore]
        public int EffectMode => LightingItem;

        // 颜色属性
        [JsonProperty("SelectedColorR")]
        public int SelectedColorR { get; set; } = 255;

        /// <summary>
        /// The shared color channels are plain ints with no range check; nothing in this class
        /// limits them to 0–255.
        /// </summary>
        [JsonProperty("SelectedColorG")]
        public int SelectedColorG { get; set; } = 255;

        [JsonProperty("SelectedColorB")]
        public int SelectedColorB { get; set; } = 255;

        // HSV亮度
        [JsonProperty("HSVBrightness")]
        public double HSVBrightness { get; set; } = 100.0;

        // 色轮拾取点坐标
        [JsonProperty("CirThumbPointX")]
        public double CirThumbPointX { get; set; } = 140.0;

        /// <summary>
        /// Every thumb point in this class, shared or per mode, defaults to (140, 140).
        /// </summary>
        [JsonProperty("CirThumbPointY")]
        public double CirThumbPointY { get; set; } = 140.0;

        // 模式参数
        [JsonProperty("SelectedBrightness")]
        public double SelectedBrightness { get; set; } = 100.0;

        /// <summary>
        /// SelectedSpeed defaults to 50, while each per-mode speed below starts at its own value
        /// (7, 8, 8, 97, 5, 5, 10, 7), all stored as doubles.
        /// </summary>
        [JsonProperty("SelectedSpeed")]
        public double SelectedSpeed { get; set; } = 50.0;

        // 单色模式参数
        [JsonProperty("SingleColorBrightness")]
        public double SingleColorBrightness { get; set; } = 100.0;

        [JsonProperty("SingleColorSpeed")]
        public double SingleColorSpeed { get; set; } = 50.0;

        // 渐变模式参数
        [JsonProperty("RainbowBrightness")]
        public double RainbowBrightness { get; set; } = 100.0;

        /// <summary>
        /// This is not the RainbowSpeed of GraphicsModeConfig. That one is an int in a different
        /// class whose Load rewrites 7 to 4, and no such rewrite applies here.
        /// </summary>
        [JsonProperty("RainbowSpeed")]
        public double RainbowSpeed { get; set; } = 7.0; // 对应速度模式7

        // 流动模式参数
        [JsonProperty("SerialBrightness")]
        public double SerialBrightness { get; set; } = 100.0;

        [JsonProperty("SerialSpeed")]
        public double SerialSpeed { get; set; } = 8.0; // 对应速度模式8

        // 呼吸模式参数
        [JsonProperty("BreathBrightness")]
        public double BreathBrightness { get; set; } = 100.0;

        [JsonProperty("BreathSpeed")]
        public double BreathSpeed { get; set; } = 8.0; // 对应速度模式8

        // 跳变模式参数
        [JsonProperty("Music1Brightness")]
        public double Music1Brightness { get; set; } = 100.0;

        /// <summary>
        /// 97 is by far the largest default speed, and no member of this class checks a range, so
        /// any double is kept.
        /// </summary>
        [JsonProperty("Music1Speed")]
        public double Music1Speed { get; set; } = 97.0; // 对应速度模式97

        // 闪烁模式参数
        [JsonProperty("TwinkBrightness")]
        public double TwinkBrightness { get; set; } = 100.0;

        [JsonProperty("TwinkSpeed")]
        public double TwinkSpeed { get; set; } = 5.0; // 对应速度模式5

        // 流星模式参数
        [JsonProperty("ShootingStarBrightness")]
        public double ShootingStarBrightness { get; set; } = 100.0;

        [JsonProperty("ShootingStarSpeed")]
        public double ShootingStarSpeed { get; set; } = 5.0; // 对应速度模式5

        // 脉动模式参数
        [JsonProperty("PulsationBrightness")]
        public double PulsationBrightness { get; set; } = 100.0;

        [JsonProperty("PulsationSpeed")]
        public double PulsationSpeed { get; set; } = 10.0; // 对应速度模式10

        // 极光模式参数
        [JsonProperty("AuroraBrightness")]
        public double AuroraBrightness { get; set; } = 100.0;

        [JsonProperty("AuroraSpeed")]
        public double AuroraSpeed { get; set; } = 7.0; // 对应速度模式7

        // 单色模式独立属性
        [JsonProperty("SingleColorR")]
        public int SingleColorR { get; set; } = 255;

        /// <summary>
        /// SingleColor casts these three ints to byte in the default unchecked context, so values
        /// outside 0–255 wrap: 256 gives 0, and 300 gives 44.
        /// </summary>
        [JsonProperty("SingleColorG")]
        public int SingleColorG { get; set; } = 255;

        [JsonProperty("SingleColorB")]
        public int SingleColorB { get; set; } = 255;

        // 单色模式颜色（由 SingleColorR/G/B 组成，不另存）
        [JsonIgnore]
        public (byte R, byte G, byte B) SingleColor => ((byte)SingleColorR, (byte)SingleColorG, (byte)SingleColorB);

        /// <summary>
        /// Single color keeps its own HSV brightness and thumb point, separate from the shared
        /// HSVBrightness and CirThumbPointX/Y above.
        /// </summary>
        [JsonProperty("SingleColorHSVBrightness")]
        public double SingleColorHSVBrightness { get; set; } = 100.0;

        [JsonProperty("SingleColorCirThumbPointX")]
        public double SingleColorCirThumbPointX { get; set; } = 140.0;

        [JsonProperty("SingleColorCirThumbPointY")]
        public double SingleColorCirThumbPointY { get; set; } = 140.0;

        // 呼吸模式独立属性
        [JsonProperty("BreathR")]
        public int BreathR { get; set; } = 255;

        /// <summary>
        /// Breath, twinkle, pulsation and aurora each have independent color fields. Changing one
        /// mode's color leaves the other modes and the shared SelectedColor values as they were.
        /// </summary>
        [JsonProperty("BreathG")]
        public int BreathG { get; set; } = 255;

        [JsonProperty("BreathB")]
        public int BreathB { get; set; } = 255;

        [JsonProperty("BreathHSVBrightness")]
        public double BreathHSVBrightness { get; set; } = 100.0;

        [JsonProperty("BreathCirThumbPointX")]
        public double BreathCirThumbPointX { get; set; } = 140.0;

        [JsonProperty("BreathCirThumbPointY")]
        public double BreathCirThumbPointY { get; set; } = 140.0;

        // 闪烁模式独立属性
        [JsonProperty("TwinkR")]
        public int TwinkR { get; set; } = 255;

        [JsonProperty("TwinkG")]
        public int TwinkG { get; set; } = 255;

        [JsonProperty("TwinkB")]
        public int TwinkB { get; set; } = 255;

        [JsonProperty("TwinkHSVBrightness")]
        public double TwinkHSVBrightness { get; set; } = 100.0;

        [JsonProperty("TwinkCirThumbPointX")]
        public double TwinkCirThumbPointX { get; set; } = 140.0;

        [JsonProperty("TwinkCirThumbPointY")]
        public double TwinkCirThumbPointY { get; set; } = 140.0;

        // 脉动模式独立属性
        [JsonProperty("PulsationR")]
        public int PulsationR { get; set; } = 255;

        [JsonProperty("PulsationG")]
        public int PulsationG { get; set; } = 255;

        [JsonProperty("PulsationB")]
        public int PulsationB { get; set; } = 255;

        [JsonProperty("PulsationHSVBrightness")]
        public double PulsationHSVBrightness { get; set; } = 100.0;

        [JsonProperty("PulsationCirThumbPointX")]
        public double PulsationCirThumbPointX { get; set; } = 140.0;

        [JsonProperty("PulsationCirThumbPointY")]
        public double PulsationCirThumbPointY { get; set; } = 140.0;

        // 极光模式独立属性
        [JsonProperty("AuroraR")]
        public int AuroraR { get; set; } = 255;

        [JsonProperty("AuroraG")]
        public int AuroraG { get; set; } = 255;

        [JsonProperty("AuroraB")]
        public int AuroraB { get; set; } = 255;

        [JsonProperty("AuroraHSVBrightness")]
        public double AuroraHSVBrightness { get; set; } = 100.0;

        [JsonProperty("AuroraCirThumbPointX")]
        public double AuroraCirThumbPointX { get; set; } = 140.0;

        [JsonProperty("AuroraCirThumbPointY")]
        public double AuroraCirThumbPointY { get; set; } = 140.0;

        public static LightingModeConfig Load(string filePath)
        {
            try
            {
                if (File.Exists(filePath))
                {
                    string jsonContent = File.ReadAllText(filePath);
                    // The null fallback covers a file whose JSON is the literal null; any read or
                    // parse exception falls through to the default below.
                    return JsonConvert.DeserializeObject<LightingModeConfig>(jsonContent) ?? new LightingModeConfig();
                }
            }
            catch (Exception)
            {
            }
            return new LightingModeConfig(); // 返回默认配置
        }

        public void Save(string filePath)
        {
            try
            {
                string jsonContent = JsonConvert.SerializeObject(this, Formatting.Indented);
                // Any write exception is caught and discarded, so a failed save gives the caller
                // no sign.
                File.WriteAllText(filePath, jsonContent);
            }
            catch (Exception)
            {
            }
        }
    }
}
