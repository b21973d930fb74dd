/*
 * Holds one device's lighting mode parameters as a flat set of properties and moves them to and
 * from an indented JSON file with Newtonsoft.Json. Load does not throw. A missing file, a read
 * error, bad JSON or a JSON null each give a new default instance, so callers cannot tell a
 * failure from settings that were never saved. Save lets any write or serialization error reach
 * the caller.
 */
using System;
using System.IO;
using Newtonsoft.Json;

namespace JALRELIX.V2.Config.LightAdjustment
{
    /// <summary>
    /// 主板设备（分区/全部设备）灯效配置：与 LightingModeConfig 同样的模式参数，
    /// 保存在 x870e/x870a/ma07 的分区配置文件和多设备配置文件中
    /// </summary>
    public class DeviceLightingConfig
    {
        // 基础属性
        public int LightingItem { get; set; } = 1;
        /// <summary>
        /// Brightness and speed are doubles. The colour channels are bytes, so each stays within 0
        /// to 255 and defaults to white.
        /// </summary>
        public double SelectedBrightness { get; set; } = 100.0;
        public double SelectedSpeed { get; set; } = 50.0;
        public byte SelectedColorR { get; set; } = 255;
        public byte SelectedColorG { get; set; } = 255;
        public byte SelectedColorB { get; set; } = 255;

        // 各特效亮度
        public double SingleColorBrightness { get; set; } = 100.0;
        public double RainbowBrightness { get; set; } = 100.0;
        public double SerialBrightness { get; set; } = 100.0;
        public double BreathBrightness { get; set; } = 100.0;
        public double Music1Brightness { get; set; } = 100.0;
        public double TwinkBrightness { get; set; } = 100.0;
        public double ShootingStarBrightness { get; set; } = 100.0;
        public double PulsationBrightness { get; set; } = 100.0;
        public double AuroraBrightness { get; set; } = 100.0;

        // 各特效速度（默认值同 LightingModeConfig）
        public double RainbowSpeed { get; set; } = 7.0;
        public double SerialSpeed { get; set; } = 8.0;
        public double BreathSpeed { get; set; } = 8.0;
        public double Music1Speed { get; set; } = 97.0;
        public double TwinkSpeed { get; set; } = 5.0;
        public double ShootingStarSpeed { get; set; } = 5.0;
        public double PulsationSpeed { get; set; } = 10.0;
        public double AuroraSpeed { get; set; } = 7.0;

        // 各特效颜色
        public byte SingleColorR { get; set; } = 255;
        public byte SingleColorG { get; set; } = 255;
        public byte SingleColorB { get; set; } = 255;
        public byte BreathR { get; set; } = 255;
        public byte BreathG { get; set; } = 255;
        public byte BreathB { get; set; } = 255;
        public byte TwinkR { get; set; } = 255;
        public byte TwinkG { get; set; } = 255;
        public byte TwinkB { get; set; } = 255;
        public byte PulsationR { get; set; } = 255;
        public byte PulsationG { get; set; } = 255;
        public byte PulsationB { get; set; } = 255;
        public byte AuroraR { get; set; } = 255;
        public byte AuroraG { get; set; } = 255;
        public byte AuroraB { get; set; } = 255;

        // 取色盘状态
        public double HSVBrightness { get; set; } = 100.0;
        /// <summary>
        /// The colour-wheel state is saved with the effect values so the picker can be put back
        /// where it was left. The thumb starts at 140,140.
        /// </summary>
        public double CirThumbPointX { get; set; } = 140.0;
        public double CirThumbPointY { get; set; } = 140.0;

        /// <summary>
        /// 从JSON文件加载配置，文件不存在时返回默认配置
        /// </summary>
        public static DeviceLightingConfig Load(string filePath)
        {
            try
            {
                if (File.Exists(filePath))
                {
                    // DeserializeObject returns null for a file holding JSON null, which is why
                    // the ?? default is needed. Properties absent from the file keep their
                    // initializer defaults, because Newtonsoft sets only the members it finds.
                    return JsonConvert.DeserializeObject<DeviceLightingConfig>(File.ReadAllText(filePath)) ?? new DeviceLightingConfig();
                }
            }
            catch (Exception)
            {
            }
            // Reached when the file does not exist or when reading or parsing threw. The exception
            // is discarded.
            return new DeviceLightingConfig();
        }

        /// <summary>
        /// 保存配置到JSON文件
        /// </summary>
        public void Save(string filePath)
        {
            try
            {
                // WriteAllText replaces the whole file. The target directory must already exist,
                // unlike in MemoryDeviceConfig.Save, which creates it.
                File.WriteAllText(filePath, JsonConvert.SerializeObject(this, Formatting.Indented));
            }
            catch (Exception)
            {
                throw;
            }
        }
    }
}
