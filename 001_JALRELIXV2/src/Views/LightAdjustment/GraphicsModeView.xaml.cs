/*
 * Drives a circular hue/saturation picker, a brightness slider and two value sliders, and reports
 * their results through the ColorChanged, BrightnessValueChanged and SpeedValueChanged events. The
 * wheel is painted once into a bitmap, and a thumb position is turned into a hue from its angle
 * around the center and a saturation from its distance to the center. The full-brightness color is
 * kept, so the brightness slider can rescale it while a mask's opacity darkens the wheel to match.
 * GraphicsCurrentBrush holds the resulting brush. An external set can move the thumb and the
 * slider, but only while a static flag is set. The BrightnessProgressSlider element is found after
 * load and its Value is watched through a property descriptor.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using JALRELIX.V2.Common.Memory;
using JALRELIX.V2.Extension;

namespace JALRELIX.V2.Views.LightAdjustment
{
    /// <summary>
    /// GraphicsModeView.xaml 的交互逻辑
    /// </summary>
    public partial class GraphicsModeView : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// Kept so that Unloaded removes the handler from the same instance that Loaded subscribed.
        /// </summary>
        private BrightnessProgressBar _brightnessBar;
        private bool _canExecute;
        
        public GraphicsModeView()
        {
            // Must run first, because the calls below use the named elements img, ellipesMask and
            // transparentSlideblock. Point (140,140) is the wheel center (radius 130 plus a 10 px
            // margin), so the start color has saturation 0.
            this.InitializeComponent();
            
            // 初始渲染一次颜色选择器，解决初始图像未显示的问题
            RenderColorPicker(100);
            // 初始化选择器位置到白色（中心位置）
            GraphicsCirThumb_ValueChanging(new Point(140, 140));
            
            // 添加窗口加载完成后的处理，以确保速度调节器正确初始化
            this.Loaded += GraphicsModeView_Loaded;
            // 卸载时取消订阅，避免重复加载时重复订阅并释放对视图的引用
            this.Unloaded += (s, e) => {
                // Null when Unloaded fires without a successful lookup on Loaded.
                if (_brightnessBar != null)
                    DependencyPropertyDescriptor.FromProperty(BrightnessProgressBar.ValueProperty, typeof(BrightnessProgressBar))
                        .RemoveValueChanged(_brightnessBar, OnBrightnessBarValueChanged);
            };
        }
        
        /// <summary>
        /// The lookup is queued at Loaded priority rather than run directly in the handler.
        /// </summary>
        private void GraphicsModeView_Loaded(object sender, RoutedEventArgs e)
        {
            // 找到亮度滑块并订阅值更改事件
            this.Dispatcher.BeginInvoke(new Action(() => {
                try {
                    // 查找BrightnessProgressBar控件
                    _brightnessBar = this.FindName("BrightnessProgressSlider") as BrightnessProgressBar;
                    
                    // If the element is missing or is not a BrightnessProgressBar, nothing is
                    // subscribed and BrightnessValueChanged is never raised.
                    if (_brightnessBar != null) {
                        // 订阅目标属性(Value)的变更事件
                        var dpd = DependencyPropertyDescriptor.FromProperty(
                            BrightnessProgressBar.ValueProperty, 
                            typeof(BrightnessProgressBar));
                        dpd.AddValueChanged(_brightnessBar, OnBrightnessBarValueChanged);
                    }
                }
                catch (Exception ex) {
                    // 忽略初始化错误
                }
            }), System.Windows.Threading.DispatcherPriority.Loaded);
        }
        
        /// <summary>
        /// Turns the bar's Value into a step from 1 to 10 and raises BrightnessValueChanged with
        /// it, not SpeedValueChanged.
        /// </summary>
        private void OnBrightnessBarValueChanged(object sender, EventArgs e)
        {
            try {
                if (_brightnessBar != null) {
                    // Example: Value 75 gives (100-75)/10 = 2.5, ceiling 3, plus 1 = 4. Value 0
                    // gives 11 before the clamp brings it to 10.
                    double value = _brightnessBar.Value;
                    
                    // 由于BrightnessProgressBar被设置为反向（Reverse的方向），
                    // 所以我们需要反转值的解释方式
                    // 在滑块中，左边是10，右边是1（这与一般滑块相反）
                    double sliderValue;
                    
                    // 正常的滑块的计算：小值（左侧）代表慢速，大值（右侧）代表快速
                    // 对于UI：0%代表最慢（速度=10），100%代表最快（速度=1）
                    
                    // 所以我们需要将进度值映射到10-1范围
                    // 这里以反向线性映射为例：
                    // 进度值100% → 速度值1（最快）
                    // 进度值0% → 速度值10（最慢）
                    
                    // 反向线性映射公式
                    sliderValue = Math.Max(1, Math.Min(10, Math.Ceiling((100 - value) / 10) + 1)); // 100%=1, 90%-99%=2, 80%-89%=3, ... 10%-19%=10, 0%-9%=10
                    
                    // 确保范围在1-10之间，特别处理两个边界值
                    if (value == 0)
                    {
                        sliderValue = 10;
                    }
                    else if (value == 100)
                    {
                        sliderValue = 1;
                    }
                    
                    // 触发外部事件，传递转换后的速度值
                    BrightnessValueChanged?.Invoke(sliderValue);
                }
            }
            catch (Exception ex) {
                // 忽略事件处理错误
            }
        }

        /// <summary>
        /// Raised only from wheel and preset changes. Brightness slider moves set the brush through
        /// RenderBrush without raising it.
        /// </summary>
        public event Action<Color> ColorChanged;
        /// <summary>
        /// Carries the speed slider's value unconverted.
        /// </summary>
        public event Action<double> SpeedValueChanged;
        /// <summary>
        /// Carries the converted 1 to 10 step from OnBrightnessBarValueChanged.
        /// </summary>
        public event Action<double> BrightnessValueChanged;

        #region public
        /// <summary>
        /// 当前操作标识
        /// </summary>
        private static bool _callbackOperation= false;

        /// <summary>
        /// 绑定属性
        /// </summary>
        public static readonly DependencyProperty GraphicsCurrentBrushProperty =
            DependencyProperty.Register("GraphicsCurrentBrush", typeof(SolidColorBrush), typeof(GraphicsModeView),
                new PropertyMetadata(System.Windows.Media.Brushes.White, new PropertyChangedCallback(OnCurrentBrushChangedCallBack), new CoerceValueCallback(CurrentBrushCoerceValue)));

        public SolidColorBrush GraphicsCurrentBrush
        {
            get => (SolidColorBrush)GetValue(GraphicsCurrentBrushProperty);
            set => SetValue(GraphicsCurrentBrushProperty, value);
        }
        #endregion

        /// <summary>
        /// The bitmap is radius*2+20 = 280 px wide, so its center is radius+10 = 140, which matches
        /// the literal 140 and 130 used elsewhere.
        /// </summary>
        private int radius = 130;

        /// <summary>
        /// 强制执行回调
        /// </summary>
        /// <param name="d"></param>
        /// <param name="baseValue"></param>
        /// <returns></returns>
        private static object CurrentBrushCoerceValue(DependencyObject d, object baseValue)
        {
            // Null or any other type yields UnsetValue, so the property system does not take it as
            // the new brush.
            if (baseValue != null && baseValue is SolidColorBrush)
            {
                return (SolidColorBrush)baseValue;
            }

            return DependencyProperty.UnsetValue;
        }

        /// <summary>
        /// 阻止上下左右导致渐变条的错误转换
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Slider_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Marking the arrow keys handled stops the slider from stepping its value from the
            // keyboard.
            if (e.Key == Key.Left || e.Key == Key.Right ||
                e.Key == Key.Up || e.Key == Key.Down)
            {
                e.Handled = true;
            }
        }

        #region 色彩选择器
        /// <summary>
        /// Takes a point in bitmap coordinates and updates the brush, the slider gradient and both
        /// recorded colors.
        /// </summary>
        private void GraphicsCirThumb_ValueChanging(Point obj)
        {
            MemoryHSBColor color;
            double hValue = 0;

            Vector vector = Point.Subtract(obj, new Point(radius + 10, radius + 10));
            // At the exact center this is Atan(0/0), which is NaN. The X == 0 branches below do
            // not use it.
            double hValue0 = Math.Atan(vector.Y / vector.X) * 180 / Math.PI;

            // Hue 0 is straight up and grows clockwise, because screen Y points down. Example:
            // (270,140) gives vector (130,0), Atan 0, hue 90. (140,10) gives vector (0,-130), hue
            // 0.
            if (vector.X < 0)
            {
                hValue = 270.0 + hValue0;
            }
            else if (vector.X > 0)
            {
                hValue = 90.0 + hValue0;
            }
            else if (vector.Y < 0)
            {
                hValue = 0;
            }
            else if (vector.Y > 0)
            {
                hValue = 180.0;
            }
            else
            {
                color = new MemoryHSBColor();
            }

            // The value is not capped here, unlike the rendering path. A point 65 px from the
            // center gives 0.5.
            Double s = vector.Length / radius;

            Double b = 1;

            color = new MemoryHSBColor(hValue, s, b);
            // Saved at full brightness so that RenderBrush can later scale it.
            CurHighestBrightnessColor = color.MemorySolidColorBrush.Color;
            // Reapplies the current brightness from the mask: an opacity of 0.3 gives B = 0.7.
            color.B = 1 - ellipesMask.Opacity;
            GraphicsCurrentBrush = color.MemorySolidColorBrush;
            ColorChanged?.Invoke(color.MemorySolidColorBrush.Color);
            transparentSlideblock.MemoryEndGradientColor = GraphicsCurrentBrush.Color;
            BrightnessRecordColor = transparentSlideblock.MemoryEndGradientColor ;
            _canExecute = true;
        }

        /// <summary>
        /// 设置空间属性
        /// </summary>
        /// <param name="d"></param>
        /// <param name="e"></param>
        private static void OnCurrentBrushChangedCallBack(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
             // Acts only while the shared static flag is set, and clears the flag at the end, so
             // only one change is handled per setting.
             if (_callbackOperation)
             {
                GraphicsModeView graphicsModeView = d as GraphicsModeView;

                SolidColorBrush newBrush = e.NewValue as SolidColorBrush;
                // Uses the same center and radius as the wheel, so the thumb lands where that
                // color is painted.
                Point point = MemoryExension.MemoryUtility.GetPointLocationBySolidColorBrush(newBrush, new Point(140, 140), 130);
                graphicsModeView?.cirThumb.SetPosition(point);

                MemoryHSBColor color = new MemoryHSBColor(newBrush.Color);
                // 由于新增的其他卡色较浅也置底的内容 所以相对来说重新设计了数据套娃流程
                graphicsModeView.transparentSlideblock.MemoryEndGradientColor = newBrush.Color; 
                // Inverse of transparentSlideblock_ValueChanged: B = 0.6 puts the slider at 60 and
                // the mask opacity at 0.4.
                graphicsModeView.transparentSlideblock.Value = color.B * 100;
                graphicsModeView.ellipesMask.Opacity = 1 - color.B;
                color.S = 1;
                _callbackOperation = false;
             }
        }

        private Color BrightnessRecordColor ;
        private Color CurHighestBrightnessColor ;
        /// <summary>
        /// 绘制渲染
        /// </summary>
        /// <param name="brightness"></param>
        private void RenderColorPicker(double brightness)
        {
            // A fresh bitmap is created on each call and then assigned to img.
            bitmap = new WriteableBitmap(radius * 2 + 20, radius * 2 + 20, 96, 96, System.Windows.Media.PixelFormats.Pbgra32, null);

            MemoryExension.MemoryUtility.DrawingAllPixel(bitmap, (x, y) =>
            {
                MemoryRGBColor color = new MemoryRGBColor(255, 255, 255, 0);

                //计算色相(角度值)
                double hValue = 0;
                // Same angle-to-hue mapping as GraphicsCirThumb_ValueChanging, so painted pixels
                // and thumb picks agree.
                Vector vector = Point.Subtract(new Point(x, y), new Point(radius + 10, radius + 10));
                double hValue0 = Math.Atan(vector.Y / vector.X) * 180 / Math.PI;

                if (vector.X < 0)
                {
                    hValue = 270.0 + hValue0;
                }
                else if (vector.X > 0)
                {
                    hValue = 90.0 + hValue0;
                }
                else if (vector.Y < 0)
                {
                    hValue = 0;
                }
                else if (vector.Y > 0)
                {
                    hValue = 180.0;
                }
                else
                {
                    // The center pixel has no defined angle, so it gets an equal-channel gray
                    // scaled by brightness.
                    color = new MemoryRGBColor(255, (int)(255 * brightness), (int)(255 * brightness), (int)(255 * brightness));
                    return color;
                }

                //计算饱和度(浓度,中心到外侧)(0~1)
                double sValue;

                // Pixels beyond the radius, such as the square's corners, are capped at full
                // saturation.
                if (vector.Length >= this.radius)
                {
                    sValue = 1;
                }
                else
                {
                    sValue = vector.Length / radius;
                }

                //计算亮度(0~1)
                double bValue = brightness;
                

                //生成基于hsb颜色模式的颜色值
                MemoryHSBColor hsbColor = new MemoryHSBColor(hValue, sValue, bValue);
                color = hsbColor.RgbColor;
                return color;
            });

            img.Source = bitmap;
        }


        /// <summary>
        /// 亮度值改变
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void transparentSlideblock_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // While the property callback is updating the slider, this returns early, so the brush
            // is not rebuilt from that change.
            if (_callbackOperation)
                return;

            // Example: a value of 40 sets the mask opacity to 0.6 and scales the color by 0.4.
            ellipesMask.Opacity = 1 - e.NewValue / 100;
            RenderBrush(e.NewValue / 100);
            BrightnessRecordColor = transparentSlideblock.MemoryEndGradientColor; 
        }

        /// <summary>
        /// 改变亮度渲染
        /// </summary>
        private void RenderBrush(double brightness)
        {
            //生成RGB颜色值
            MemoryRGBColor rgbColor = new MemoryRGBColor(CurHighestBrightnessColor.A, (int)(CurHighestBrightnessColor.R * brightness), (int)(CurHighestBrightnessColor.G * brightness), (int)(CurHighestBrightnessColor.B * brightness));
            // Each channel of the full-brightness color is multiplied and truncated, so R 255 at
            // 0.4 becomes 102, and alpha is kept.
            GraphicsCurrentBrush = rgbColor.MemorySolidColorBrush;
        }
       
        /// <summary>
        /// 颜色预设
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ColorPresetButton_Click(object sender, RoutedEventArgs e)
        {
            // The preset color comes from the clicked button's own Background. Any brush that is
            // not a solid color is ignored.
            var colorBrush = (sender as Button).Background as SolidColorBrush;
            if(colorBrush == null)
                return;

            Point point = MemoryExension.MemoryUtility.GetPointLocationBySolidColorBrush(colorBrush, new Point(140, 140), this.radius);

            //设置游标圆心基于赋值颜色的坐标
            GraphicsCirThumb_ValueChanging(point);
            cirThumb.SetPosition(point);
        }
        private WriteableBitmap bitmap;
        #endregion

        #region 速度调节
        private void SpeedProgressSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // Forwards the raw slider value without mapping it.
            SpeedValueChanged?.Invoke(e.NewValue); 
        }
        #endregion
    }
}
