/*
 * Draws a ring-shaped progress indicator. Whenever Percentage or the control size changes, an arc
 * starting at 3 o'clock is rebuilt clockwise over the matching share of 360 degrees and assigned
 * to ProgressPath. The label shows DisplayText or, when that is empty, the raw percentage.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace JALRELIX.V2.Views
{
    public partial class CircularProgressBar : UserControl
    {
        public static readonly DependencyProperty PercentageProperty =
            DependencyProperty.Register("Percentage", typeof(double), typeof(CircularProgressBar),
                new PropertyMetadata(0.0, OnPercentageChanged));

        public double Percentage
        {
            get { return (double)GetValue(PercentageProperty); }
            set { SetValue(PercentageProperty, value); }
        }

        public static readonly DependencyProperty DisplayTextProperty =
            DependencyProperty.Register("DisplayText", typeof(string), typeof(CircularProgressBar),
                new PropertyMetadata(null, OnDisplayTextChanged));

        public string DisplayText
        {
            get { return (string)GetValue(DisplayTextProperty); }
            set { SetValue(DisplayTextProperty, value); }
        }

        public CircularProgressBar()
        {
            InitializeComponent();
            // The arc depends on ActualWidth and ActualHeight, so it is rebuilt after every
            // resize, including the first layout.
            SizeChanged += (s, e) => UpdateProgress();
        }

        private static void OnPercentageChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((CircularProgressBar)d).UpdateProgress();
        }

        private static void OnDisplayTextChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((CircularProgressBar)d).UpdateText();
        }

        private Point CenterPoint => new Point()
        {
            X = ActualWidth / 2,
            Y = ActualHeight / 2
        };

        /// <summary>
        /// Half the smaller side minus padding; a 100 by 80 control gives 80 / 2 - 5 = 35.
        /// </summary>
        private double Radius =>
    Math.Min(ActualWidth, ActualHeight) / 2 - 5; // 5像素内边距
        private void UpdateProgress()
        {
            // Before layout the size is zero, so nothing is drawn until SizeChanged calls back in.
            if (ActualWidth <= 0 || ActualHeight <= 0) return;

            var geometry = new PathGeometry();
            var figure = new PathFigure();

            // 设置起始点（3点钟方向）
            double startAngle = 0; // 从3点钟方向开始
            double x = CenterPoint.X + Radius * Math.Cos(startAngle * Math.PI / 180);
            double y = CenterPoint.Y + Radius * Math.Sin(startAngle * Math.PI / 180);
            figure.StartPoint = new Point(x, y);
            figure.IsClosed = false;

            // 计算结束角度
            double sweepAngle;
            // An arc whose end point equals its start point draws nothing, so values at or near
            // 100 stop just short of a full circle.
            if (Percentage >= 99.9) // 容错处理接近100%的情况
            {
                sweepAngle = 359.99; // 保持开放路径
            }
            else
            {
                // Values are clamped to 0..100. For example, 25 gives a 90 degree sweep that ends
                // straight below the center, since WPF's y axis points down and increasing angles
                // therefore run clockwise.
                sweepAngle = 360 * Math.Min(100, Math.Max(0, Percentage)) / 100;
            }

            double endAngle = startAngle + sweepAngle;
            if (endAngle >= 360)
            {
                endAngle = 359.99;
            }

            x = CenterPoint.X + Radius * Math.Cos(endAngle * Math.PI / 180);
            y = CenterPoint.Y + Radius * Math.Sin(endAngle * Math.PI / 180);

            // IsLargeArc picks the longer of the two possible arcs between start and end; without
            // it, 75% (270 degrees) would render as a 90 degree arc.
            var arc = new ArcSegment
            {
                Point = new Point(x, y),
                Size = new Size(Radius, Radius),
                SweepDirection = SweepDirection.Clockwise, // 强制顺时针
                IsLargeArc = sweepAngle > 180
            };

            figure.Segments.Add(arc);
            geometry.Figures.Add(figure);
            ProgressPath.Data = geometry;

            UpdateText();
        }

        private void UpdateText()
        {
            if (!string.IsNullOrEmpty(DisplayText))
            {
                PercentageText.Text = DisplayText;
            }
            else
            {
                // Prints the double unformatted, so 42.5 shows as '42.5%'.
                PercentageText.Text = $"{Percentage}%";
            }
        }
    }
}
