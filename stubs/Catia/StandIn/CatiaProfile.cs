// Stand-in for CATIA V5: the section a sketch gives a solid feature (its curves placed in space, the loops they
// close and their area), and the faces, edges and points a feature makes by moving it: one face per curve plus two
// caps, an edge along each curve at both ends and one where curves meet.
using System;
using System.Collections.Generic;
using System.Linq;
using Kind = SPATypeLib.CatMeasurableName;

namespace Catia
{
    /// <summary>
    /// The curves of a sketch that are not construction geometry, in space (mm).
    /// </summary>
    internal sealed class CatiaProfile
    {
        private const double Tolerance = 1e-6;

        /// <summary>The angle between the points kept of arcs and of turned sections (2°).</summary>
        private const double Step = Math.PI / 90;

        private readonly CatiaSketch _sketch;

        private CatiaProfile(CatiaSketch sketch)
        {
            _sketch = sketch;
            Normal = sketch.Normal;
        }

        /// <summary>The sketch plane's normal.</summary>
        internal double[] Normal { get; }

        internal List<Curve> Curves { get; } = new List<Curve>();

        /// <summary>The area its closed loops enclose (mm²), inner loops taken out.</summary>
        internal double Area { get; private set; }

        /// <summary>The centre of the box of its points.</summary>
        internal double[] Centre { get; private set; }

        internal double Perimeter => Curves.Sum(c => c.Length);

        /// <summary>A curve of the section: its points from start to end, in the sketch and in space.</summary>
        internal sealed class Curve
        {
            internal Kind Kind;
            internal List<double[]> Flat;
            internal List<double[]> Points;
            internal double[] Middle;
            /// <summary>A circle's centre, else the curve's middle.</summary>
            internal double[] Centre;
            internal double Radius;
            internal double Length;
            internal bool Closed;
        }

        /// <summary>The section of <paramref name="sketch"/>; throws when it has no curves, or no closed loop when <paramref name="closed"/>.</summary>
        internal static CatiaProfile Of(CatiaSketch sketch, bool closed)
        {
            var profile = new CatiaProfile(sketch);
            profile.Curves.AddRange(sketch.Elements.Items.OfType<CatiaCurve2D>().Where(c => !c.Construction).Select(profile.Sample));
            if (profile.Curves.Count == 0)
            {
                throw new InvalidOperationException($"Sketch '{sketch.Name}' has no curves to build on.");
            }
            var loops = profile.Curves.Where(c => c.Closed).Select(c => c.Flat)
                .Concat(Chains(profile.Curves.Where(c => !c.Closed), c => c.Flat).Where(Closes)).ToList();
            var areas = loops.Select(l => new { Area = Math.Abs(Shoelace(l)), Min = Corner(l, Math.Min), Max = Corner(l, Math.Max) })
                .OrderByDescending(l => l.Area).ToList();
            // Loops are polygons through the sampled points, so a whole circle of radius 10 (180
            // steps of 2°) encloses about 314.10 mm² here, where CATIA measures the true 314.16. A
            // loop is subtracted as a hole when its bounding box lies within the largest loop's
            // box, even if the loop itself lies outside that loop; CATIA decides this from the
            // real shapes.
            profile.Area = areas.Select(l => l == areas[0] || l.Min[0] < areas[0].Min[0] || l.Min[1] < areas[0].Min[1]
                || l.Max[0] > areas[0].Max[0] || l.Max[1] > areas[0].Max[1] ? l.Area : -l.Area).Sum();
            if (closed && profile.Area <= Tolerance)
            {
                throw new InvalidOperationException($"Sketch '{sketch.Name}' has no closed profile.");
            }
            List<double[]> points = profile.Curves.SelectMany(c => c.Points).ToList();
            profile.Centre = Enumerable.Range(0, 3).Select(k => (points.Min(p => p[k]) + points.Max(p => p[k])) / 2).ToArray();
            return profile;
        }

