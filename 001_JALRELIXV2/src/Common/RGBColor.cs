/*
 * An immutable ARGB colour whose constructor clamps each int channel into 0–255 before storing it
 * as a byte, so 300 becomes 255 and −5 becomes 0. SolidColorBrush builds a new brush on every
 * read.
 */
using System;
using System.Windows.Media;

namespace JALRELIX.V2.Common
{
    /// <summary>
    /// RGB 颜色，各分量 0~255，超出范围的值会被截断
    /// </summary>
    public class RGBColor
    {
        public RGBColor(int a, int r, int g, int b)
        {
            A = ToByte(a);
            R = ToByte(r);
            G = ToByte(g);
            B = ToByte(b);
        }

        public byte A { get; }
        public byte R { get; }
        public byte G { get; }
        public byte B { get; }

        public SolidColorBrush SolidColorBrush => new SolidColorBrush(Color.FromArgb(A, R, G, B));

        private static byte ToByte(int value)
        {
            return (byte)Math.Clamp(value, 0, 255);
        }
    }
}
