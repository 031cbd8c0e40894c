/*
 * Draws a ring-shaped progress indicator by rebuilding ArcPath's geometry each time Value is set.
 * Value is clamped to 0..100. Zero clears the shape and 100 draws a full ring. Values in between
 * build one closed figure: an outer arc, a small end cap, an inner arc back to the start, and a
 * second cap. All coordinates assume a 200x200 box centred at (100,100), with an outer radius of
 * 100 and an inner radius of 80.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace ValvaNix.Controls
{
    public partial class ProgressBarControl : UserControl
    {
        /// <summary>
        /// Angles are in radians, measured from the positive x axis with y up. The start is π/2,
        /// the top of the ring, and each percent adds -π/50, so 100 percent is a full clockwise
        /// turn of -2π.
        /// </summary>
        const double _startAngle = Math.PI / 2;
        const double _stepAngle = -(Math.PI / 50.0);

        public ProgressBarControl()
        {
            InitializeComponent();
        }

        private double _value;
        public double Value
        {
            get
            {
                return _value;
            }
            set
            {
                if (value <= 0)
                {
                    _value = 0;
                    ArcPath.Data = Geometry.Empty;
                    return;
                }

                // A single arc cannot draw a full circle because its start and end points
                // coincide. So 100 uses two concentric ellipses, and the EvenOdd rule leaves the
                // space between radius 80 and 100 filled.
                if (value >= 100)
                {
                    _value = 100;
                    EllipseGeometry ellipseGeometry1 = new EllipseGeometry();
                    ellipseGeometry1.Center = new System.Windows.Point(100, 100);
                    ellipseGeometry1.RadiusX = 100;
                    ellipseGeometry1.RadiusY = 100;

                    EllipseGeometry ellipseGeometry2 = new EllipseGeometry();
                    ellipseGeometry2.Center = new System.Windows.Point(100, 100);
                    ellipseGeometry2.RadiusX = 80;
                    ellipseGeometry2.RadiusY = 80;

                    GeometryGroup geometryGroup = new GeometryGroup();
                    geometryGroup.FillRule = FillRule.EvenOdd;
                    geometryGroup.Children.Add(ellipseGeometry1);
                    geometryGroup.Children.Add(ellipseGeometry2);

                    ArcPath.Data = geometryGroup;
                    return;
                }

                _value = value;
                // PathFigure 的起点，也就是0。
                double end_angle = _startAngle + _stepAngle * _value;
                ArcSegment outerArc = new ArcSegment
                {
                    Size = new Size(100, 100),
                    RotationAngle = _stepAngle * _value,
                    IsLargeArc = IsLargeArc(),
                    SweepDirection = SweepDirection.Clockwise,
                    Point = new System.Windows.Point(Math.Cos(end_angle) * 100 + 100, 100 - Math.Sin(end_angle) * 100)
                };

                // This cap joins the outer end point to the inner one at the same angle. Those
                // points are 20 apart, so the radius-10 arc is a half circle that rounds the
                // leading end.
                ArcSegment arc23 = new ArcSegment
                {
                    Size = new Size(10, 10),
                    RotationAngle = Math.PI,
                    IsLargeArc = true,
                    SweepDirection = SweepDirection.Clockwise,
                    Point = new System.Windows.Point(Math.Cos(end_angle) * 80 + 100, 100 - Math.Sin(end_angle) * 80)
                };

                // Runs counterclockwise along radius 80 from the end angle back to the start angle
                // at the top, so the filled band lies between the two arcs.
                ArcSegment innerArc = new ArcSegment
                {
                    Size = new Size(80, 80),
                    RotationAngle = _stepAngle * _value,
                    IsLargeArc = IsLargeArc(),
                    SweepDirection = SweepDirection.Counterclockwise,
                    Point = new System.Windows.Point(Math.Cos(_startAngle) * 80 + 100, 100 - Math.Sin(_startAngle) * 80)
                };

                // This cap closes the figure from the inner start point (100,20) back up to the
                // outer start point (100,0).
                ArcSegment arc41 = new ArcSegment
                {
                    Size = new Size(10, 10),
                    RotationAngle = Math.PI,
                    IsLargeArc = true,
                    SweepDirection = SweepDirection.Clockwise,
                    Point = new System.Windows.Point(Math.Cos(_startAngle) * 100 + 100, 100 - Math.Sin(_startAngle) * 100)
                };

                PathFigure pathFigure = new PathFigure
                {
                    StartPoint = new System.Windows.Point(Math.Cos(_startAngle) * 100 + 100, 100 - Math.Sin(_startAngle) * 100)
                };

                pathFigure.Segments.Add(outerArc);
                pathFigure.Segments.Add(arc23);
                pathFigure.Segments.Add(innerArc);
                pathFigure.Segments.Add(arc41);

                PathGeometry pathGeometry = new PathGeometry
                {
                    FillRule = FillRule.Nonzero
                };

                pathGeometry.Figures.Add(pathFigure);
                ArcPath.Data = pathGeometry;
            }
        }

        /// <summary>
        /// Returns true only when the sweep goes past half a circle, which means Value is above 50.
        /// At exactly 50 the sweep equals -π and the small-arc flag is used.
        /// </summary>
        private bool IsLargeArc()
        {
            // 一个有向弧的角度总和，永远是180，小于180一定是小弧，大于180一定是大弧
            if (_stepAngle * _value < -Math.PI)
                return true;
            else
                return false;
        }
    }
}
