// GraphicsModeView 只引用了 JALRELIX.V2.Extension，却写 MemoryExension.MemoryUtility.X(...)：
// using 不引入子命名空间，故给子命名空间一个同名的全局别名
global using MemoryExension = JALRELIX.V2.Extension.MemoryExension;

using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using JALRELIX.V2.Common.Memory;

namespace JALRELIX.V2.Extension.MemoryExension
{
    /// <summary>
    /// 内存/显卡色盘工具，转交 Utility
    /// </summary>
    public static class MemoryUtility
    {
        /// <summary>
        /// The extension form of Utility.DrawingAllPixel. The callback returning MemoryRGBColor
        /// converts to the RGBColor delegate through Func's covariant result type.
        /// </summary>
        public static void DrawingAllPixel(this WriteableBitmap bitmap, Func<int, int, MemoryRGBColor> getColor)
        {
            Utility.DrawingAllPixel(bitmap, getColor);
        }

        /// <summary>
        /// The extension form of Utility.GetPointLocationBySolidColorBrush, so a brush can call
        /// brush.GetPointLocationBySolidColorBrush(center, radius).
        /// </summary>
        public static Point GetPointLocationBySolidColorBrush(this SolidColorBrush brush, Point center, int radius)
        {
            return Utility.GetPointLocationBySolidColorBrush(brush, center, radius);
        }
    }
}