        /// <summary>The points of its open curves, chained end to end (for a path).</summary>
        internal List<double[]> Path() => Chains(Curves, c => c.Points).OrderByDescending(c => c.Count).First();

        /// <summary>The points where two of its curves meet.</summary>
        internal List<double[]> Vertices()
        {
            var ends = Curves.Where(c => !c.Closed).SelectMany(c => new[] { c.Points[0], c.Points[c.Points.Count - 1] }).ToList();
            var vertices = new List<double[]>();
            foreach (double[] end in ends.Where(e => ends.Count(o => Same(o, e)) > 1))
            {
                if (!vertices.Any(v => Same(v, end)))
                {
                    vertices.Add(end);
                }
            }
            return vertices;
        }

        /// <summary>The solid of the section moved from <paramref name="from"/> to <paramref name="to"/> (mm) along the unit <paramref name="direction"/>.</summary>
        internal CatiaSolid Extrude(double[] direction, double from, double to)
        {
            double height = to - from;
            Func<double[], double, double[]> move = (p, t) => CatiaVector.Along(p, direction, from + t * height);
            CatiaSolid piece = Sweep(move, 1, false, curve =>
            {
                double[] centre = move(curve.Centre, 0.5);
                switch (curve.Kind)
                {
                    case Kind.CatMeasurableLine:
                        double[] normal = CatiaVector.Unit(CatiaVector.Cross(CatiaVector.Sub(curve.Points[1], curve.Points[0]), direction));
                        normal = CatiaVector.Dot(normal, CatiaVector.Sub(curve.Middle, Centre)) < 0 ? CatiaVector.Scale(normal, -1) : normal;
                        return new CatiaFace(Kind.CatMeasurablePlane, centre, normal) { Area = curve.Length * Math.Abs(height), Length = 2 * (curve.Length + Math.Abs(height)) };
                    case Kind.CatMeasurableCircle:
                        return new CatiaFace(Kind.CatMeasurableCylinder, centre, direction)
                        {
                            Radius = curve.Radius, Extent = Math.Abs(height), Area = curve.Length * Math.Abs(height),
                            Length = 2 * curve.Length + (curve.Closed ? 0 : 2 * Math.Abs(height)),
                        };
                    default:
                        return new CatiaFace(Kind.CatMeasurableSurface, centre, direction) { Area = curve.Length * Math.Abs(height), Length = 2 * (curve.Length + Math.Abs(height)) };
                }
            }, vertex => new CatiaEdge(Kind.CatMeasurableLine, move(vertex, 0.5), direction) { Length = Math.Abs(height) });
            piece.Volume = Area * Math.Abs(height);
            piece.Area = 2 * Area + Perimeter * Math.Abs(height);
            return piece;
        }

