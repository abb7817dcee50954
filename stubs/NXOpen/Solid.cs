// Part of the NXOpen stand-in: the plain solid modelling that features do. There is no geometry kernel: a solid
// feature sweeps its section's profiles through stations (extrude, revolve, sweep, loft), which gives one face per
// section curve plus a cap at each end; the edges follow from where the faces meet (Edge.Between). Point3d is also
// used as a vector here.
using System;
using System.Collections.Generic;
using System.Linq;
using NXOpen.Features;
using NXOpen.GeometricUtilities;

namespace NXOpen
{
    internal static class Solid
    {
        /// <summary>Steps a full turn of an arc, a circle or a revolve is sampled in.</summary>
        internal const int StepsPerTurn = 24;

        internal static Point3d Plus(Point3d a, Point3d b) => new Point3d(a.X + b.X, a.Y + b.Y, a.Z + b.Z);

        internal static Point3d Minus(Point3d a, Point3d b) => new Point3d(a.X - b.X, a.Y - b.Y, a.Z - b.Z);

        internal static Point3d Times(Point3d a, double s) => new Point3d(a.X * s, a.Y * s, a.Z * s);

        internal static double Dot(Point3d a, Point3d b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z;

        internal static Point3d Cross(Point3d a, Point3d b) =>
            new Point3d(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);

        internal static double Length(Point3d a) => Math.Sqrt(Dot(a, a));

        /// <summary>The unit vector along <paramref name="a"/>; the zero vector when it has no length.</summary>
        internal static Point3d Unit(Point3d a)
        {
            double length = Length(a);
            return length < 1e-12 ? new Point3d() : Times(a, 1 / length);
        }

        internal static Point3d Of(Vector3d v) => new Point3d(v.X, v.Y, v.Z);

        /// <summary>The part of <paramref name="v"/> square to the unit vector <paramref name="axis"/>.</summary>
        internal static Point3d Across(Point3d v, Point3d axis) => Minus(v, Times(axis, Dot(v, axis)));

        /// <summary>A unit vector square to the unit vector <paramref name="axis"/>.</summary>
        internal static Point3d Square(Point3d axis) =>
            Unit(Across(Math.Abs(axis.X) < 0.9 ? new Point3d(1, 0, 0) : new Point3d(0, 1, 0), axis));

        /// <summary>The vector turned by the angle about the unit axis (right-handed).</summary>
        internal static Point3d Turn(Point3d v, Point3d axis, double radians)
        {
            double c = Math.Cos(radians);
            return Plus(Plus(Times(v, c), Times(Cross(axis, v), Math.Sin(radians))), Times(axis, Dot(axis, v) * (1 - c)));
        }

        /// <summary>The vector mirrored in a plane of the unit normal.</summary>
        internal static Point3d Reflect(Point3d v, Point3d normal) => Minus(v, Times(normal, 2 * Dot(v, normal)));

        /// <summary>The polygon's normal by Newell's method, twice its area long.</summary>
        internal static Point3d Normal(IList<Point3d> polygon)
        {
            var n = new Point3d();
            for (int i = 0; i < polygon.Count; i++)
            {
                n = Plus(n, Cross(polygon[i], polygon[(i + 1) % polygon.Count]));
            }
            return n;
        }

        /// <summary>The box {minX, minY, minZ, maxX, maxY, maxZ} of the points.</summary>
        internal static double[] Box(IEnumerable<Point3d> points)
        {
            var box = new[] { double.MaxValue, double.MaxValue, double.MaxValue, double.MinValue, double.MinValue, double.MinValue };
            foreach (Point3d p in points)
            {
                double[] xyz = { p.X, p.Y, p.Z };
                for (int i = 0; i < 3; i++)
                {
                    box[i] = Math.Min(box[i], xyz[i]);
                    box[i + 3] = Math.Max(box[i + 3], xyz[i]);
                }
            }
            return box;
        }

        /// <summary>The centre of the points' box.</summary>
        internal static Point3d Centre(IEnumerable<Point3d> points)
        {
            double[] box = Box(points);
            return new Point3d((box[0] + box[3]) / 2, (box[1] + box[4]) / 2, (box[2] + box[5]) / 2);
        }

        /// <summary>A circle of points about the centre, square to the unit axis, its last point its first.</summary>
        internal static Point3d[] Circle(Point3d centre, Point3d axis, double radius)
        {
            Point3d x = Square(axis);
            return Enumerable.Range(0, StepsPerTurn + 1)
                .Select(i => Plus(centre, Times(Turn(x, axis, i == StepsPerTurn ? 0 : 2 * Math.PI * i / StepsPerTurn), radius))).ToArray();
        }

        /// <summary>
        /// The boundary of the face a piece sweeps through its stations (<paramref name="piece"/>[k] at station k): along
        /// the piece at the first station, along its end through the stations, back along it at the last, and back along
        /// its start.
        /// </summary>
        internal static List<Point3d> Strip(IList<Point3d[]> piece)
        {
            var between = piece.Skip(1).Take(piece.Count - 2).ToList();
            var boundary = new List<Point3d>(piece[0]);
            boundary.AddRange(between.Select(p => p[p.Length - 1]));
            boundary.AddRange(piece[piece.Count - 1].Reverse());
            boundary.AddRange(between.AsEnumerable().Reverse().Select(p => p[0]));
            return boundary;
        }

        /// <summary>
        /// The faces of a section swept through stations (each the section's profiles placed there): one per curve of a
        /// profile that moves, made by <paramref name="side"/>, and a cap at each end when <paramref name="caps"/> is set.
        /// </summary>
        internal static List<Face> Sweep(List<List<Profile>> stations, bool caps, Func<Profile, int, Face> side)
        {
            var faces = new List<Face>();
            List<Profile> first = stations[0];
            List<Profile> middle = stations[stations.Count / 2];
            for (int i = 0; i < first.Count; i++)
            {
                for (int p = 0; p < first[i].Pieces.Count; p++)
                {
                    if (first[i].Pieces[p].Zip(middle[i].Pieces[p], (a, b) => Length(Minus(a, b))).All(d => d < 1e-9))
                    {
                        continue;
                    }
                    Face face = side(first[i], p);
                    face.Points.AddRange(Strip(stations.Select(s => s[i].Pieces[p]).ToList()));
                    faces.Add(face);
                }
            }
            if (caps)
            {
                faces.AddRange(Caps(first, true).Concat(Caps(stations[stations.Count - 1], false)).Select(c => new Face(c)));
            }
            return faces;
        }

        /// <summary>
        /// The caps of the profiles: one polygon per outer profile, the profiles directly inside it joined in along a
        /// bridge from its first point (gone and come back along, so it is no edge).
        /// </summary>
        private static IEnumerable<List<Point3d>> Caps(List<Profile> profiles, bool reverse)
        {
            for (int i = 0; i < profiles.Count; i++)
            {
                if (!profiles[i].Closed || profiles[i].Depth % 2 == 1)
                {
                    continue;
                }
                List<Point3d> cap = profiles[i].Loop(reverse);
                Point3d start = cap[0];
                foreach (Profile inner in profiles.Where(p => p.Closed && p.Parent == i))
                {
                    List<Point3d> hole = inner.Loop(reverse);
                    cap.Add(start);
                    cap.AddRange(hole);
                    cap.Add(hole[0]);
                    cap.Add(start);
                }
                yield return cap;
            }
        }

        /// <summary>
        /// Gives the feature its faces: as a new body, or added to the target body of the boolean, whose volume the
        /// feature's is added to or taken from (an intersection leaves it unknown).
        /// </summary>
        internal static void Apply(Part part, Feature feature, List<Face> faces, BooleanOperation boolean, bool sheet, double volume, double area)
        {
            BooleanOperation.BooleanType type = boolean?.Type ?? BooleanOperation.BooleanType.Create;
            faces.ForEach(f => f.FeatureName = feature.GetFeatureName());
            if (type == BooleanOperation.BooleanType.Create)
            {
                var body = new Body(BasePart.FirstFree("Body({0})", part.Bodies.Bodies.Select(b => b.Name), 1))
                {
                    IsSheet = sheet,
                    Volume = volume,
                    Area = area
                };
                body.Add(faces);
                part.Bodies.Bodies.Add(body);
                return;
            }
            Body target = boolean.Targets.FirstOrDefault() ?? throw new InvalidOperationException(
                "NX needs a target body to " + type.ToString().ToLowerInvariant() + " '" + feature.GetFeatureName() + "' with.");
            target.Volume = type == BooleanOperation.BooleanType.Unite ? target.Volume + volume
                : type == BooleanOperation.BooleanType.Subtract ? target.Volume - volume : double.NaN;
            target.Area = double.NaN;
            target.Add(faces);
        }
    }
}
