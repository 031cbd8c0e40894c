/*
 * Redraws two header shapes whenever the canvas is resized, building them from the new width and
 * height. Path1 covers the whole canvas: a flat top, a Bezier slope down to the bottom-right
 * corner, a bottom edge back to the left, and a rounded bottom-left corner. Path2 covers the right
 * 70 percent: a Bezier rises from its bottom-left to the top, and it has a similar slope on its
 * right.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace ValvaNix.Controls
{
    public partial class TitleControl : UserControl
    {
        public TitleControl()
        {
            InitializeComponent();
        }

        private void Canvas_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            Path1.Width = e.NewSize.Width;
            Path1.Height = e.NewSize.Height;

            // The top edge stops a fixed 68 pixels short of the right edge whatever the width, so
            // the sloped end keeps the same horizontal size as the canvas grows.
            LineSegment lineSegment1 = new LineSegment { Point = new System.Windows.Point(e.NewSize.Width - 68, 0) };
            BezierSegment bezierSegment = new BezierSegment
            {
                Point1 = new System.Windows.Point(e.NewSize.Width - 42, e.NewSize.Height * 0.1),
                Point2 = new System.Windows.Point(e.NewSize.Width - 26, e.NewSize.Height * 0.9),
                Point3 = new System.Windows.Point(e.NewSize.Width, e.NewSize.Height)
            };
            LineSegment lineSegment2 = new LineSegment { Point = new System.Windows.Point(5, e.NewSize.Height) };
            // Rounds the bottom-left corner with radius 5 and ends 5 pixels above the bottom on
            // the left edge. The next line then returns to the origin, which closes the outline.
            ArcSegment arcSegment = new ArcSegment
            {
                Size = new Size(5, 5),
                RotationAngle = Math.PI / 2,
                IsLargeArc = false,
                SweepDirection = SweepDirection.Clockwise,
                Point = new System.Windows.Point(0, e.NewSize.Height - 5)
            };
            LineSegment lineSegment3 = new LineSegment { Point = new System.Windows.Point(0, 0) };
            PathFigure pathFigure = new PathFigure
            {
                StartPoint = new System.Windows.Point(0, 0)
            };
            pathFigure.Segments.Add(lineSegment1);
            pathFigure.Segments.Add(bezierSegment);
            pathFigure.Segments.Add(lineSegment2);
            pathFigure.Segments.Add(arcSegment);
            pathFigure.Segments.Add(lineSegment3);

            PathGeometry pathGeometry = new PathGeometry();
            pathGeometry.Figures.Add(pathFigure);
            Path1.Data = pathGeometry;


            Path2.Width = e.NewSize.Width * 0.7;
            Path2.Height = e.NewSize.Height;
            // Right-aligns Path2 inside the canvas. For example, a 400-wide canvas gives Path2 a
            // width of 280 and a left offset of 120.
            Canvas.SetLeft(Path2, e.NewSize.Width - Path2.Width);

            // The control points are fractions of Path2's width, so this rising curve scales with
            // it. For a width of 280, the curve reaches the top edge at x ≈ 176.
            BezierSegment bezierSegment1 = new BezierSegment
            {
                Point1 = new System.Windows.Point(Path2.Width * 0.2143, Path2.Height),
                Point2 = new System.Windows.Point(Path2.Width * 0.4286, e.NewSize.Height * 0.825),
                Point3 = new System.Windows.Point(Path2.Width * 0.6286, 0)
            };
            LineSegment lineSegment4 = new LineSegment { Point = new System.Windows.Point(Path2.Width - 68, 0) };
            // Matches Path1's right-hand slope, except that the second control point sits 29
            // pixels from the edge instead of 26.
            BezierSegment bezierSegment2 = new BezierSegment
            {
                Point1 = new System.Windows.Point(Path2.Width - 42, e.NewSize.Height * 0.1),
                Point2 = new System.Windows.Point(Path2.Width - 29, e.NewSize.Height * 0.9),
                Point3 = new System.Windows.Point(Path2.Width, e.NewSize.Height)
            };
            // Returns along the bottom edge to the starting corner, which closes Path2's outline.
            LineSegment lineSegment5 = new LineSegment { Point = new System.Windows.Point(0, e.NewSize.Height) };
            PathFigure pathFigure1 = new PathFigure
            {
                StartPoint = new System.Windows.Point(0, e.NewSize.Height)
            };
            pathFigure1.Segments.Add(bezierSegment1);
            pathFigure1.Segments.Add(lineSegment4);
            pathFigure1.Segments.Add(bezierSegment2);
            pathFigure1.Segments.Add(lineSegment5);

            PathGeometry pathGeometry1 = new PathGeometry();
            pathGeometry1.Figures.Add(pathFigure1);
            Path2.Data = pathGeometry1;
        }
    }
}
