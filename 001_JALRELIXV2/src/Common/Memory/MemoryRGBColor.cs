/*
 * An RGBColor with a MemorySolidColorBrush alias and a constructor that copies the four channels
 * of another RGBColor.
 */
using System.Windows.Media;

namespace JALRELIX.V2.Common.Memory
{
    /// <summary>
    /// 内存/显卡色盘用的 RGBColor
    /// </summary>
    public class MemoryRGBColor : RGBColor
    {
        public MemoryRGBColor(int a, int r, int g, int b) : base(a, r, g, b)
        {
        }

        public MemoryRGBColor(RGBColor color) : base(color.A, color.R, color.G, color.B)
        {
        }

        public SolidColorBrush MemorySolidColorBrush => SolidColorBrush;
    }
}