        /// <summary>The solid of the section turned about an axis from <paramref name="start"/> to <paramref name="end"/> (radians).</summary>
        internal CatiaSolid Revolve(double[] origin, double[] axis, double start, double end)
        {
            double sweep = Math.Abs(end - start);
            Func<double[], double> radius = p => CatiaVector.Length(CatiaVector.Across(CatiaVector.Sub(p, origin), axis));
            Func<double[], double, double[]> move = (p, t) => CatiaVector.Turn(p, origin, axis, start + t * (end - start));
            CatiaSolid piece = Sweep(move, Math.Max(1, (int)Math.Ceiling(sweep / Step)), sweep >= 2 * Math.PI - Tolerance, curve =>
            {
                double r = radius(curve.Middle);
                double[] centre = CatiaVector.OnAxis(curve.Middle, origin, axis);
                double along = Math.Abs(CatiaVector.Dot(CatiaVector.Unit(CatiaVector.Sub(curve.Points[curve.Points.Count - 1], curve.Points[0])), axis));
                var face = curve.Kind == Kind.CatMeasurableLine && along > 1 - Tolerance ? new CatiaFace(Kind.CatMeasurableCylinder, centre, axis) { Radius = r, Extent = curve.Length }
                    : curve.Kind == Kind.CatMeasurableLine && along < Tolerance
                        ? new CatiaFace(Kind.CatMeasurablePlane, centre, CatiaVector.Scale(axis, CatiaVector.Dot(CatiaVector.Sub(curve.Middle, Centre), axis) < 0 ? -1 : 1))
                    : curve.Kind == Kind.CatMeasurableLine ? new CatiaFace(Kind.CatMeasurableCone, centre, axis) { Radius = r, Angle = Math.Acos(along), Extent = curve.Length * along }
                    : curve.Kind == Kind.CatMeasurableCircle && radius(curve.Centre) < Tolerance ? new CatiaFace(Kind.CatMeasurableSphere, curve.Centre, axis) { Radius = curve.Radius }
                    : new CatiaFace(Kind.CatMeasurableSurface, move(curve.Middle, 0.5), axis);
                face.Area = curve.Length * r * sweep;
                face.Length = 2 * r * sweep + (sweep >= 2 * Math.PI - Tolerance ? 0 : 2 * curve.Length);
                return face;
            }, vertex => radius(vertex) < Tolerance ? null
                : new CatiaEdge(Kind.CatMeasurableCircle, CatiaVector.OnAxis(vertex, origin, axis), axis) { Radius = radius(vertex), Length = radius(vertex) * sweep });
            // The volume takes the distance from the axis to the centre of the box of all points,
            // not to the section's centroid, which is what the true revolved solid measured in
            // CATIA depends on. The two agree for a rectangle or a circle but not, for example,
            // for a right triangle.
            piece.Volume = Area * radius(Centre) * sweep;
            piece.Area = piece.Faces.Sum(f => f.Area);
            return piece;
        }

        /// <summary>The solid of the section moved along <paramref name="path"/> (points in space, the first where the section is).</summary>
        internal CatiaSolid SweepAlong(List<double[]> path)
        {
            Func<double, double[]> at = t =>
            {
                double s = t * (path.Count - 1);
                int i = Math.Min((int)s, path.Count - 2);
                return CatiaVector.Add(path[i], CatiaVector.Scale(CatiaVector.Sub(path[i + 1], path[i]), s - i));
            };
            double length = Enumerable.Range(1, path.Count - 1).Sum(i => CatiaVector.Length(CatiaVector.Sub(path[i], path[i - 1])));
            double[] tangent = CatiaVector.Unit(CatiaVector.Sub(at(0.51), at(0.49)));
            Func<double[], double, double[]> move = (p, t) => CatiaVector.Add(p, CatiaVector.Sub(at(t), path[0]));
            CatiaSolid piece = Sweep(move, path.Count - 1, false,
                curve => new CatiaFace(Kind.CatMeasurableSurface, move(curve.Middle, 0.5), tangent) { Area = curve.Length * length, Length = 2 * (curve.Length + length) },
                vertex => new CatiaEdge(Kind.CatMeasurableCurve, move(vertex, 0.5), tangent) { Length = length });
            piece.Volume = Area * length;
            piece.Area = 2 * Area + Perimeter * length;
            return piece;
        }

