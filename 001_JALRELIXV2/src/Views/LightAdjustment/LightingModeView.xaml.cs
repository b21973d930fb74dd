/*
 * A WPF control for picking a lighting color on an HSB color wheel drawn into a bitmap, with a
 * thumb for hue and saturation plus a brightness slider and a saturation slider. Moving any of
 * these updates CurrentBrush, the preview swatch and the R/G/B text boxes, then raises
 * ColorChanged. The colors shared between handlers are CurHighestBrightnessColor, the
 * full-brightness color the brightness slider scales, and BrightnessRecordColor, the color the
 * saturation slider starts from. A static flag lets the saturation handler ask the CurrentBrush
 * callback to move the thumb and brightness slider without the brightness handler reacting. Public
 * Update methods let outside code push values in, and GetCurrentColorValues reads them back.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using JALRELIX.V2.Common;
using JALRELIX.V2.Config.LightAdjustment;
using JALRELIX.V2.Extension;
using JALRELIX.V2.ViewModels.LightAdjustment;

namespace JALRELIX.V2.Views.LightAdjustment
{
    /// <summary>
    /// LightingModeView.xaml 的交互逻辑
    /// </summary>
    public partial class LightingModeView : UserControl
    {
        #region fields
        /// <summary>
        /// Relative name passed to LightingModeConfig.Load in the constructor and to Save in
        /// SaveConfigWithDebounce.
        /// </summary>
        private readonly string _colorFilePath = "lightingMode_config.json";
        private Cursor _colorCursor;
        private LightingModeConfig _config;
        private SpeedProgressBar _speedBar;
        private BrightnessProgressBar _brightnessBar;
        private bool _canExecute;
        /// <summary>
        /// Static, so every instance of the view shares it. The saturation handler sets it before
        /// assigning CurrentBrush so that OnCurrentBrushChangedCallBack runs its repositioning
        /// block and then clears it. While it is set, transparentSlideblock_ValueChanged returns at
        /// once.
        /// </summary>
        private static bool _callbackOperation = false;
        /// <summary>
        /// Full-brightness color for the current hue and saturation; RenderBrush multiplies its
        /// channels by the slider brightness.
        /// </summary>
        private Color CurHighestBrightnessColor;
        /// <summary>
        /// Full-brightness color that the saturation slider takes hue from when it recomputes the
        /// brush.
        /// </summary>
        private Color BrightnessRecordColor;
        private WriteableBitmap bitmap;
        /// <summary>
        /// Wheel radius in pixels. The bitmap is 2*130+20 = 280 px square with its center at
        /// (140,140), which is the point hard-coded in the
        /// Utility.GetPointLocationBySolidColorBrush calls.
        /// </summary>
        private int radius = 130;

        /// <summary>
        /// Time of the last scheduled save, guarded by _saveLock, used to drop saves that come
        /// within 500 ms of each other.
        /// </summary>
        DateTime _lastSaveTime = DateTime.MinValue;
        readonly object _saveLock = new object();
        #endregion

        public event Action<Color>? ColorChanged;

        public event Action<double>? SpeedValueChanged;
        public event Action<double>? BrightnessValueChanged;

        /// <summary>
        /// Defaults to white; the coerce callback rejects anything that isn't a SolidColorBrush.
        /// </summary>
        public static readonly DependencyProperty CurrentBrushProperty = DependencyProperty.Register(nameof(CurrentBrush),
         typeof(SolidColorBrush), typeof(LightingModeView), new PropertyMetadata(Brushes.White, OnCurrentBrushChangedCallBack, CurrentBrushCoerceValue));

        /// <summary>
        /// Each change is turned into a new SolidColorBrush and assigned to CurrentBrush.
        /// </summary>
        public static readonly DependencyProperty SelectedColorProperty =
        DependencyProperty.Register("SelectedColor", typeof(Color), typeof(LightingModeView),
            new FrameworkPropertyMetadata(Colors.White, OnSelectedColorChanged));

        /// <summary>
        /// Plain storage with no change callback; nothing in this class reads it.
        /// </summary>
        public static readonly DependencyProperty CurrentModeProperty =
        DependencyProperty.Register("CurrentMode", typeof(int), typeof(LightingModeView),
            new FrameworkPropertyMetadata(0));



        #region Props

        public Color SelectedColor
        {
            get { return (Color)GetValue(SelectedColorProperty); }
            set { SetValue(SelectedColorProperty, value); }
        }


        public int CurrentMode
        {
            get { return (int)GetValue(CurrentModeProperty); }
            set { SetValue(CurrentModeProperty, value); }
        }


        /// <summary>
        /// Assumes d is a LightingModeView, which holds because the property is registered on this
        /// type.
        /// </summary>
        private static void OnSelectedColorChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            LightingModeView view = d as LightingModeView;
            view.CurrentBrush = new SolidColorBrush((Color)e.NewValue);

        }

        /// <summary>
        /// Mouse.OverrideCursor applies to the whole application, so leaving the button must set it
        /// back.
        /// </summary>
        private void ColorButton_MouseEnter(object sender, MouseEventArgs e)
        {
            Mouse.OverrideCursor = _colorCursor;
        }

        private void ColorButton_MouseLeave(object sender, MouseEventArgs e)
        {
            Mouse.OverrideCursor = Cursors.Arrow;
        }

        public SolidColorBrush CurrentBrush
        {
            get { return (SolidColorBrush)GetValue(CurrentBrushProperty); }
            set { SetValue(CurrentBrushProperty, value); }
        }

        #endregion


        /// <summary>
        /// InitializeComponent must run first because every later step reads named elements. The
        /// wheel is drawn once, at the brightness saved in the config.
        /// </summary>
        public LightingModeView()
        {
            InitializeComponent();
            // 加载保存的颜色配置
            _config = LightingModeConfig.Load(_colorFilePath);

            RenderColorPicker(_config.HSVBrightness);

            // The binding expression is fetched only after load, when it exists. Each resize of
            // BrightnessBar then forces the MultiBinding on BrightnessProgressValue's Margin to
            // recompute.
            this.Loaded += (s, e) =>
            {
                // 订阅BrightnessBar的SizeChanged事件
                var bindingExpression = BindingOperations.GetMultiBindingExpression(BrightnessProgressValue, MarginProperty);
                if (BrightnessBar != null)
                    BrightnessBar.SizeChanged += (_, _) => bindingExpression?.UpdateTarget();
            };

            // 获取系统信息
            var sysInfo = MainBoardSystemInfo.GetSystemInfo();
            MainBoardName.Text = sysInfo.HwProductName;

            // 订阅速度条的ValueChanged事件
            _speedBar = this.FindName("SpeedBar") as SpeedProgressBar;
            // Value changes are observed through the property descriptor, so both programmatic and
            // user changes reach the forwarding handlers.
            if (_speedBar != null)
            {
                System.ComponentModel.DependencyPropertyDescriptor.FromProperty(
                    SpeedProgressBar.ValueProperty,
                    typeof(SpeedProgressBar)).AddValueChanged(_speedBar, OnSpeedBarValueChanged);
            }

            // 订阅亮度条的ValueChanged事件
            _brightnessBar = this.FindName("BrightnessBar") as BrightnessProgressBar;
            if (_brightnessBar != null)
            {
                System.ComponentModel.DependencyPropertyDescriptor.FromProperty(
                    BrightnessProgressBar.ValueProperty, typeof(BrightnessProgressBar)).AddValueChanged(_brightnessBar, OnBrightnessBarValueChanged);
            }
        }

        /// <summary>
        /// Arrow keys are swallowed so the slider can't be stepped from the keyboard.
        /// </summary>
        private void Slider_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Left || e.Key == Key.Right || e.Key == Key.Up || e.Key == Key.Down)
            {
                e.Handled = true;
            }
        }

        private void OnBrightnessBarValueChanged(object? sender, EventArgs e)
        {
            if (sender is BrightnessProgressBar bar)
            {
                BrightnessValueChanged?.Invoke(bar.Value);
            }
        }

        private void OnSpeedBarValueChanged(object? sender, EventArgs e)
        {
            if (sender is SpeedProgressBar bar)
            {
                SpeedValueChanged?.Invoke(bar.Value);
            }
        }

        /// <summary>
        /// Returning UnsetValue from a coerce callback rejects the new value, so CurrentBrush keeps
        /// its previous brush when given null or another brush type.
        /// </summary>
        static object CurrentBrushCoerceValue(DependencyObject d, object baseValue)
        {
            if (baseValue == null)
            {
                return DependencyProperty.UnsetValue;
            }
            if (baseValue is not SolidColorBrush brush)
            {
                return DependencyProperty.UnsetValue;
            }
            return brush;
        }

        /// <summary>
        /// Brightness slider on a 0–100 scale. For a value of 75, the black mask over the wheel
        /// gets opacity 0.25 and the brush becomes 0.75 times CurHighestBrightnessColor.
        /// </summary>
        private void transparentSlideblock_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (_callbackOperation) return;

            //alpha
            ellipesMask.Opacity = 1 - (e.NewValue / 100);
            RenderBrush(e.NewValue / 100);

            // The slider's end color is the full-brightness color, and the saturation slider later
            // derives its colors from it.
            BrightnessRecordColor = transparentSlideblock.EndGradientColor;
            ColorPreview.Background = CurrentBrush;

            if (txtR != null)
                txtR.Text = CurrentBrush.Color.R.ToString();
            if (txtG != null)
                txtG.Text = CurrentBrush.Color.G.ToString();
            if (txtB != null)
                txtB.Text = CurrentBrush.Color.B.ToString();

            ColorChanged?.Invoke(CurrentBrush.Color);
        }



        /// <summary>
        /// Scales R, G and B linearly and keeps alpha; the int cast truncates. For example,
        /// (255,128,0) at 0.5 gives (127,64,0).
        /// </summary>
        void RenderBrush(double brightness)
        {
            RGBColor rgbColor = new RGBColor(CurHighestBrightnessColor.A,
                (int)(CurHighestBrightnessColor.R * brightness),
                (int)(CurHighestBrightnessColor.G * brightness),
                (int)(CurHighestBrightnessColor.B * brightness));
            CurrentBrush = rgbColor.SolidColorBrush;
        }

        /// <summary>
        /// _canExecute is false until CirThumb_ValueChanging first runs, so this slider does
        /// nothing before the thumb has been moved or a preset clicked.
        /// </summary>
        private void saturationSlideblock_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (!_canExecute || _callbackOperation) return;

            //modify saturation by curhighestcolor
            var hsv = new HSBColor(BrightnessRecordColor);
            hsv.S = e.NewValue / 100;
            transparentSlideblock.EndGradientColor = hsv.SolidColorBrush.Color;

            //calculate new Brush
            HSBColor hsvBrightness = new HSBColor(BrightnessRecordColor);
            hsvBrightness.S = e.NewValue / 100;
            // The brush uses the brightness currently shown by the mask, so changing saturation
            // does not change brightness.
            hsvBrightness.B = 1 - ellipesMask.Opacity;


            // Set last, just before CurrentBrush, so the change callback moves the thumb to match
            // the new saturation.
            _callbackOperation = true;
            CurrentBrush = hsvBrightness.SolidColorBrush;
            ColorPreview.Background = CurrentBrush;
            if (txtR != null)
                txtR.Text = CurrentBrush.Color.R.ToString();
            if (txtG != null)
                txtG.Text = CurrentBrush.Color.G.ToString();
            if (txtB != null)
                txtB.Text = CurrentBrush.Color.B.ToString();

            ColorChanged?.Invoke(CurrentBrush.Color);
        }

        /// <summary>
        /// Acts only when the saturation handler raised the flag. Other CurrentBrush changes leave
        /// the thumb and sliders where they are.
        /// </summary>
        private static void OnCurrentBrushChangedCallBack(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // called when drag thumb
            // or set brightness value
            // update thumbslider position
            if (_callbackOperation)
            {
                LightingModeView lightingModeView = d as LightingModeView;

                var brush = e.NewValue as SolidColorBrush;

                var newPoint = Utility.GetPointLocationBySolidColorBrush(brush, new Point(140, 140), 130);

                lightingModeView?.cirThumb.SetPosition(newPoint);


                //set saturation
                var hsb = new HSBColor(brush.Color);

                //set brightness
                lightingModeView.transparentSlideblock.EndGradientColor = brush.Color;
                // This assignment raises transparentSlideblock_ValueChanged. That handler exits
                // early because the flag is still set, so it doesn't recompute the brush from the
                // slider.
                lightingModeView.transparentSlideblock.Value = hsb.B * 100;
                lightingModeView.ellipesMask.Opacity = 1 - hsb.B;

                //set saturation
                hsb.S = 1;

                // Cleared only after the slider update so that the nested handler above stays
                // suppressed.
                _callbackOperation = false;

            }
        }

        #region color picker
        /// <summary>
        /// brightness is used as V for every pixel. Later brightness changes dim the wheel through
        /// ellipesMask opacity rather than redrawing it.
        /// </summary>
        private void RenderColorPicker(double brightness)
        {
            bitmap = new WriteableBitmap(this.radius * 2 + 20, this.radius * 2 + 20, 96, 96, PixelFormats.Pbgra32, null);

            Utility.DrawingAllPixel(bitmap, (x, y) =>
            {
                RGBColor rgb = new(255, 255, 255, 0);
                double angle = 0.0;
                // Offset from the wheel center at (radius+10, radius+10), the 10 px being the
                // bitmap margin.
                Vector vector = Point.Subtract(new Point(x, y), new Point(this.radius + 10, radius + 10));
                double theta = Math.Atan(vector.Y / vector.X) * 180 / Math.PI;

                // Hue runs clockwise from the top with screen y pointing down. Straight above is
                // 0, right is 90 (theta 0), below is 180 and left is 270. When X is 0 the division
                // gives infinity, so the Y tests choose the angle instead. The exact center pixel
                // returns a gray of 255*brightness.
                if (vector.X < 0) angle = 270 + theta;
                else if (vector.X > 0) angle = 90 + theta;
                else if (vector.Y < 0) angle = 0;
                else if (vector.Y > 0) angle = 180;
                else return new RGBColor(255, (int)(255 * brightness), (int)(255 * brightness), (int)(255 * brightness));

                //半径小于选泽器半径 否则就取外边的像素
                double S;
                // Pixels outside the circle are drawn at full saturation, so the wheel's edge
                // color extends to the corners of the bitmap.
                if (vector.Length >= this.radius) S = 1;
                else S = vector.Length / this.radius;

                var V = brightness;
                var hsv = new JALRELIX.V2.Common.HSBColor(angle, S, V, 1);

                return hsv.RgbColor;
            });

            img.Source = bitmap;
        }

        //根据得到的中心点位置 重新计算颜色 并渲染

        private void CirThumb_ValueChanging(Point obj)
        {

            //根据所选中点的坐标计算出颜色的RGB值

            double angle = 0.0;
            // Uses the same angle mapping as RenderColorPicker so the thumb position and the drawn
            // pixel agree.
            Vector vector = Point.Subtract(obj, new Point(this.radius + 10, radius + 10));
            double theta = Math.Atan(vector.Y / vector.X) * 180 / Math.PI;

            if (vector.X < 0) angle = 270 + theta;
            else if (vector.X > 0) angle = 90 + theta;
            else if (vector.Y < 0) angle = 0;
            else if (vector.Y > 0) angle = 180;

            // Saturation is the distance from the center over the radius. A point 65 px from the
            // center gives S = 0.5.
            double S = vector.Length / this.radius;
            double V = 1;

            HSBColor hsv = new HSBColor(angle, S, V, 1);

            // V is 1 here, so this is the full-brightness color. The brush below then takes the
            // mask's current brightness.
            CurHighestBrightnessColor = hsv.SolidColorBrush.Color;

            //渲染
            hsv.B = 1 - ellipesMask.Opacity;
            CurrentBrush = hsv.SolidColorBrush;
            transparentSlideblock.EndGradientColor = CurHighestBrightnessColor;
            BrightnessRecordColor = CurHighestBrightnessColor;

            ColorPreview.Background = CurrentBrush;

            if (txtR != null)
                txtR.Text = CurrentBrush.Color.R.ToString();
            if (txtG != null)
                txtG.Text = CurrentBrush.Color.G.ToString();
            if (txtB != null)
                txtB.Text = CurrentBrush.Color.B.ToString();

            // After these two lines _canExecute is true, which enables the saturation slider from
            // now on.
            _canExecute = false;

            _canExecute = true;


            hsv.S = 1;

            //推送颜色更改
            App.Current.Dispatcher.BeginInvoke(() =>
            {
                // Posted at Input priority, so it runs after this handler and its caller return
                // and reports whatever CurrentBrush holds at that moment. For a preset click that
                // is the preset brush assigned after this method.
                ColorChanged?.Invoke(CurrentBrush.Color);
            }, System.Windows.Threading.DispatcherPriority.Input);

            // 记录选择点位置
            _config.CirThumbPointX = obj.X;
            // The point is stored only in the in-memory config; writing it to disk happens only
            // through Save.
            _config.CirThumbPointY = obj.Y;
        }

        /// <summary>
        /// 带防抖的保存
        /// </summary>
        private void SaveConfigWithDebounce()
        {
            // A call made less than 500 ms after the last scheduled save is dropped, not queued.
            lock (_saveLock)
            {
                var now = DateTime.Now;
                if ((now - _lastSaveTime).TotalMilliseconds < 500)
                    return;
                // The file is written on a thread-pool thread. Failures only go to debug output
                // and the timestamp still advances.
                _ = Task.Run(() =>
                {
                    try
                    {
                        _config.Save(_colorFilePath);
                    }
                    catch (Exception ex)
                    {
                        // 记录保存错误，不影响用户操作
                        System.Diagnostics.Debug.WriteLine($"保存颜色配置失败: {ex.Message}");
                    }
                });
                _lastSaveTime = DateTime.Now;
            }
        }

        /// <summary>
        /// Rotates the hue by 180 with one wrap, so 270 becomes 90.
        /// </summary>
        private static SolidColorBrush CalculateComplementaryColor(SolidColorBrush brush)
        {
            HSBColor hsv = new HSBColor(brush.Color);

            double angle = hsv.H + 180;
            if (angle > 360) angle -= 360;

            hsv.H = angle;
            return hsv.SolidColorBrush;
        }
        /// <summary>
        /// Returns the hues shifted by plus and minus degree, each wrapped once. For H = 350 and
        /// degree 30, that gives 20 and 320.
        /// </summary>
        private static (SolidColorBrush, SolidColorBrush) CalculateColor(SolidColorBrush brush, int degree)
        {
            HSBColor hsv = new HSBColor(brush.Color);

            double angle = hsv.H + degree;
            if (angle > 360) angle -= 360;

            hsv.H = angle;

            HSBColor hsv2 = new HSBColor(brush.Color);
            double angle2 = hsv2.H - degree;
            if (angle2 < 0) angle2 += 360;

            hsv2.H = angle2;
            return (hsv.SolidColorBrush, hsv2.SolidColorBrush);
        }
        #endregion
        private void ColorPresetButton_Click(object sender, RoutedEventArgs e)
        {
            var btn = sender as Button;
            // The button's own background is the color source; other brush types are ignored.
            if (btn?.Background is not SolidColorBrush brush) return;
            var newPoint = Utility.GetPointLocationBySolidColorBrush(brush, new Point(140, 140), this.radius);
            // 计算颜色对应的最大亮度颜色，并同步渐变滑条
            UpdateBrightnessSliderGradient(brush.Color);
            // Runs the same path as dragging the thumb, which sets the slider colors and queues
            // ColorChanged. The exact preset brush is then assigned, so any rounding from the
            // point-to-color round trip is overwritten.
            CirThumb_ValueChanging(newPoint);
            cirThumb.SetPosition(newPoint);
            // 更新CurrentBrush
            CurrentBrush = brush;
            // 更新颜色预览
            if (ColorPreview != null)
                ColorPreview.Background = brush;
        }

        /// <summary>
        /// 更新RGB文本框
        /// </summary>
        /// <param name="r">红色值</param>
        /// <param name="g">绿色值</param>
        /// <param name="b">蓝色值</param>
        public void UpdateColorRGB(int r, int g, int b)
        {
            // Shows the given values, moves the thumb and resets the brightness gradient, but
            // raises no ColorChanged. The byte casts assume values of 0–255. Any exception is
            // swallowed.
            try
            {
                // 更新RGB文本框
                if (txtR != null)
                    txtR.Text = r.ToString();
                if (txtG != null)
                    txtG.Text = g.ToString();
                if (txtB != null)
                    txtB.Text = b.ToString();

                // 更新颜色预览
                Color color = Color.FromRgb((byte)r, (byte)g, (byte)b);
                SolidColorBrush newBrush = new SolidColorBrush(color);

                if (ColorPreview != null)
                    ColorPreview.Background = newBrush;

                // 计算对应的颜色选择器位置
                var newPoint = Utility.GetPointLocationBySolidColorBrush(newBrush, new Point(140, 140), radius);
                if (cirThumb != null)
                    cirThumb.SetPosition(newPoint);

                // 更新亮度滑条的渐变区间
                UpdateBrightnessSliderGradient(color);



                // 更新当前画刷
                CurrentBrush = newBrush;
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// 更新亮度滑条的渐变区间
        /// </summary>
        /// <param name="baseColor">基础颜色</param>
        private void UpdateBrightnessSliderGradient(Color baseColor)
        {
            // Keeps hue and saturation but raises brightness to full, so the slider's range ends
            // at the brightest version of the color. The given color itself becomes CurrentBrush.
            try
            {
                // 基于当前颜色计算最大亮度的颜色
                HSBColor hsb = new HSBColor(baseColor);
                hsb.B = 1.0; // 设置为最大亮度
                Color maxBrightnessColor = hsb.SolidColorBrush.Color;
                CurHighestBrightnessColor = maxBrightnessColor;

                // 更新亮度滑条的渐变区间
                if (transparentSlideblock != null)
                {
                    transparentSlideblock.EndGradientColor = maxBrightnessColor;
                    BrightnessRecordColor = maxBrightnessColor;
                }

                // 将颜色同步到CurrentBrush
                CurrentBrush = new SolidColorBrush(baseColor);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// 更新颜色HSV值
        /// </summary>
        /// <param name="brightness">亮度值</param>
        public void UpdateColorHSV(double brightness)
        {
            // Setting the value fires OnBrightnessBarValueChanged through the descriptor hook,
            // which raises BrightnessValueChanged.
            try
            {
                // 更新亮度控制条
                if (_brightnessBar != null)
                    _brightnessBar.Value = brightness;
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// 更新颜色选择器位置
        /// </summary>
        /// <param name="x">X坐标</param>
        /// <param name="y">Y坐标</param>
        public void UpdateColorPickerPosition(double x, double y)
        {
            // Moves only the thumb. The color, text boxes and sliders are not recomputed here.
            try
            {
                if (cirThumb != null)
                {
                    // 更新颜色选择器位置
                    Point newPoint = new Point(x, y);
                    cirThumb.SetPosition(newPoint);

                    LightAdjustmentViewModel? viewModel = this.DataContext as LightAdjustmentViewModel;
                    if (viewModel != null)
                    {
                        _ = viewModel.IsLoadingColorConfiguration;
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// 获取当前颜色选择器的值
        /// </summary>
        /// <returns>颜色值和位置信息</returns>
        public (int red, int green, int blue, double hsvBrightness, double selectorX, double selectorY) GetCurrentColorValues()
        {
            // Values that can't be read fall back to white: 255 for R, G and B, 100 for brightness
            // and the wheel center (140,140). An exception returns all of these defaults.
            try
            {
                // 获取RGB值
                int red = 255;
                int green = 255;
                int blue = 255;
                if (txtR != null && int.TryParse(txtR.Text, out int r))
                    red = r;
                if (txtG != null && int.TryParse(txtG.Text, out int g))
                    green = g;
                if (txtB != null && int.TryParse(txtB.Text, out int b))
                    blue = b;

                // 获取HSV亮度值
                double brightness = 100.0;
                if (_brightnessBar != null)
                    brightness = _brightnessBar.Value;

                // 获取颜色选择器位置
                double selectorX = 140;
                double selectorY = 140;
                // Left and Top are the thumb's top-left corner, so adding its radius gives the
                // selected point in wheel coordinates.
                if (cirThumb != null)
                {
                    // 计算中心点位置：手柄位置 + 半径
                    selectorX = cirThumb.Left + cirThumb.CirThumbRadius;
                    selectorY = cirThumb.Top + cirThumb.CirThumbRadius;
                }

                return (red, green, blue, brightness, selectorX, selectorY);
            }
            catch (Exception)
            {
                // 返回默认值
                return (255, 255, 255, 100.0, 140, 140);
            }
        }
    }
}
