/*
 * Declares the settings of a speed slider control as dependency properties, with range 1 to 10,
 * starting value 5, tick step 1 and snapping on by default. Value binds two-way by default, so a
 * binding in markup pushes user changes back to its source without naming the mode.
 * SetValue(double) writes Value from any thread, either directly on the control's own thread or
 * otherwise through a queued dispatcher call.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using JALRELIX.V2.Common;

namespace JALRELIX.V2.Views.LightAdjustment
{
    /// <summary>
    /// SpeedProgressBar.xaml 的交互逻辑
    /// </summary>
    public partial class SpeedProgressBar
    {
        public static readonly DependencyProperty MinimumProperty =
           DependencyProperty.Register("Minimum",
                                               typeof(double),
                                               typeof(SpeedProgressBar),
                                               new PropertyMetadata(1.0));
        public static readonly DependencyProperty MaximumProperty =
           DependencyProperty.Register("Maximum",
                                               typeof(double),
                                               typeof(SpeedProgressBar),
                                               new PropertyMetadata(10.0));
        /// <summary>
        /// The metadata has no coerce or validate callback, so Value itself accepts numbers outside
        /// Minimum and Maximum.
        /// </summary>
        public static readonly DependencyProperty ValueProperty =
         DependencyProperty.Register("Value",
                                             typeof(double),
                                             typeof(SpeedProgressBar),
                                             new FrameworkPropertyMetadata(5.0, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));
        public static readonly DependencyProperty IsSnapToTickEnabledProperty =
        DependencyProperty.Register("IsSnapToTickEnabled",
                                            typeof(bool),
                                            typeof(SpeedProgressBar),
                                            new PropertyMetadata(true));
        public static readonly DependencyProperty TickFrequencyProperty =
           DependencyProperty.Register("TickFrequency",
                                               typeof(double),
                                               typeof(SpeedProgressBar),
                                               new PropertyMetadata(1.0));
        public double Minimum
        {
            get { return (double)GetValue(MinimumProperty); }
            set { SetValue(MinimumProperty, value); }
        }
        public double Maximum
        {
            get { return (double)GetValue(MaximumProperty); }
            set { SetValue(MaximumProperty, value); }
        }
        public double Value
        {
            get { return (double)GetValue(ValueProperty); }
            set { SetValue(ValueProperty, value); }
        }
        public bool IsSnapToTickEnabled
        {
            get { return (bool)GetValue(IsSnapToTickEnabledProperty); }
            set { SetValue(IsSnapToTickEnabledProperty, value); }
        }
        public double TickFrequency
        {
            get { return (double)GetValue(TickFrequencyProperty); }
            set { SetValue(TickFrequencyProperty, value); }
        }
        public SpeedProgressBar()
        {
            InitializeComponent();
        }
        /// <summary>
        /// This overload takes one double, so it sits beside, rather than replaces,
        /// DependencyObject.SetValue(DependencyProperty, object), which the wrappers above call.
        /// </summary>
        public void SetValue(double value)
        {
            // 避免回发循环，增强为直接赋值在UI线程安全
            if (Dispatcher.CheckAccess())
            {
                // On the owning thread the write is immediate, so bindings and change
                // notifications see it before this method returns.
                Value = value;
            }
            else
            {
                // From another thread the write is queued at Render priority and this call returns
                // first, so reading Value right after it still gives the old number. The lambda
                // captures the argument, so the queued write uses it.
                Dispatcher.BeginInvoke(new Action(() => Value = value), DispatcherPriority.Render);
            }
        }
    }
}
