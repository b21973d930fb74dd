/*
 * A Slider fixed to the range 0 to 100 that starts full and jumps straight to the clicked point.
 * Its SetValue may be called from any thread.
 */
using System;
using System.Windows.Controls;
using System.Windows.Threading;

namespace JALRELIX.V2.Views.LightAdjustment
{
    /// <summary>
    /// 亮度条，Value 为百分比 0~100
    /// </summary>
    public class BrightnessProgressBar : Slider
    {
        public BrightnessProgressBar()
        {
            Minimum = 0;
            Maximum = 100;
            Value = 100;
            IsMoveToPointEnabled = true;
        }

        public void SetValue(double value)
        {
            // 与 SpeedProgressBar.SetValue 相同：非 UI 线程时转到 UI 线程赋值
            if (Dispatcher.CheckAccess())
            {
                Value = value;
            }
            else
            {
                // BeginInvoke queues the assignment at Render priority and does not wait, so Value
                // is still unchanged when this call returns.
                Dispatcher.BeginInvoke(new Action(() => Value = value), DispatcherPriority.Render);
            }
        }
    }
}
