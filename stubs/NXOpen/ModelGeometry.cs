// Part of the NXOpen stand-in: the model-text lines of points and curves (part units, absolute), e.g.
// "line<TAB>x1 y1 z1 x2 y2 z2", with a last field "reference" for reference geometry.
using System.Linq;

namespace NXOpen
{
    internal static class ModelGeometry
    {
        internal static string Write(NXObject geometry)
        {
            string line;
            switch (geometry)
            {
                case Point p:
                    line = Text("point", Xyz(p.Coordinates));
                    break;
                case Line l:
                    line = Text("line", Xyz(l.StartPoint), Xyz(l.EndPoint));
                    break;
                case Arc a:
                    line = Text("arc", Xyz(a.CenterPoint), Xyz(a.XDirection), Xyz(a.YDirection), new[] { a.Radius, a.StartAngle, a.EndAngle });
                    break;
                case Ellipse e:
                    line = Text("ellipse", Xyz(e.CenterPoint), Xyz(e.XDirection), Xyz(e.YDirection),
                        new[] { e.MajorRadius, e.MinorRadius, e.StartAngle, e.EndAngle });
                    break;
                default:
                    var s = (Spline)geometry;
                    line = Text("spline", new double[] { s.Degree }, s.Points.SelectMany(Xyz).ToArray());
                    break;
            }
            return ((SmartObject)geometry).IsReference ? line + "\treference" : line;
        }

        /// <summary>The point or curve of a "point", "line", "arc", "ellipse" or "spline" line.</summary>
        internal static SmartObject Read(string[] fields)
        {
            double[] n = BasePart.Numbers(fields[1]);
            SmartObject geometry;
            switch (fields[0])
            {
                case "point":
                    geometry = new Point(At(n, 0));
                    break;
                case "line":
                    geometry = new Line(At(n, 0), At(n, 3));
                    break;
                case "arc":
                    geometry = new Arc(At(n, 0), Along(n, 3), Along(n, 6), n[9], n[10], n[11]);
                    break;
                case "ellipse":
                    geometry = new Ellipse(At(n, 0), Along(n, 3), Along(n, 6), n[9], n[10], n[11], n[12]);
                    break;
                default:
                    geometry = new Spline((int)n[0], Enumerable.Range(0, n.Length / 3).Select(i => At(n, 1 + 3 * i)).ToArray());
                    break;
            }
            geometry.IsReference = fields.Length > 2 && fields[2] == "reference";
            return geometry;
        }

        private static string Text(string keyword, params double[][] numbers)
        {
            return BasePart.Line(keyword, BasePart.Format(numbers.SelectMany(n => n).ToArray()));
        }

        private static double[] Xyz(Point3d p)
        {
            return new[] { p.X, p.Y, p.Z };
        }

        private static double[] Xyz(Vector3d v)
        {
            return new[] { v.X, v.Y, v.Z };
        }

        private static Point3d At(double[] n, int i)
        {
            return new Point3d(n[i], n[i + 1], n[i + 2]);
        }

        private static Vector3d Along(double[] n, int i)
        {
            return new Vector3d(n[i], n[i + 1], n[i + 2]);
        }
    }
}
