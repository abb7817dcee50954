// Stand-in for CATIA V5: the vector arithmetic of the stand-in's plain geometry (points and directions, in mm).
using System;

namespace Catia
{
    /// <summary>
    /// Points and vectors as 3 numbers.
    /// </summary>
    internal static class CatiaVector
    {
        public static double[] Add(double[] a, double[] b) => new[] { a[0] + b[0], a[1] + b[1], a[2] + b[2] };

        public static double[] Sub(double[] a, double[] b) => new[] { a[0] - b[0], a[1] - b[1], a[2] - b[2] };

        public static double[] Scale(double[] v, double factor) => new[] { v[0] * factor, v[1] * factor, v[2] * factor };

        /// <summary>The point <paramref name="p"/> + <paramref name="distance"/> <paramref name="v"/>.</summary>
        public static double[] Along(double[] p, double[] v, double distance) => Add(p, Scale(v, distance));

        public static double Dot(double[] a, double[] b) => a[0] * b[0] + a[1] * b[1] + a[2] * b[2];

        public static double[] Cross(double[] a, double[] b) => new[] { a[1] * b[2] - a[2] * b[1], a[2] * b[0] - a[0] * b[2], a[0] * b[1] - a[1] * b[0] };

        public static double Length(double[] v) => Math.Sqrt(Dot(v, v));

        /// <summary>The unit vector along <paramref name="v"/>; the zero vector for a zero vector.</summary>
        public static double[] Unit(double[] v)
        {
            double length = Length(v);
            return length < 1e-12 ? new double[3] : Scale(v, 1 / length);
        }

        /// <summary>The part of <paramref name="v"/> across the unit vector <paramref name="n"/>.</summary>
        public static double[] Across(double[] v, double[] n) => Sub(v, Scale(n, Dot(v, n)));

        /// <summary>The point of the line through <paramref name="origin"/> along the unit <paramref name="axis"/> nearest <paramref name="p"/>.</summary>
        public static double[] OnAxis(double[] p, double[] origin, double[] axis) => Along(origin, axis, Dot(Sub(p, origin), axis));

        /// <summary>The vector <paramref name="v"/> turned by <paramref name="angle"/> (radians) about the unit <paramref name="axis"/>.</summary>
        public static double[] Turn(double[] v, double[] axis, double angle)
        {
            double cos = Math.Cos(angle), sin = Math.Sin(angle);
            return Add(Add(Scale(v, cos), Scale(Cross(axis, v), sin)), Scale(axis, Dot(axis, v) * (1 - cos)));
        }

        /// <summary>The point <paramref name="p"/> turned about the line through <paramref name="origin"/> along <paramref name="axis"/>.</summary>
        public static double[] Turn(double[] p, double[] origin, double[] axis, double angle) => Add(origin, Turn(Sub(p, origin), axis, angle));

        /// <summary>The vector <paramref name="v"/> mirrored across a plane with the unit normal <paramref name="n"/>.</summary>
        public static double[] Mirror(double[] v, double[] n) => Sub(v, Scale(n, 2 * Dot(v, n)));

        /// <summary>The point <paramref name="p"/> mirrored across the plane through <paramref name="origin"/>.</summary>
        public static double[] Mirror(double[] p, double[] origin, double[] n) => Sub(p, Scale(n, 2 * Dot(Sub(p, origin), n)));
    }
}
