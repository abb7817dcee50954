// Stand-in for CATIA V5's line through a point along a direction (HybridShapeTypeLib.HybridShapeLinePtDir).
using System.Globalization;

namespace Catia
{
    /// <summary>
    /// A line through a point of the same geometrical set along a direction (reversed when its orientation says so).
    /// Record: <c>LinePtDir, name, point, direction "x y z", start, end (mm)</c>.
    /// </summary>
    public class CatiaHybridShapeLinePtDir : CatiaObject, HybridShapeTypeLib.HybridShapeLinePtDir
    {
        public CatiaHybridShapeLinePtDir(CatiaHybridShapePointCoord point, double[] direction, double start, double end)
        {
            Name = "Line";
            Point = point;
            Direction = direction;
            Start = start;
            End = end;
        }

        internal CatiaHybridShapePointCoord Point { get; }

        internal double[] Direction { get; }

        internal double Start { get; }

        internal double End { get; }

        internal double[] Origin => Point.Millimetres;

        internal string[] Record() => new[]
        {
            "LinePtDir", Name, Point.Name, ModelFile.Numbers(Direction),
            Start.ToString("R", CultureInfo.InvariantCulture), End.ToString("R", CultureInfo.InvariantCulture),
        };
    }
}
