// Stand-in for Siemens NX's NXOpen.Face: a face of a body, kept as the polygon of its boundary points (part units),
// its surface type, the feature that made it and, for a cylinder, its axis and radius. A face is parametrised as NX's
// UF calls ask: a cylinder by the angle round and the height along its axis, any other face by its plane.
using System;
using System.Collections.Generic;
using System.Linq;

namespace NXOpen
{
    public class Face : DisplayableObject, IParameterizedSurface
    {
        internal Face(IEnumerable<Point3d> points, FaceType type = FaceType.Planar)
        {
            Points = new List<Point3d>(points);
            SolidFaceType = type;
        }

        public enum FaceType
        {
            Planar,
            Cylindrical,
            Conical,
            Toroidal,
            Blending,
            Swept,
            Parametric
        }

        internal List<Point3d> Points { get; }

        public FaceType SolidFaceType { get; }

        /// <summary>NX's name of the feature that made the face, e.g. "Extrude(1)".</summary>
        internal string FeatureName { get; set; } = string.Empty;

        internal Body Body { get; set; }

        internal Point3d AxisOrigin { get; set; }

        /// <summary>A cylinder's axis, a unit vector.</summary>
        internal Point3d AxisDirection { get; set; }

        internal double Radius { get; set; }

        /// <summary>True for a cylinder whose material is outside it, as in a hole.</summary>
        internal bool Inner { get; set; }

        /// <summary>A cylinder face about the axis, its points to come.</summary>
        internal static Face Cylinder(Point3d origin, Point3d direction, double radius, bool inner)
        {
            return new Face(new Point3d[0], FaceType.Cylindrical) { AxisOrigin = origin, AxisDirection = Solid.Unit(direction), Radius = radius, Inner = inner };
        }

        public Edge[] GetEdges()
        {
            return Body?.Edges.Where(e => e.Faces.Contains(this)).ToArray() ?? new Edge[0];
        }

        /// <summary>A copy placed by <paramref name="place"/> (directions turned by <paramref name="turn"/>), as made by the feature;
        /// its points reversed when asked (a mirror image keeps its outside out so).</summary>
        internal Face Copy(Func<Point3d, Point3d> place, Func<Point3d, Point3d> turn, string featureName, bool reverse = false)
        {
            IEnumerable<Point3d> points = Points.Select(place);
            return new Face(reverse ? points.Reverse() : points, SolidFaceType)
            {
                FeatureName = featureName,
                AxisOrigin = place(AxisOrigin),
                AxisDirection = turn(AxisDirection),
                Radius = Radius,
                Inner = Inner
            };
        }

        /// <summary>The unit normal at (or nearest) the point: out of the material, for a cylinder; the zero vector when the face has none.</summary>
        internal Point3d NormalAt(Point3d point)
        {
            if (SolidFaceType != FaceType.Cylindrical)
            {
                return Solid.Unit(Solid.Normal(Points));
            }
            Point3d radial = Solid.Unit(Solid.Across(Solid.Minus(point, AxisOrigin), AxisDirection));
            return Inner ? Solid.Times(radial, -1) : radial;
        }

        /// <summary>The face's (u, v) nearest the point.</summary>
        internal double[] Parameters(Point3d point)
        {
            Point3d[] frame = Frame();
            Point3d d = Solid.Minus(point, frame[0]);
            return SolidFaceType == FaceType.Cylindrical
                ? new[] { Math.Atan2(Solid.Dot(d, frame[2]), Solid.Dot(d, frame[1])), Solid.Dot(d, frame[3]) }
                : new[] { Solid.Dot(d, frame[1]), Solid.Dot(d, frame[2]) };
        }

        /// <summary>The point of the face at (u, v).</summary>
        internal Point3d PointAt(double u, double v)
        {
            Point3d[] frame = Frame();
            return SolidFaceType == FaceType.Cylindrical
                ? Solid.Plus(frame[0], Solid.Plus(Solid.Times(Solid.Plus(Solid.Times(frame[1], Math.Cos(u)), Solid.Times(frame[2], Math.Sin(u))), Radius),
                    Solid.Times(frame[3], v)))
                : Solid.Plus(frame[0], Solid.Plus(Solid.Times(frame[1], u), Solid.Times(frame[2], v)));
        }

        /// <summary>An origin and axes: a cylinder's axis point, its radial X and Y and its axis; else the first point, two axes in the plane and its normal.</summary>
        private Point3d[] Frame()
        {
            Point3d start = Points.Count > 0 ? Points[0] : AxisOrigin;
            if (SolidFaceType == FaceType.Cylindrical)
            {
                Point3d x = Solid.Unit(Solid.Across(Solid.Minus(start, AxisOrigin), AxisDirection));
                return new[] { AxisOrigin, x, Solid.Cross(AxisDirection, x), AxisDirection };
            }
            Point3d n = Solid.Unit(Solid.Normal(Points));
            Point3d u = Solid.Unit(Solid.Across(Solid.Minus(Points.Count > 1 ? Points[1] : start, start), n));
            return new[] { start, u, Solid.Cross(n, u), n };
        }
    }
}
