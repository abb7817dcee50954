// Stand-in for CATIA V5's MECMOD.Factory2D automation interface: only the members CallaZo calls.
namespace MECMOD
{
    public interface Factory2D : Factory
    {
        Point2D CreatePoint(double x, double y);
        Point2D CreateControlPoint(double x, double y);
        Line2D CreateLine(double startX, double startY, double endX, double endY);
        Circle2D CreateClosedCircle(double centerX, double centerY, double radius);
        Circle2D CreateCircle(double centerX, double centerY, double radius, double startParam, double endParam);
        Ellipse2D CreateClosedEllipse(double centerX, double centerY, double majorX, double majorY, double majorRadius, double minorRadius);
        Ellipse2D CreateEllipse(double centerX, double centerY, double majorX, double majorY, double majorRadius, double minorRadius, double startParam, double endParam);
        Spline2D CreateSpline(object[] controlPoints);
    }
}
