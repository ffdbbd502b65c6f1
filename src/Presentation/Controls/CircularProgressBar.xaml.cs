/*
 * Draws a percentage as a clockwise arc that starts at the top of a circle, with a blurred copy
 * drawn beneath it as a glow. Progress is converted to a sweep angle in _angle. A change to Radius
 * or Progress calls CalculateArc, which recomputes the end point, path sizes and large-arc flag for
 * both the sharp path and the glow path. StrokeThickness only adjusts the background ellipse's
 * margin.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Updater.Presentation.Controls
{
    public partial class CircularProgressBar : UserControl
    {
        public static readonly DependencyProperty RadiusProperty = DependencyProperty.Register(
            "Radius", typeof(int),
            typeof(CircularProgressBar), new PropertyMetadata(25, OnRadiusChanged));

        public static readonly DependencyProperty ProgressColorProperty = DependencyProperty.Register(
            "ProgressColor", typeof(Brush),
            typeof(CircularProgressBar), new PropertyMetadata(new SolidColorBrush(Colors.Red)));

        public static readonly DependencyProperty BackgroundBrushProperty =
            DependencyProperty.Register("BackgroundBrush",
                typeof(Brush), typeof(CircularProgressBar));

        public static readonly DependencyProperty StrokeThicknessProperty = DependencyProperty.Register(
            "StrokeThickness", typeof(int),
            typeof(CircularProgressBar), new PropertyMetadata(5, OnStrokeThicknessChanged));

        /// <summary>
        /// Progress is a percentage, and its callback converts it to degrees and redraws; the
        /// default is 65.
        /// </summary>
        public static readonly DependencyProperty ProgressProperty = DependencyProperty.Register(
            "Progress", typeof(double),
            typeof(CircularProgressBar), new PropertyMetadata(65.0, OnProgressChanged));

        public int Radius
        {
            get => (int) GetValue(RadiusProperty);
            set => SetValue(RadiusProperty, value);
        }

        public Brush ProgressColor
        {
            get => (Brush) GetValue(ProgressColorProperty);
            set => SetValue(ProgressColorProperty, value);
        }

        public Brush BackgroundBrush
        {
            get => (Brush) GetValue(BackgroundBrushProperty);
            set => SetValue(BackgroundBrushProperty, value);
        }

        public int StrokeThickness
        {
            get => (int) GetValue(StrokeThicknessProperty);
            set => SetValue(StrokeThicknessProperty, value);
        }

        public double Progress
        {
            get => (double) GetValue(ProgressProperty);
            set => SetValue(ProgressProperty, value);
        }

        public CircularProgressBar()
        {
            InitializeComponent();
            // The constructor only computes the angle from the default value; the geometry is
            // first built when Progress or Radius changes.
            _angle = Progress * 360 / 100;
        }

        private static void OnStrokeThicknessChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args)
        {
            (sender as CircularProgressBar).background.Margin = new Thickness((int) args.NewValue / 2.0);
        }

        private static void OnProgressChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args)
        {
            (sender as CircularProgressBar)._angle = (sender as CircularProgressBar).Progress * 360 / 100;
            (sender as CircularProgressBar).CalculateArc();
        }

        private static void OnRadiusChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args)
        {
            (sender as CircularProgressBar).CalculateArc();
        }

        public void CalculateArc()
        {
            // 0 point start
            Point pointStart = new Point(Radius, 0);

            //0 point end O(x,y)
            Point pointEnd = ToCartesianCoordinate(_angle, Radius);
            // ToCartesianCoordinate measures from a centre at the origin, and adding Radius moves
            // the point into the path's box. With Radius 50 at 90 degrees, (50, 0) becomes (100,
            // 50), the right edge.
            pointEnd.X += Radius;
            pointEnd.Y += Radius;

            pathRoot.Width = (Radius * 2) + StrokeThickness;
            pathRoot.Height = (Radius * 2) + StrokeThickness;
            pathRoot.Margin = new Thickness(StrokeThickness, StrokeThickness, 0, 0);

            pathRootGlow.Width = (Radius * 2) + StrokeThickness;
            pathRootGlow.Height = (Radius * 2) + StrokeThickness;
            pathRootGlow.Margin = new Thickness(StrokeThickness, StrokeThickness, 0, 0);

            // Two end points allow both a short arc and a long arc. Above 180 degrees the long arc
            // is needed, as with the default 65 percent (234 degrees).
            bool largeArc = _angle > 180.0;
            Size outerArc = new Size(Radius, Radius);

            pathFigure.StartPoint = pointStart;
            pathFigureGlow.StartPoint = pointStart;

            // At 0 or 100 percent the end point meets the start, and an arc between equal points
            // draws nothing, so the end is nudged by 0.01. Rounding catches 100 percent, where cos
            // of 270 degrees gives a tiny nonzero value instead of exactly 0.
            if (pointStart.X == Math.Round(pointEnd.X) && pointStart.Y == Math.Round(pointEnd.Y))
            {
                pointEnd.X -= 0.01;
            }

            arcSegment.Point = pointEnd;
            arcSegment.Size = outerArc;
            arcSegment.IsLargeArc = largeArc;

            arcSegmentGlow.Point = pointEnd;
            arcSegmentGlow.Size = outerArc;
            arcSegmentGlow.IsLargeArc = largeArc;
        }

        private Point ToCartesianCoordinate(double angle, double radius)
        {
            // Subtracting 90 degrees puts 0 at the top, and because screen y grows downward,
            // larger angles then move clockwise.
            var angleRad = (Math.PI / 180.0) * (angle - 90);
            var x = radius * Math.Cos(angleRad);
            var y = radius * Math.Sin(angleRad);
            return new Point(x, y);
        }

        /// <summary>
        /// Sweep in degrees measured from the top: 0 to 360 for 0 to 100 percent.
        /// </summary>
        private double _angle;
    }
}
