/*
 * Holds a colour as hue, saturation and brightness plus alpha, and converts between a WPF Color
 * and RGBColor. The Color constructor derives HSB from the largest and smallest channel. RgbColor
 * reverses this by picking the 60-degree sector that the hue falls in.
 */
using System;
using System.Windows.Media;

namespace JALRELIX.V2.Common
{
    /// <summary>
    /// HSB 颜色：H 色相 0~360，S 饱和度 0~1，B 亮度 0~1，透明度 0~1
    /// S、B 超出 0~1 时截断（色盘按百分比 100 绘制时即为最亮）
    /// </summary>
    public class HSBColor
    {
        private double _h;
        private double _s;
        private double _b;
        private readonly double _a;

        public HSBColor() : this(0, 0, 1, 1)
        {
        }

        public HSBColor(Color color)
        {
            double r = color.R / 255.0;
            double g = color.G / 255.0;
            double b = color.B / 255.0;
            double max = Math.Max(r, Math.Max(g, b));
            double delta = max - Math.Min(r, Math.Min(g, b));

            // The hue comes from whichever channel is largest. For example, (1, 0, 0.5) has r as
            // max with delta 1, giving 60 × (0 − 0.5) = −30, which the H setter wraps to 330.
            if (delta == 0) H = 0;
            else if (max == r) H = 60 * ((g - b) / delta);
            else if (max == g) H = 60 * ((b - r) / delta + 2);
            else H = 60 * ((r - g) / delta + 4);

            S = max == 0 ? 0 : delta / max;
            B = max;
            _a = color.A / 255.0;
        }

        public HSBColor(double h, double s, double b, double a = 1)
        {
            H = h;
            S = s;
            B = b;
            _a = Clamp01(a);
        }

        public double H
        {
            get => _h;
            // Adding 360 before the second modulo keeps negative input in range: −30 becomes 330,
            // and 720 becomes 0.
            set => _h = double.IsNaN(value) || double.IsInfinity(value) ? 0 : (value % 360 + 360) % 360;
        }

        public double S
        {
            get => _s;
            set => _s = Clamp01(value);
        }

        public double B
        {
            get => _b;
            set => _b = Clamp01(value);
        }

        public RGBColor RgbColor
        {
            get
            {
                double c = _b * _s;
                double sector = _h / 60;
                // For hue 90, sector is 1.5 and x = c·(1 − |1.5 − 1|) = 0.5c, so the second branch
                // gives (0.5c, c, 0).
                double x = c * (1 - Math.Abs(sector % 2 - 1));
                double r, g, b;

                if (sector < 1) (r, g, b) = (c, x, 0);
                else if (sector < 2) (r, g, b) = (x, c, 0);
                else if (sector < 3) (r, g, b) = (0, c, x);
                else if (sector < 4) (r, g, b) = (0, x, c);
                else if (sector < 5) (r, g, b) = (x, 0, c);
                else (r, g, b) = (c, 0, x);

                double m = _b - c;
                return new RGBColor(To255(_a), To255(r + m), To255(g + m), To255(b + m));
            }
        }

        public SolidColorBrush SolidColorBrush => RgbColor.SolidColorBrush;

        private static double Clamp01(double value)
        {
            return double.IsNaN(value) ? 0 : Math.Clamp(value, 0, 1);
        }

        private static int To255(double value)
        {
            return (int)Math.Round(value * 255);
        }
    }
}
