/*
 * Drives a circular colour picker with a brightness slider and a speed slider. RenderColorPicker
 * paints a square bitmap centred on (radius+10, radius+10), where the angle around the centre,
 * measured clockwise from the top, is the hue and the distance divided by radius is the
 * saturation. A point given to MemoryCirThumb_ValueChanging, for example by a preset button,
 * becomes a colour. Its full-brightness form is kept in CurHighestBrightnessColor, the current
 * brightness is applied, and ColorChanged is raised. Brightness slider changes rescale that kept
 * colour through RenderBrush and raise BrightnessValueChanged. While the static _callbackOperation
 * flag is true, a brush change instead moves the thumb and sliders, and that event is suppressed.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using JALRELIX.V2.Common.Memory;
using JALRELIX.V2.Extension.MemoryExension;

namespace JALRELIX.V2.Views.LightAdjustment
{
    /// <summary>
    /// MemoryModeView.xaml 的交互逻辑
    /// </summary>
    public partial class MemoryModeView : System.Windows.Controls.UserControl
    {
        private bool _canExecute;
        private WriteableBitmap bitmap;
        /// <summary>
        /// This is the wheel radius in pixels. The literal centre 140 and radius 130 used elsewhere
        /// in this class equal radius+10 and radius, so all of them must change together.
        /// </summary>
        private int radius = 130;
        /// <summary>
        /// The flag is static, so it is shared by every MemoryModeView instance rather than held
        /// per view.
        /// </summary>
        private static bool _callbackOperation = false;
        // DP（依赖属性）
        //注册DP
        public static readonly DependencyProperty MemoryCurrentBrushProperty =
         DependencyProperty.Register("MemoryCurrentBrush",
                                            typeof( SolidColorBrush),
                                            typeof(MemoryModeView),
                                            new PropertyMetadata(Brushes.White,
                                                                 OnCurrentBrushChangedCallBack,
                                                                 CurrentBrushCoerceValue));


        public MemoryModeView()
        {
            InitializeComponent();
            RenderColorPicker( 100);
            // Selecting the centre point, at distance 0, gives saturation 0 and fills
            // CurHighestBrightnessColor before any brightness change reads it.
            MemoryCirThumb_ValueChanging(new Point(140, 140));

        }
        /// <summary>
        /// 现在的颜色
        /// </summary>


        // 定义属性及取值操作
        public SolidColorBrush MemoryCurrentBrush
        {
            get { return (SolidColorBrush)GetValue(MemoryCurrentBrushProperty); }
            set { SetValue(MemoryCurrentBrushProperty, value); }
        }
        /// <summary>
        /// Returning UnsetValue rejects the assignment, so assigning null keeps the previous brush
        /// and the changed callback is not raised.
        /// </summary>
        private static object CurrentBrushCoerceValue(DependencyObject d, object baseValue)
        {
            if (baseValue != null && baseValue is SolidColorBrush)
                return (SolidColorBrush)baseValue;
            else
                return DependencyProperty.UnsetValue;
        }
        private void Slider_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Marking the arrow keys handled in the preview stage keeps them from reaching the
            // slider.
            if (e.Key == Key.Up || e.Key == Key.Down || e.Key == Key.Left || e.Key == Key.Right)
            {
                e.Handled = true;
            }
        }

        /// <summary>
        /// 所选择的最亮的亮颜色
        /// </summary>
        private Color CurHighestBrightnessColor;
        /// <summary>
        /// 亮度的记录
        /// </summary>
        private Color BrightnessRecordColor;



        /// <summary>
        /// 选择颜色变化
        /// </summary>
        /// <param name="obj">坐标</param>
        private void MemoryCirThumb_ValueChanging(Point obj)
        {
            MemoryHSBColor colorHSB;
            double angle = 0;
            Vector distance = Point.Subtract(obj, new Point(radius + 10, radius + 10));
            //计算角度
            double theta = Math.Atan(distance.Y / distance.X) * 180 / Math.PI;
            if (distance.X < 0)
                angle = 270 + theta;
            else if (distance.X > 0)
                angle = 90 + theta;
            else if (distance.Y < 0)
                angle = 0;
            else if (distance.Y > 0)
                angle = 180;
            else
                colorHSB = new MemoryHSBColor();
            //计算色值
            var sat = distance.Length / radius;
            var bri = 1.00;//亮度应该始终为MAX
            colorHSB = new MemoryHSBColor(angle, sat, bri, 1);
            // The full-brightness colour is saved before brightness is applied, because
            // RenderBrush later scales this saved colour rather than the dimmed one.
            CurHighestBrightnessColor = colorHSB.MemorySolidColorBrush.Color;
            // The mask opacity is 1 minus the slider fraction, so this line restores the slider's
            // brightness: slider 40 gives opacity 0.6 and B 0.4.
            colorHSB.B = 1 - ellipesMask.Opacity;
            MemoryCurrentBrush = colorHSB.MemorySolidColorBrush;
            ColorChanged?.Invoke(colorHSB.MemorySolidColorBrush.Color);
            transparentSlideblock.MemoryEndGradientColor = MemoryCurrentBrush.Color;
            BrightnessRecordColor = transparentSlideblock.MemoryEndGradientColor;
            _canExecute = true;
        }


        /// <summary>
        /// 改变进度条绑定的颜色
        /// </summary>
        /// <param name="d">MemoryModeView</param>
        /// <param name="e">颜色</param>
        private static void OnCurrentBrushChangedCallBack(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {

            // The callback acts only while the shared flag is true and clears it afterwards, so
            // one brush change is mirrored onto the controls once.
            if (_callbackOperation)
            {
                var memoryModeView = d as MemoryModeView;
                var currentBrush = e.NewValue as SolidColorBrush;
                // Maps the brush back to a wheel point using the literal centre (140,140) and
                // radius 130, then moves the thumb there.
                Point point = currentBrush.GetPointLocationBySolidColorBrush(new Point(140, 140), 130);
                //记录当前改变的颜色
                //效果是移动进度条的按钮跳转到指定位置
                memoryModeView?.cirThumb.SetPosition(point);
                //将当前显示颜色更改为选择颜色
                var currentMemoryHSVColor = new MemoryHSBColor(currentBrush.Color);
                memoryModeView.transparentSlideblock.MemoryEndGradientColor = currentBrush.Color;
                // The slider and mask are set from the colour's brightness; for example, B 0.25
                // gives slider 25 and opacity 0.75. The flag is still true at this point, so if
                // transparentSlideblock_ValueChanged runs now it returns early.
                memoryModeView.transparentSlideblock.Value = currentMemoryHSVColor.B * 100;
                memoryModeView.ellipesMask.Opacity = 1 - currentMemoryHSVColor.B;//明度改变
                currentMemoryHSVColor.S = 1;//饱和度也要修改
                _callbackOperation = false;
            }


        }

 
        /// <summary>
        /// 颜色选择，颜色后面的矩形框变改变
        /// </summary>
        /// <param name="brightness">不同亮度的渲染</param>
        private void RenderColorPicker(double brightness)
        {


            // Width and height are radius*2+20, so 280 by 280 for radius 130, which leaves a
            // 10-pixel margin around the circle.
            bitmap = new WriteableBitmap(radius * 2 + 20, radius * 2 + 20, 96, 96, PixelFormats.Pbgra32, null);
           
            // The callback returns one colour per pixel and uses the same angle rule as
            // MemoryCirThumb_ValueChanging, so picked points match the painted hues.
            bitmap.DrawingAllPixel((x, y) =>
                                {
                                    MemoryRGBColor Color = new MemoryRGBColor(255, 255, 255, 0);
                                    // Only the exact centre pixel reaches the final else below,
                                    // where the angle is undefined; it is filled with an opaque
                                    // grey level of 255 times brightness.
                                    double angle = 0;
                                    Vector distance = Point.Subtract(new Point(x, y), new Point(radius + 10, radius + 10));
                                    //计算角度
                                    double theta = Math.Atan(distance.Y / distance.X) * 180 / Math.PI;
                                    if (distance.X < 0)
                                        angle = 270 + theta;
                                    else if (distance.X > 0)
                                        angle = 90 + theta;
                                    else if (distance.Y < 0)
                                        angle = 0;
                                    else if (distance.Y > 0)
                                        angle = 180;
                                    else
                                    {
                                        //渲染初始化时
                                        return new MemoryRGBColor(255, (int)(255 * brightness), (int)(255 * brightness), (int)(255 * brightness));
                                    }
                                    //计算色值
                                    var sat = distance.Length >= radius ? 1 : distance.Length / radius;//同时使点超出圆外部的色彩值为1
                                    var bri = brightness;
                                    // Saturation is clamped to 1 from the rim outward, so the
                                    // corners outside the circle repeat the rim colour.
                                    var colorHSB = new MemoryHSBColor(angle, sat, bri, 1);

                                    return colorHSB.RgbColor;
                                });
            img.Source = bitmap;



        }



        /// <summary>
        /// 改变亮度百分比
        /// </summary>
        private void transparentSlideblock_ValueChanged(Object sender, RoutedPropertyChangedEventArgs<double> e)
        {

            // 🔥 解决MCU回发问题：如果是回调操作，直接返回，不触发发送
            if (_callbackOperation)
            {
                // Returning before the mask and brush updates leaves the colour as the brush
                // callback set it.
                return; // 直接返回，不触发任何事件
            }

            //记录不透明度
            ellipesMask.Opacity = (1 - e.NewValue / 100);
            // NewValue is a percentage, so 40 gives opacity 0.6 on the mask and scales the saved
            // colour by 0.4.
            RenderBrush(e.NewValue / 100);
            //记录当前亮度
            BrightnessRecordColor = transparentSlideblock.MemoryEndGradientColor;
            
            // 🔥 只有用户手动操作时才触发BrightnessValueChanged事件
            BrightnessValueChanged?.Invoke(e.NewValue);
        }
        /// <summary>
        /// These events are raised with the chosen colour, the speed slider value and the
        /// brightness percentage respectively; each Invoke runs its subscribers before returning.
        /// </summary>
        public event Action<Color> ColorChanged;
        public event Action<double> SpeedValueChanged;
        public event Action<double> BrightnessValueChanged;
        /// <summary>
        /// 改变最终的颜色
        /// </summary>
        /// <param name="brightness">亮度</param>
        private void RenderBrush(double brightness)
        {
            // Alpha is kept, and each channel is multiplied and truncated: (255,128,0) at 0.4
            // becomes (102,51,0).
            var colorRGB = new MemoryRGBColor(CurHighestBrightnessColor.A, (int)(CurHighestBrightnessColor.R * brightness), (int)(CurHighestBrightnessColor.G * brightness), (int)(CurHighestBrightnessColor.B * brightness));
            MemoryCurrentBrush = colorRGB.MemorySolidColorBrush;
        }

        private void ColorPresetButton_Click(object sender, RoutedEventArgs e)
        {
            // The preset colour is read from the button's own Background. A sender that is not a
            // Button, or that has a non-solid background, is ignored.
            var c = (sender as Button)?.Background as SolidColorBrush;
            if (c == null)
                return;
            var point = c.GetPointLocationBySolidColorBrush(new Point(140, 140), radius);
            // Reuses the point-to-colour path and then moves the thumb, because
            // MemoryCirThumb_ValueChanging does not position it.
            MemoryCirThumb_ValueChanging(point);
            cirThumb.SetPosition(point);
        }

        private void SpeedProgressSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            SpeedValueChanged?.Invoke(e.NewValue);
        }

        public void SetBrightnessValue(double brightness)
        {
            try
            {
                if (this.FindName("BrightnessProgressSlider") is System.Windows.Controls.Slider bs)
                {
                    // Out-of-range input is clamped to 0 to 100, so 120 becomes 100. A missing
                    // control leaves nothing to set.
                    bs.Value = Math.Max(0, Math.Min(100, brightness));
                }
            }
            catch (Exception)
            {
                // 静默处理异常
            }
        }

        public void SetSpeedValue(double speed)
        {
            try
            {
                if (this.FindName("SpeedProgressSlider") is System.Windows.Controls.Slider ss)
                {
                    // Input is clamped to 1 to 10, so 0 becomes 1 and 12 becomes 10.
                    ss.Value = Math.Max(1, Math.Min(10, speed));
                }
            }
            catch (Exception)
            {
                // 静默处理异常
            }
        }

        public void DisableBrightnessControl()
        {
            try
            {

                // Each named element is optional. Those found are dimmed to 0.3 opacity, and only
                // the slider is also disabled.
                if (this.FindName("BrightnessProgressSlider") is System.Windows.Controls.Slider s)
                {
                    s.IsEnabled = false;
                    s.Opacity = 0.3;
                }
                if (this.FindName("BrightnessLabel") is System.Windows.Controls.Label l)
                    l.Opacity = 0.3;
                if (this.FindName("BrightnessContainer") is FrameworkElement b)
                    b.Opacity = 0.3;
                if (this.FindName("BrightnessControls") is FrameworkElement c)
                    c.Opacity = 0.3;
            }
            catch (Exception)
            {
                // 静默处理异常
            }
        }

        public void EnableBrightnessControl()
        {
            try
            {

                // Reverses DisableBrightnessControl by enabling the slider and restoring full
                // opacity on each element found.
                if (this.FindName("BrightnessProgressSlider") is System.Windows.Controls.Slider s)
                {
                    s.IsEnabled = true;
                    s.Opacity = 1.0;
                }
                if (this.FindName("BrightnessLabel") is System.Windows.Controls.Label l)
                    l.Opacity = 1.0;
                if (this.FindName("BrightnessContainer") is FrameworkElement b)
                    b.Opacity = 1.0;
                if (this.FindName("BrightnessControls") is FrameworkElement c)
                    c.Opacity = 1.0;
            }
            catch (Exception)
            {
                // 静默处理异常
            }
        }
    }
}