        /// <summary>The solid through sections: a face per curve of the first, caps on the first and the last.</summary>
        internal static CatiaSolid Loft(IList<CatiaProfile> sections)
        {
            CatiaProfile first = sections[0], last = sections[sections.Count - 1];
            double[] shift = CatiaVector.Sub(last.Centre, first.Centre);
            double[] direction = CatiaVector.Unit(shift);
            var piece = new CatiaSolid();
            piece.Faces.AddRange(first.Curves.Select(c => new CatiaFace(Kind.CatMeasurableSurface, CatiaVector.Along(c.Middle, shift, 0.5), direction)));
            piece.Faces.Add(new CatiaFace(Kind.CatMeasurablePlane, first.Centre, CatiaVector.Scale(direction, -1)) { Area = first.Area, Length = first.Perimeter });
            piece.Faces.Add(new CatiaFace(Kind.CatMeasurablePlane, last.Centre, direction) { Area = last.Area, Length = last.Perimeter });
            first.Edges(piece, p => p);
            last.Edges(piece, p => p);
            piece.Points.AddRange(sections.SelectMany(s => s.Curves.SelectMany(c => c.Points)));
            for (int i = 1; i < sections.Count; i++)
            {
                double distance = CatiaVector.Length(CatiaVector.Sub(sections[i].Centre, sections[i - 1].Centre));
                // Each span adds the mean of its two end areas times the distance between their
                // centres. So sections of 100 mm² and 400 mm² set 10 mm apart always give 2500
                // mm³, whatever shape the lofted solid takes between them. CATIA measures the
                // solid itself.
                piece.Volume += (sections[i].Area + sections[i - 1].Area) / 2 * distance;
                piece.Area += (sections[i].Perimeter + sections[i - 1].Perimeter) / 2 * distance;
            }
            piece.Area += first.Area + last.Area;
            return piece;
        }

        /// <summary>
        /// The piece the section makes moving from t = 0 to 1: a side face per curve, caps and edges along the curves at
        /// both ends (none when the move comes back, a full turn), an edge where curves meet, and the points at
        /// <paramref name="steps"/> + 1 places.
        /// </summary>
        private CatiaSolid Sweep(Func<double[], double, double[]> move, int steps, bool full, Func<Curve, CatiaFace> side, Func<double[], CatiaEdge> along)
        {
            var piece = new CatiaSolid();
            piece.Faces.AddRange(Curves.Select(side));
            foreach (double t in full ? new[] { 0.0 } : new[] { 0.0, 1.0 })
            {
                if (!full)
                {
                    double[] tangent = CatiaVector.Unit(CatiaVector.Sub(move(Centre, Math.Min(1, t + 1e-3)), move(Centre, Math.Max(0, t - 1e-3))));
                    piece.Faces.Add(new CatiaFace(Kind.CatMeasurablePlane, move(Centre, t), CatiaVector.Scale(tangent, t == 0 ? -1 : 1)) { Area = Area, Length = Perimeter });
                }
                Edges(piece, p => move(p, t));
            }
            piece.Edges.AddRange(Vertices().Select(along).Where(e => e != null));
            for (int k = 0; k <= steps; k++)
            {
                piece.Points.AddRange(Curves.SelectMany(c => c.Points).Select(p => move(p, (double)k / steps)));
            }
            return piece;
        }

        /// <summary>Adds an edge along each curve, moved by <paramref name="point"/>.</summary>
        private void Edges(CatiaSolid piece, Func<double[], double[]> point)
        {
            foreach (Curve curve in Curves)
            {
                double[] direction = curve.Kind == Kind.CatMeasurableLine ? CatiaVector.Sub(curve.Points[1], curve.Points[0]) : Normal;
                direction = CatiaVector.Unit(CatiaVector.Sub(point(CatiaVector.Add(curve.Centre, direction)), point(curve.Centre)));
                piece.Edges.Add(new CatiaEdge(curve.Kind, point(curve.Centre), direction) { Radius = curve.Radius, Length = curve.Length });
            }
        }

