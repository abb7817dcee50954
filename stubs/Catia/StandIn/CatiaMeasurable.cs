// Stand-in for CATIA V5's Measurable (SPATypeLib.Measurable) of a face: its kind, centre and direction, in the
// axes of the document that measures it. Lengths come back in metres.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Catia
{
    /// <summary>
    /// The measure of one face.
    /// </summary>
    public class CatiaMeasurable : CatiaObject, SPATypeLib.Measurable
    {
        private readonly double[] _centre;
        private readonly double[] _direction;

        /// <param name="position">The 12 numbers of the component position that places the face; null for none.</param>
        public CatiaMeasurable(CatiaSPAWorkbench workbench, CatiaFace face, double[] position)
        {
            Parent = workbench;
            Name = face.Name;
            GeometryName = face.Kind;
            double[] p = position ?? new double[] { 1, 0, 0, 0, 1, 0, 0, 0, 1, 0, 0, 0 };
            _centre = Enumerable.Range(0, 3).Select(i => p[i] * face.Centre[0] + p[3 + i] * face.Centre[1] + p[6 + i] * face.Centre[2] + p[9 + i]).ToArray();
            _direction = Unit(Enumerable.Range(0, 3).Select(i => p[i] * face.Direction[0] + p[3 + i] * face.Direction[1] + p[6 + i] * face.Direction[2]).ToArray());
        }

        public SPATypeLib.CatMeasurableName GeometryName { get; }

        public void GetCOG(object[] coordinates) => Put(coordinates, _centre.Select(v => v / 1000));

        /// <summary>The plane's origin (m) and two unit vectors in it whose cross product is its normal.</summary>
        public void GetPlane(object[] components)
        {
            Require(SPATypeLib.CatMeasurableName.CatMeasurablePlane);
            double[] n = _direction;
            double[] u = Unit(Cross(Math.Abs(n[0]) < 0.9 ? new double[] { 1, 0, 0 } : new double[] { 0, 1, 0 }, n));
            Put(components, _centre.Select(v => v / 1000).Concat(u).Concat(Cross(n, u)));
        }

        public void GetDirection(object[] direction)
        {
            Require(SPATypeLib.CatMeasurableName.CatMeasurableLine);
            Put(direction, _direction);
        }

        public void GetAxis(object[] axis)
        {
            Require(SPATypeLib.CatMeasurableName.CatMeasurableCylinder, SPATypeLib.CatMeasurableName.CatMeasurableCone);
            Put(axis, _direction);
        }

        public void GetPointsOnAxis(object[] coordinates)
        {
            throw new NotSupportedException($"The CATIA stand-in keeps no extent of '{Name}' along its axis.");
        }

        private void Require(params SPATypeLib.CatMeasurableName[] kinds)
        {
            if (!kinds.Contains(GeometryName))
            {
                throw new InvalidOperationException($"'{Name}' is a {GeometryName}, not a {string.Join(" or ", kinds)}.");
            }
        }

        private static void Put(object[] target, IEnumerable<double> values)
        {
            double[] array = values.ToArray();
            for (int i = 0; i < array.Length; i++)
            {
                target[i] = array[i];
            }
        }

        private static double[] Cross(double[] a, double[] b)
        {
            return new[] { a[1] * b[2] - a[2] * b[1], a[2] * b[0] - a[0] * b[2], a[0] * b[1] - a[1] * b[0] };
        }

        private static double[] Unit(double[] v)
        {
            double length = Math.Sqrt(v.Sum(c => c * c));
            return v.Select(c => c / length).ToArray();
        }
    }
}
