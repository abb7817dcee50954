// Stand-in for CATIA V5's Factory2D (MECMOD.Factory2D): what a sketch open for edition creates points and curves with.
using System;
using System.Linq;

namespace Catia
{
    /// <summary>
    /// Creates points and curves in a sketch, in the sketch's axis (mm, parameters in radians). Like CATIA, it
    /// refuses degenerate geometry.
    /// </summary>
    public class CatiaFactory2D : CatiaObject, MECMOD.Factory2D
    {
        private const double FullTurn = 2 * Math.PI;

        public CatiaFactory2D(CatiaSketch sketch)
        {
            Parent = sketch;
            Name = "Factory2D";
        }

        public MECMOD.Point2D CreatePoint(double x, double y) => Add(new CatiaPoint2D(new[] { x, y }), "Point");

        public MECMOD.Point2D CreateControlPoint(double x, double y) => Add(new CatiaPoint2D(new[] { x, y }, true), "Control Point");

        public MECMOD.Line2D CreateLine(double startX, double startY, double endX, double endY)
        {
            if (startX == endX && startY == endY)
            {
                throw new ArgumentException("CATIA cannot create a line of zero length.");
            }
            return Add(new CatiaLine2D(new[] { startX, startY, endX, endY }), "Line");
        }

        public MECMOD.Circle2D CreateClosedCircle(double centerX, double centerY, double radius) =>
            CreateCircle(centerX, centerY, radius, 0, FullTurn);

        public MECMOD.Circle2D CreateCircle(double centerX, double centerY, double radius, double startParam, double endParam)
        {
            if (!(radius > 0) || !(endParam > startParam))
            {
                throw new ArgumentException("CATIA needs a circle's radius and its arc's extent to be positive.");
            }
            return Add(new CatiaCircle2D(new[] { centerX, centerY, radius, startParam, endParam }), "Circle");
        }

        public MECMOD.Ellipse2D CreateClosedEllipse(double centerX, double centerY, double majorX, double majorY, double majorRadius, double minorRadius) =>
            CreateEllipse(centerX, centerY, majorX, majorY, majorRadius, minorRadius, 0, FullTurn);

        public MECMOD.Ellipse2D CreateEllipse(double centerX, double centerY, double majorX, double majorY, double majorRadius, double minorRadius,
            double startParam, double endParam)
        {
            if (!(minorRadius > 0) || majorRadius < minorRadius || (majorX == 0 && majorY == 0) || !(endParam > startParam))
            {
                throw new ArgumentException("CATIA needs an ellipse's radii positive, the major one not below the minor one, a major direction and a positive extent.");
            }
            double length = Math.Sqrt(majorX * majorX + majorY * majorY);
            return Add(new CatiaEllipse2D(new[] { centerX, centerY, majorX / length, majorY / length, majorRadius, minorRadius, startParam, endParam }), "Ellipse");
        }

        public MECMOD.Spline2D CreateSpline(object[] controlPoints)
        {
            var spline = new CatiaSpline2D();
            spline.ControlPoints.AddRange(controlPoints.OfType<CatiaPoint2D>().Where(p => p.ControlPoint));
            if (spline.ControlPoints.Count < 2 || spline.ControlPoints.Count != controlPoints.Length)
            {
                throw new ArgumentException("CATIA makes a spline through two or more control points.");
            }
            return Add(spline, "Spline");
        }

        private T Add<T>(T element, string baseName) where T : CatiaGeometry2D
        {
            ((CatiaSketch)Parent).Elements.Add(element, baseName);
            return element;
        }
    }
}
