/*
 * Maps colours onto a colour wheel bitmap. One method turns a brush's hue and saturation into a
 * point on the wheel. The other fills a WriteableBitmap pixel by pixel from a colour callback.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using JALRELIX.V2.Common;

namespace JALRELIX.V2.Extension
{
    /// <summary>
    /// 色盘工具：色相为角度（0 在正上方，顺时针增加），饱和度为到圆心的距离 / 半径
    /// </summary>
    public static class Utility
    {
        /// <summary>
        /// 颜色在色盘上的位置
        /// </summary>
        /// <param name="brush">颜色</param>
        /// <param name="center">色盘圆心</param>
        /// <param name="radius">色盘半径</param>
        public static Point GetPointLocationBySolidColorBrush(SolidColorBrush brush, Point center, int radius)
        {
            if (brush == null)
                return center;

            HSBColor hsb = new HSBColor(brush.Color);
            double angle = hsb.H * Math.PI / 180;
            double distance = hsb.S * radius;
            // Sin gives x and −cos gives y because screen y grows downward. For example, hue 90,
            // saturation 1 and radius 100 give (center.X + 100, center.Y), directly right of the
            // centre.
            return new Point(center.X + distance * Math.Sin(angle), center.Y - distance * Math.Cos(angle));
        }

        /// <summary>
        /// 按坐标取色，填满位图的每个像素
        /// </summary>
        public static void DrawingAllPixel(WriteableBitmap bitmap, Func<int, int, RGBColor> getColor)
        {
            int width = bitmap.PixelWidth;
            int height = bitmap.PixelHeight;
            // For Pbgra32, each channel is premultiplied by alpha. For example, R 200 at A 128 is
            // stored as 200·128/255 = 100.
            bool premultiplied = bitmap.Format == PixelFormats.Pbgra32;
            int[] pixels = new int[width * height];

            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    RGBColor color = getColor(x, y);
                    // A null colour leaves that pixel as 0, which is fully transparent.
                    if (color == null)
                        continue;

                    int a = color.A;
                    int r = premultiplied ? color.R * a / 255 : color.R;
                    int g = premultiplied ? color.G * a / 255 : color.G;
                    int b = premultiplied ? color.B * a / 255 : color.B;
                    pixels[y * width + x] = (a << 24) | (r << 16) | (g << 8) | b;
                }
            }

            // The stride is width × 4 bytes, one int per pixel.
            bitmap.WritePixels(new Int32Rect(0, 0, width, height), pixels, width * 4, 0);
        }
    }
}
