// Stand-in for Siemens NX's NXOpen.Edge: where faces of a body meet, kept as the points along it (part units) and
// the faces on either side. A body's edges follow from its face polygons: the sides the same faces share, joined end
// to end; a side a face shares only with itself (a cylinder's seam, a cap's bridge to a hole) is no edge.
using System;
using System.Collections.Generic;
using System.Linq;

namespace NXOpen
{
    public class Edge : DisplayableObject
    {
        private Edge(List<Point3d> points, Face[] faces)
        {
            Points = points;
            Faces = faces;
        }

        internal List<Point3d> Points { get; }

        /// <summary>The one or two faces the edge bounds.</summary>
        internal Face[] Faces { get; }

        public Face[] GetFaces()
        {
            return Faces.ToArray();
        }

        /// <summary>The points the edge starts and ends at (the same for a closed edge).</summary>
        public void GetVertices(out Point3d vertex1, out Point3d vertex2)
        {
            vertex1 = Points[0];
            vertex2 = Points[Points.Count - 1];
        }

        /// <summary>The edges of the faces.</summary>
        internal static List<Edge> Between(List<Face> faces)
        {
            var sides = new Dictionary<((long, long, long), (long, long, long)), (Point3d A, Point3d B, List<Face> Faces)>();
            foreach (Face face in faces)
            {
                for (int i = 0; i < face.Points.Count; i++)
                {
                    Point3d a = face.Points[i], b = face.Points[(i + 1) % face.Points.Count];
                    var ka = Key(a);
                    var kb = Key(b);
                    if (ka == kb)
                    {
                        continue;
                    }
                    var key = Comparer<(long, long, long)>.Default.Compare(ka, kb) < 0 ? (ka, kb) : (kb, ka);
                    if (!sides.TryGetValue(key, out var side))
                    {
                        sides[key] = side = (a, b, new List<Face>());
                    }
                    side.Faces.Add(face);
                }
            }
            var edges = new List<Edge>();
            foreach (var group in sides.Values.Where(s => s.Faces.Distinct().Count() == s.Faces.Count)
                .GroupBy(s => string.Join(" ", s.Faces.Select(f => faces.IndexOf(f)).OrderBy(i => i))))
            {
                var left = group.ToList();
                while (left.Count > 0)
                {
                    var chain = new List<Point3d> { left[0].A, left[0].B };
                    Face[] bounded = left[0].Faces.ToArray();
                    left.RemoveAt(0);
                    for (int i = 0; i < left.Count; i++)
                    {
                        var s = left[i];
                        var start = Key(chain[0]);
                        var end = Key(chain[chain.Count - 1]);
                        Point3d? next = end == Key(s.A) ? s.B : end == Key(s.B) ? s.A : (Point3d?)null;
                        Point3d? before = next == null && start == Key(s.A) ? s.B : next == null && start == Key(s.B) ? s.A : (Point3d?)null;
                        if (next == null && before == null)
                        {
                            continue;
                        }
                        if (next != null)
                        {
                            chain.Add(next.Value);
                        }
                        else
                        {
                            chain.Insert(0, before.Value);
                        }
                        left.RemoveAt(i);
                        i = -1;
                    }
                    edges.Add(new Edge(chain, bounded));
                }
            }
            return edges;
        }

        /// <summary>The point the fraction of the way along the edge (by length), and the edge's unit direction there.</summary>
        internal (Point3d Point, Point3d Tangent) At(double fraction)
        {
            double wanted = fraction * Enumerable.Range(1, Points.Count - 1).Sum(i => Solid.Length(Solid.Minus(Points[i], Points[i - 1])));
            for (int i = 1; ; i++)
            {
                Point3d step = Solid.Minus(Points[i], Points[i - 1]);
                double length = Solid.Length(step);
                if (wanted <= length || i == Points.Count - 1)
                {
                    return (Solid.Plus(Points[i - 1], Solid.Times(step, length < 1e-12 ? 0 : Math.Min(1, wanted / length))), Solid.Unit(step));
                }
                wanted -= length;
            }
        }

        /// <summary>
        /// A face cut across the edge (a blend or a chamfer): from the edge <paramref name="first"/> into its first face to
        /// <paramref name="second"/> into its second (along the faces, square to the edge).
        /// </summary>
        internal Face Across(double first, double second, Face.FaceType type)
        {
            var into = new[] { new List<Point3d>(), new List<Point3d>() };
            for (int i = 0; i < Points.Count; i++)
            {
                Point3d tangent = Solid.Unit(Solid.Minus(Points[Math.Min(i + 1, Points.Count - 1)], Points[Math.Max(i - 1, 0)]));
                for (int f = 0; f < 2; f++)
                {
                    Point3d along = f < Faces.Length ? Solid.Unit(Solid.Cross(tangent, Faces[f].NormalAt(Points[i]))) : new Point3d();
                    if (f < Faces.Length && Solid.Dot(along, Solid.Minus(Solid.Centre(Faces[f].Points), Points[i])) < 0)
                    {
                        along = Solid.Times(along, -1);
                    }
                    into[f].Add(Solid.Plus(Points[i], Solid.Times(along, f == 0 ? first : second)));
                }
            }
            into[1].Reverse();
            return new Face(into[0].Concat(into[1]), type);
        }

        /// <summary>A point to the nearest millionth, by which edges are matched.</summary>
        private static (long, long, long) Key(Point3d p) =>
            ((long)Math.Round(p.X * 1e6), (long)Math.Round(p.Y * 1e6), (long)Math.Round(p.Z * 1e6));
    }
}
