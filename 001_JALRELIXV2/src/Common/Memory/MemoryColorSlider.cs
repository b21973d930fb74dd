/*
 * A ColorSlider whose MemoryEndGradientColor property reads and writes the inherited
 * EndGradientColor.
 */
using System.Windows.Media;

namespace JALRELIX.V2.Common.Memory
{
    /// <summary>
    /// 内存/显卡亮度滑条，同 ColorSlider
    /// </summary>
    public class MemoryColorSlider : ColorSlider
    {
        public Color MemoryEndGradientColor
        {
            get { return EndGradientColor; }
            set { EndGradientColor = value; }
        }
    }
}
