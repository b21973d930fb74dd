/*
 * A lazily created singleton that maps an effect key to a call on LightingEffectController. The
 * controller itself is built only the first time ApplyModeAfterInitializationAsync runs. Static
 * colour goes through SetSingleColorAsync, and the other colour effects pass the RGB channels with
 * a mode number. Rainbow, Serial, ShootingStar and OffArgb take no colour, and any other key does
 * nothing.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Media;
using JALRELIX.V2.Services.LightAdjustment;

namespace JALRELIX.V2.Services.SystemInitialize
{
    /// <summary>
    /// 硬件初始化服务：SMBus 初始化之后，按特效键把主板灯光切换到该模式
    /// </summary>
    public class HardwareInitializationService
    {
        /// <summary>
        /// Lazy&lt;T&gt; in its default mode builds the instance only once, even when several
        /// threads ask for it at the same time.
        /// </summary>
        private static readonly Lazy<HardwareInitializationService> _instance = new Lazy<HardwareInitializationService>(() => new HardwareInitializationService());

        // 构造时初始化 SMBus
        private readonly Lazy<LightingEffectController> _lightingController = new Lazy<LightingEffectController>(() => new LightingEffectController());

        public static HardwareInitializationService Instance => _instance.Value;

        /// <summary>
        /// 应用模式；需要颜色的模式（静态、呼吸、闪烁、脉动、极光）先写入颜色
        /// </summary>
        public async Task ApplyModeAfterInitializationAsync(string effectKey, Color color)
        {
            LightingEffectController controller = _lightingController.Value;
            // Keys are compared case-sensitively, and the colour's alpha is not sent in any
            // branch.
            switch (effectKey)
            {
                case "SingleColor":
                    await controller.SetSingleColorAsync(color.R, color.G, color.B);
                    break;
                case "Rainbow":
                    await controller.EnableRainbowModeAsync();
                    break;
                case "Serial":
                    await controller.EnableSerialModeAsync();
                    break;
                case "Breath":
                    await controller.UpdateColorForEffectModeAsync(color.R, color.G, color.B, 3);
                    break;
                case "Twink":
                    await controller.UpdateColorForEffectModeAsync(color.R, color.G, color.B, 4);
                    break;
                case "ShootingStar":
                    await controller.EnableShootingStarModeAsync();
                    break;
                case "Pulsation":
                    await controller.UpdateColorForEffectModeAsync(color.R, color.G, color.B, 6);
                    break;
                case "Aurora":
                    await controller.UpdateColorForEffectModeAsync(color.R, color.G, color.B, 7);
                    break;
                case "OffArgb":
                    await controller.EnableCloseModeAsync();
                    break;
            }
        }
    }
}
