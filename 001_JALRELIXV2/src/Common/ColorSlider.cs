/*
 * A Slider whose background is a horizontal gradient from black to EndGradientColor. The gradient
 * is rebuilt in the constructor and again each time that dependency property changes.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace JALRELIX.V2.Common
{
    /// <summary>
    /// 亮度滑条，背景为从黑色到 EndGradientColor 的渐变
    /// </summary>
    public class ColorSlider : Slider
    {
        public static readonly DependencyProperty EndGradientColorProperty =
            DependencyProperty.Register(nameof(EndGradientColor), typeof(Color), typeof(ColorSlider),
                new PropertyMetadata(Colors.White, OnEndGradientColorChanged));

        public ColorSlider()
        {
            UpdateBackground();
        }

        public Color EndGradientColor
        {
            get { return (Color)GetValue(EndGradientColorProperty); }
            set { SetValue(EndGradientColorProperty, value); }
        }

        private static void OnEndGradientColorChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((ColorSlider)d).UpdateBackground();
        }

        private void UpdateBackground()
        {
            // An angle of 0 runs the gradient left to right, so the black end sits at the start of
            // the slider.
            Background = new LinearGradientBrush(Colors.Black, EndGradientColor, 0);
        }
    }
}
