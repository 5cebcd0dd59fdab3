/*
 * Draws a pie-slice indicator. Value is clamped to the range 0 to 1 and turned into a path
 * geometry that starts at the centre, rises to twelve o'clock and sweeps clockwise by 360 × Value
 * degrees. The brush dependency properties copy each new value straight into named XAML elements,
 * while HoleBrush is a set-only pass-through to the hole element. The slice is rebuilt on every
 * Value change, on load and on resize, because its coordinates come from the actual rendered size.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using NLog;

namespace Evvefen.Strip.Controls
{
    /// <summary>
    /// Interaction logic for PieControl.xaml
    /// </summary>
    public partial class PieControl : UserControl
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Registered under the name BgBrush, so XAML and bindings use that name; the change
        /// callback copies the brush onto bgCircle.
        /// </summary>
        public static readonly DependencyProperty BackgroundBrushProperty = DependencyProperty.Register(nameof(BgBrush), typeof(Brush), typeof(PieControl), new FrameworkPropertyMetadata(OnBackgroundBrushChanged));
        public static readonly DependencyProperty ForegroundBrushProperty = DependencyProperty.Register(nameof(ForegroundBrush), typeof(Brush), typeof(PieControl), new FrameworkPropertyMetadata(OnForegroundBrushChanged));

        /// <summary>
        /// Fraction of the circle to fill, from 0 to 1; it starts at 0.1 until Value is set.
        /// </summary>
        private float val;
        public PieControl()
        {
            InitializeComponent();
            val = 0.1f;
        }

        public Brush BgBrush
        {
            get => (Brush)GetValue(BackgroundBrushProperty);
            set => SetValue(BackgroundBrushProperty, value);
        }

        public Brush HoleBrush
        {
            set => hole.Fill = value;
        }

        private static void OnBackgroundBrushChanged(DependencyObject dependencyObject, DependencyPropertyChangedEventArgs e)
        {
            var pc = dependencyObject as PieControl;
            if (pc != null)
                pc.bgCircle.Fill = (Brush)e.NewValue;
        }

        private static void OnForegroundBrushChanged(DependencyObject dependencyObject, DependencyPropertyChangedEventArgs e)
        {
            var pc = dependencyObject as PieControl;
            if (pc != null)
            {
                pc.path.Fill = (Brush)e.NewValue;
                pc.path.Stroke = (Brush)e.NewValue;
            }
        }

        public Brush ForegroundBrush
        {
            get => (Brush)GetValue(ForegroundBrushProperty);
            set => SetValue(ForegroundBrushProperty, value);
        }

        public float Value
        {
            get => val;
            set
            {
                // Out-of-range input is clamped: 1.3 draws a full circle and -0.2 draws nothing.
                switch (value)
                {
                    case > 1:
                        value = 1;
                        break;
                    case < 0:
                        value = 0;
                        break;
                }

                val = value;
                DrawPie(val);
            }
        }

        private void DrawPie(float value)
        {
            // Data is cleared first, so the early return for zero leaves the path empty instead of
            // showing the previous slice.
            path.SetValue(System.Windows.Shapes.Path.DataProperty, null);
            var geometry = new PathGeometry();
            var figure = new PathFigure();

            if (value.CompareTo(0F) == 0)
                return;

            var actualHeight = ActualHeight;
            var actualWidth = ActualWidth;
            // The radius and centre come from the height alone; the resize handler sets Height to
            // Width to keep the control square.
            var radius = actualHeight / 2;
            // Screen y grows downward, so angles run clockwise from three o'clock, and subtracting
            // 90 starts the sweep at twelve. For example, 0.3 gives 18 degrees, a point just below
            // three o'clock.
            var angle = 360F * value - 90;
            var cx = radius;
            var cy = radius;

            if (value.CompareTo(1F) == 0)
            {
                // At value 1 the end angle becomes 271 instead of 270, putting the end point just
                // clockwise of twelve o'clock.
                angle++;
            }

            var newx = cx + radius * Math.Cos(angle * Math.PI / 180);
            var newy = cy + radius * Math.Sin(angle * Math.PI / 180);

            figure.StartPoint = new Point(radius, radius);

            LineSegment segment = new LineSegment(new Point(radius, 0), true);
            figure.Segments.Add(segment);

            // Each quarter already passed gets its own arc to three, six or nine o'clock, which
            // keeps every ArcSegment under 180 degrees so the default small-arc setting traces the
            // right curve. For example, 0.6 adds arcs to three and six o'clock, then a last arc to
            // the point at 126 degrees.
            if (value > .25)
            {
                var segment2 = new ArcSegment
                {
                    Point = new Point(actualWidth, radius),
                    SweepDirection = SweepDirection.Clockwise,
                    IsStroked = true,
                    Size = new Size(radius, radius)
                };
                figure.Segments.Add(segment2);
            }

            if (value > .5)
            {
                var segment2 = new ArcSegment
                {
                    Point = new Point(radius, actualHeight),
                    SweepDirection = SweepDirection.Clockwise,
                    IsStroked = true,
                    Size = new Size(radius, radius)
                };
                figure.Segments.Add(segment2);
            }

            if (value > .75)
            {
                var segment2 = new ArcSegment
                {
                    Point = new Point(0, radius),
                    SweepDirection = SweepDirection.Clockwise,
                    IsStroked = true,
                    Size = new Size(radius, radius)
                };
                figure.Segments.Add(segment2);
            }

            var lastSegment = new ArcSegment
            {
                Point = new Point(newx, newy),
                SweepDirection = SweepDirection.Clockwise,
                IsStroked = true,
                Size = new Size(radius, radius)
            };
            figure.Segments.Add(lastSegment);

            // Returning to the centre closes the figure into a filled wedge.
            LineSegment segment3 = new LineSegment(new Point(radius, radius), true);
            figure.Segments.Add(segment3);

            geometry.Figures.Add(figure);

            path.SetValue(System.Windows.Shapes.Path.DataProperty, geometry);
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // The drawing waits for load because ActualHeight is 0 before layout has run.
            DrawPie(val);
        }

        private void UserControl_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Height follows Width so the pie stays circular, and the slice is then redrawn at the
            // new size.
            Height = Width;
            DrawPie(val);
        }
    }
}
