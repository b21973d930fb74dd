/*
 * An HSBColor with Memory-named accessors. MemorySolidColorBrush returns the base brush, and the
 * hiding RgbColor wraps the base result in a MemoryRGBColor.
 */
using System.Windows.Media;

namespace JALRELIX.V2.Common.Memory
{
    /// <summary>
    /// 内存/显卡色盘用的 HSBColor（取值范围同 HSBColor）
    /// </summary>
    public class MemoryHSBColor : HSBColor
    {
        public MemoryHSBColor()
        {
        }

        public MemoryHSBColor(Color color) : base(color)
        {
        }

        public MemoryHSBColor(double h, double s, double b, double a = 1) : base(h, s, b, a)
        {
        }

        public SolidColorBrush MemorySolidColorBrush => SolidColorBrush;

        public new MemoryRGBColor RgbColor => new MemoryRGBColor(base.RgbColor);
    }
}
