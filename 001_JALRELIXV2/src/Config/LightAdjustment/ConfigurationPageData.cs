/*
 * Holds what a lighting configuration page needs to restore: the chosen mainboard and memory
 * devices, their select-all flags, the active effect by index and name, and one parameter object
 * per effect mode. It is persisted as indented JSON through Newtonsoft. Load never returns null: a
 * missing, unreadable, malformed or null-valued file yields a default instance. Every mode
 * parameter class adds nothing to ModeParamsBase, so they differ only in which property holds
 * them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace JALRELIX.V2.Config.LightAdjustment
{
    public class ConfigurationPageData
    {
        public string ConfigurationName { get; set; } = string.Empty;

        /// <summary>
        /// Starts at construction time. A file without this key keeps the load time, and Save
        /// overwrites it just before writing.
        /// </summary>
        public DateTime LastModified { get; set; } = DateTime.Now;

        public List<X870EDeviceItem> SelectedDevices { get; set; } = new List<X870EDeviceItem>();

        public List<MemoryDeviceItem> SelectedMemoryDevices { get; set; } = new List<MemoryDeviceItem>();

        public bool IsMainboardSelectAll { get; set; } = false;

        public bool IsMemorySelectAll { get; set; } = false;

        /// <summary>
        /// 当前选中的效果索引
        /// </summary>
        public int SelectedEffectIndex { get; set; }

        /// <summary>
        /// 当前选中的效果名称
        /// </summary>
        public string SelectedEffectName { get; set; } = "SingleColor";

        /// <summary>
        /// 各效果模式的参数设置
        /// </summary>
        public SingleColorModeParams SingleColorParams { get; set; } = new SingleColorModeParams();
        /// <summary>
        /// Each mode gets its own instance, so editing one mode's values leaves the others
        /// untouched. A file that omits one of these keys keeps the fresh default object.
        /// </summary>
        public GradientModeParams GradientParams { get; set; } = new GradientModeParams();
        public BreathModeParams BreathParams { get; set; } = new BreathModeParams();
        public MusicModeParams MusicParams { get; set; } = new MusicModeParams();
        public TwinkleModeParams TwinkleParams { get; set; } = new TwinkleModeParams();
        public ShootingStarModeParams ShootingStarParams { get; set; } = new ShootingStarModeParams();
        public RainbowModeParams RainbowParams { get; set; } = new RainbowModeParams();
        public FlashModeParams FlashParams { get; set; } = new FlashModeParams();
        public PixelsModeParams PixelsParams { get; set; } = new PixelsModeParams();
        public SmartModeParams SmartParams { get; set; } = new SmartModeParams();
        public WaveModeParams WaveParams { get; set; } = new WaveModeParams();
        public OffModeParams OffParams { get; set; } = new OffModeParams();
        public MemoryModeParams MemoryParams { get; set; } = new MemoryModeParams();

        /// <summary>
        /// Neither this flag nor IsAppliedToHardware is excluded from serialization, so their
        /// values at save time are written to the file and come back on load.
        /// </summary>
        public bool HasUnsavedChanges { get; set; }

        public bool IsAppliedToHardware { get; set; } = false;

        public static ConfigurationPageData Load(string filePath)
        {
            try
            {
                if (File.Exists(filePath))
                {
                    string jsonContent = File.ReadAllText(filePath);
                    // The null fallback covers a file whose JSON is the literal null.
                    return JsonConvert.DeserializeObject<ConfigurationPageData>(jsonContent) ?? new ConfigurationPageData();
                }
            }
            catch (Exception)
            {
            }
            // Reached when the file does not exist, or when an exception from reading or parsing
            // was swallowed above.
            return new ConfigurationPageData();
        }

        public void Save(string filePath)
        {
            try
            {
                // Set before serializing so the written timestamp belongs to this save. It stays
                // changed in memory even if the write then fails.
                LastModified = DateTime.Now;
                string jsonContent = JsonConvert.SerializeObject(this, Formatting.Indented);
                // Any exception here, such as one from a missing directory, is caught and
                // discarded, so the caller cannot tell a failed save from a good one.
                File.WriteAllText(filePath, jsonContent);
            }
            catch (Exception)
            {
            }
        }
    }

    /// <summary>
    /// 代表灯光效果设置中，各模式参数的基类。
    /// </summary>
    public abstract class ModeParamsBase
    {
        /// <summary>
        /// No member clamps these values or keeps ColorHex in step with Hue, Saturation and Value;
        /// each is stored as set.
        /// </summary>
        public double Hue { get; set; } = 0.0;
        public double Brightness { get; set; } = 100.0;
        public double Speed { get; set; } = 50.0;
        public string ColorHex { get; set; } = "#FFFFFF";
        public double Saturation { get; set; } = 100.0;
        public double Value { get; set; } = 100.0;
    }

    public class SingleColorModeParams : ModeParamsBase { }
    public class GradientModeParams : ModeParamsBase { }
    public class BreathModeParams : ModeParamsBase { }
    public class MusicModeParams : ModeParamsBase { }
    public class TwinkleModeParams : ModeParamsBase { }
    public class ShootingStarModeParams : ModeParamsBase { }
    public class RainbowModeParams : ModeParamsBase { }
    public class FlashModeParams : ModeParamsBase { }
    public class PixelsModeParams : ModeParamsBase { }
    public class SmartModeParams : ModeParamsBase { }
    public class WaveModeParams : ModeParamsBase { }
    public class OffModeParams : ModeParamsBase { }
    public class MemoryModeParams : ModeParamsBase { }
}