        private Curve Sample(CatiaCurve2D element)
        {
            double[] d = element.Data;
            var curve = new Curve { Kind = Kind.CatMeasurableCurve };
            switch (element)
            {
                case CatiaLine2D _:
                    curve.Kind = Kind.CatMeasurableLine;
                    curve.Flat = new List<double[]> { new[] { d[0], d[1] }, new[] { d[2], d[3] } };
                    break;
                case CatiaCircle2D _:
                    curve.Kind = Kind.CatMeasurableCircle;
                    curve.Radius = d[2];
                    curve.Flat = Arc(t => new[] { d[0] + d[2] * Math.Cos(t), d[1] + d[2] * Math.Sin(t) }, d[3], d[4], out curve.Closed);
                    break;
                case CatiaEllipse2D _:
                    curve.Flat = Arc(t => new[] { d[0] + d[4] * Math.Cos(t) * d[2] - d[5] * Math.Sin(t) * d[3], d[1] + d[4] * Math.Cos(t) * d[3] + d[5] * Math.Sin(t) * d[2] },
                        d[6], d[7], out curve.Closed);
                    break;
                case CatiaSpline2D spline:
                    // The control points are joined by straight segments, so lengths, areas and
                    // points follow that polyline rather than the smooth spline that CATIA draws
                    // through them.
                    curve.Flat = spline.ControlPoints.Select(p => p.Data).ToList();
                    break;
            }
            curve.Points = curve.Flat.Select(Place).ToList();
            curve.Length = curve.Kind == Kind.CatMeasurableCircle ? d[2] * Math.Abs(d[4] - d[3])
                : Enumerable.Range(1, curve.Points.Count - 1).Sum(i => CatiaVector.Length(CatiaVector.Sub(curve.Points[i], curve.Points[i - 1])));
            curve.Middle = curve.Kind == Kind.CatMeasurableLine ? CatiaVector.Scale(CatiaVector.Add(curve.Points[0], curve.Points[1]), 0.5) : curve.Points[curve.Points.Count / 2];
            curve.Centre = curve.Kind == Kind.CatMeasurableCircle ? Place(new[] { d[0], d[1] }) : curve.Middle;
            return curve;
        }

        private double[] Place(double[] uv) => _sketch.Place(uv[0], uv[1]);

        /// <summary>Points of a curve from <paramref name="start"/> to <paramref name="end"/>, an even number of steps apart.</summary>
        private static List<double[]> Arc(Func<double, double[]> at, double start, double end, out bool closed)
        {
            closed = Math.Abs(end - start) >= 2 * Math.PI - Tolerance;
            int n = Math.Max(2, (int)Math.Ceiling(Math.Abs(end - start) / Step / 2) * 2);
            return Enumerable.Range(0, n + 1).Select(k => at(start + (end - start) * k / n)).ToList();
        }

        /// <summary>The curves joined end to end into chains of points.</summary>
        private static List<List<double[]>> Chains(IEnumerable<Curve> curves, Func<Curve, List<double[]>> points)
        {
            var open = curves.Select(points).ToList();
            var chains = new List<List<double[]>>();
            while (open.Count > 0)
            {
                var chain = new List<double[]>(open[0]);
                open.RemoveAt(0);
                int next;
                while (!Closes(chain) && (next = open.FindIndex(c => Same(c[0], chain[chain.Count - 1]) || Same(c[c.Count - 1], chain[chain.Count - 1]))) >= 0)
                {
                    List<double[]> curve = open[next];
                    chain.AddRange((Same(curve[0], chain[chain.Count - 1]) ? curve : Enumerable.Reverse(curve)).Skip(1));
                    open.RemoveAt(next);
                }
                chains.Add(chain);
            }
            return chains;
        }

        private static bool Closes(List<double[]> chain) => chain.Count > 2 && Same(chain[0], chain[chain.Count - 1]);

        private static bool Same(double[] a, double[] b) => Enumerable.Range(0, a.Length).All(k => Math.Abs(a[k] - b[k]) < Tolerance);

        private static double Shoelace(List<double[]> loop) =>
            Enumerable.Range(1, loop.Count - 1).Sum(i => loop[i - 1][0] * loop[i][1] - loop[i][0] * loop[i - 1][1]) / 2;

        private static double[] Corner(List<double[]> loop, Func<double, double, double> pick) =>
            new[] { loop.Select(p => p[0]).Aggregate(pick), loop.Select(p => p[1]).Aggregate(pick) };
    }
}
