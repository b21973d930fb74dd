/*
 * A WPF control laid over a colour wheel that draws a ring cursor and moves it to the mouse while
 * the left button is held, raising ValueChanging with the new centre. A press captures the mouse,
 * so drags that leave the control still reach OnMouseMove until the button is released. MoveTo
 * clamps the point to the wheel circle and passes it to SetPosition. SetPosition stores the ring's
 * top-left corner in Left/Top and repaints.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace JALRELIX.V2.Common
{
    /// <summary>
    /// 色盘上的圆形游标，铺满色盘所在区域，拖动时报告圆心坐标
    /// </summary>
    public class CirThumb : Control
    {
        // 色盘位图四周留 10 像素边（radius * 2 + 20）
        private const double WheelMargin = 10;
        /// <summary>
        /// Set by the first SetPosition call. From then on, resizes no longer move the cursor back
        /// to the centre.
        /// </summary>
        private bool _positioned;

        /// <summary>
        /// 拖动游标时触发，参数为圆心坐标
        /// </summary>
        public event Action<Point> ValueChanging;

        public double CirThumbRadius { get; set; } = 8;

        /// <summary>
        /// 游标左上角坐标（圆心 = Left + CirThumbRadius）
        /// </summary>
        public double Left { get; private set; }

        public double Top { get; private set; }

        public void SetPosition(Point center)
        {
            _positioned = true;
            Place(center);
        }

        protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
        {
            base.OnRenderSizeChanged(sizeInfo);
            // 未设置过位置时停在中心（白色）
            if (!_positioned)
            {
                Place(new Point(ActualWidth / 2, ActualHeight / 2));
            }
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            // 透明底色使整个区域都能接收鼠标
            drawingContext.DrawRectangle(Brushes.Transparent, null, new Rect(RenderSize));
            Point center = new Point(Left + CirThumbRadius, Top + CirThumbRadius);
            // The white 1.5-pixel ring is drawn over the 3-pixel black one, so a black edge shows
            // on each side of the white line.
            drawingContext.DrawEllipse(null, new Pen(Brushes.Black, 3), center, CirThumbRadius, CirThumbRadius);
            drawingContext.DrawEllipse(null, new Pen(Brushes.White, 1.5), center, CirThumbRadius, CirThumbRadius);
        }

        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);
            CaptureMouse();
            MoveTo(e.GetPosition(this));
            e.Handled = true;
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (IsMouseCaptured)
            {
                MoveTo(e.GetPosition(this));
            }
        }

        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonUp(e);
            ReleaseMouseCapture();
        }

        /// <summary>
        /// 把游标移到鼠标处（限制在色盘圆内）并通知
        /// </summary>
        private void MoveTo(Point point)
        {
            Point wheelCenter = new Point(ActualWidth / 2, ActualHeight / 2);
            // The wheel radius is half the shorter side minus the margin. For example, a 200×180
            // control gives 90 − 10 = 80.
            double wheelRadius = Math.Min(ActualWidth, ActualHeight) / 2 - WheelMargin;
            Vector offset = point - wheelCenter;
            // A point farther out is scaled back along the same direction onto the rim. When the
            // shorter side is 20 pixels or less, the radius is not positive and the point is left
            // unclamped.
            if (offset.Length > wheelRadius && wheelRadius > 0)
            {
                offset *= wheelRadius / offset.Length;
                point = wheelCenter + offset;
            }

            SetPosition(point);
            ValueChanging?.Invoke(point);
        }

        private void Place(Point center)
        {
            Left = center.X - CirThumbRadius;
            Top = center.Y - CirThumbRadius;
            InvalidateVisual();
        }
    }
}
