// Stand-in for Siemens NX's NXOpen.MeasureFaces: the area and perimeter of faces, in square millimetres and
// millimetres. A planar face's area is its polygon's; any other face is a strip (its first half of points along one
// side, the second half back along the other) whose area is that of the quadrilaterals between the sides. The
// perimeter is the length of the boundary, less what it runs along both ways (a seam or a bridge is no edge).
using System;
using System.Collections.Generic;
using System.Linq;

namespace NXOpen
{
    public class MeasureFaces : IDisposable
    {
        internal MeasureFaces(IParameterizedSurface[] faces, double mmPerUnit)
        {
            Face[] measured = faces.Cast<Face>().ToArray();
            Area = measured.Sum(FaceArea) * mmPerUnit * mmPerUnit;
            Perimeter = measured.Sum(FacePerimeter) * mmPerUnit;
        }

        public double Area { get; }

        public double Perimeter { get; }

        public void Dispose()
        {
        }

        private static double FaceArea(Face face)
        {
            List<Point3d> p = face.Points;
            if (face.SolidFaceType == Face.FaceType.Planar)
            {
                return Solid.Length(Solid.Normal(p)) / 2;
            }
            int n = p.Count / 2;
            double area = 0;
            for (int i = 0; i + 1 < n; i++)
            {
                Point3d a = p[i], b = p[i + 1], c = p[p.Count - 2 - i], d = p[p.Count - 1 - i];
                area += (Solid.Length(Solid.Cross(Solid.Minus(b, a), Solid.Minus(c, a))) + Solid.Length(Solid.Cross(Solid.Minus(c, a), Solid.Minus(d, a)))) / 2;
            }
            return area;
        }

        private static double FacePerimeter(Face face)
        {
            List<Point3d> p = face.Points;
            var segments = Enumerable.Range(0, p.Count).Select(i => (From: p[i], To: p[(i + 1) % p.Count]))
                .Where(s => Solid.Length(Solid.Minus(s.To, s.From)) > 1e-9).ToList();
            return segments.Where(s => !segments.Any(r => Same(r.From, s.To) && Same(r.To, s.From)))
                .Sum(s => Solid.Length(Solid.Minus(s.To, s.From)));
        }

        private static bool Same(Point3d a, Point3d b)
        {
            return Solid.Length(Solid.Minus(a, b)) < 1e-9;
        }
    }
}
