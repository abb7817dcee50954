// Stand-in for CATIA V5's Measurable (SPATypeLib.Measurable) of a face, edge, point or solid, in the axes of the
// document that measures it. Lengths come back in metres, areas in m², volumes in m³, angles in radians.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Catia
{
    /// <summary>
    /// The measure of one piece of geometry.
    /// </summary>
    public class CatiaMeasurable : CatiaObject, SPATypeLib.Measurable
    {
        private readonly CatiaTopology _measured;

        /// <param name="position">The 12 numbers of the component position that places it; null for none.</param>
        public CatiaMeasurable(CatiaSPAWorkbench workbench, CatiaTopology measured, double[] position)
        {
            Parent = workbench;
            Name = measured.Name;
            double[] p = position ?? new double[] { 1, 0, 0, 0, 1, 0, 0, 0, 1, 0, 0, 0 };
            Func<double[], double[]> turn = v => Enumerable.Range(0, 3).Select(i => p[i] * v[0] + p[3 + i] * v[1] + p[6 + i] * v[2]).ToArray();
            _measured = measured.Moved<CatiaTopology>(c => CatiaVector.Add(turn(c), new[] { p[9], p[10], p[11] }), turn);
        }

        public SPATypeLib.CatMeasurableName GeometryName => _measured.Kind;

        public double Area => _measured.Area / 1e6;

        public double Perimeter => _measured.Length / 1000;

        public double Radius
        {
            get
            {
                Require(SPATypeLib.CatMeasurableName.CatMeasurableCylinder, SPATypeLib.CatMeasurableName.CatMeasurableCone,
                    SPATypeLib.CatMeasurableName.CatMeasurableSphere, SPATypeLib.CatMeasurableName.CatMeasurableCircle);
                return _measured.Radius / 1000;
            }
        }

        public double Angle => _measured.Angle;

        public double Volume => _measured.Volume / 1e9;

        public void GetCOG(object[] coordinates) => Put(coordinates, Metres(_measured.Centre));

        public void GetCenter(object[] coordinates) => GetCOG(coordinates);

        public void GetPoint(object[] coordinates)
        {
            Require(SPATypeLib.CatMeasurableName.CatMeasurablePoint);
            GetCOG(coordinates);
        }

        /// <summary>The plane's origin (m) and two unit vectors in it whose cross product is its normal.</summary>
        public void GetPlane(object[] components)
        {
            Require(SPATypeLib.CatMeasurableName.CatMeasurablePlane);
            double[] n = _measured.Direction;
            double[] u = CatiaVector.Unit(CatiaVector.Cross(Math.Abs(n[0]) < 0.9 ? new double[] { 1, 0, 0 } : new double[] { 0, 1, 0 }, n));
            Put(components, Metres(_measured.Centre).Concat(u).Concat(CatiaVector.Cross(n, u)));
        }

        public void GetDirection(object[] direction)
        {
            Require(SPATypeLib.CatMeasurableName.CatMeasurableLine);
            Put(direction, _measured.Direction);
        }

        public void GetAxis(object[] axis)
        {
            Require(SPATypeLib.CatMeasurableName.CatMeasurableCylinder, SPATypeLib.CatMeasurableName.CatMeasurableCone);
            Put(axis, _measured.Direction);
        }

        /// <summary>The centre of the axis, then its two ends (m).</summary>
        public void GetPointsOnAxis(object[] coordinates)
        {
            GetAxis(new object[3]);
            double[] half = CatiaVector.Scale(_measured.Direction, _measured.Extent / 2);
            Put(coordinates, Metres(_measured.Centre).Concat(Metres(CatiaVector.Sub(_measured.Centre, half))).Concat(Metres(CatiaVector.Add(_measured.Centre, half))));
        }

        private void Require(params SPATypeLib.CatMeasurableName[] kinds)
        {
            if (!kinds.Contains(GeometryName))
            {
                throw new InvalidOperationException($"'{Name}' is a {GeometryName}, not a {string.Join(" or ", kinds)}.");
            }
        }

        private static IEnumerable<double> Metres(double[] mm) => mm.Select(v => v / 1000);

        private static void Put(object[] target, IEnumerable<double> values)
        {
            double[] array = values.ToArray();
            for (int i = 0; i < array.Length; i++)
            {
                target[i] = array[i];
            }
        }
    }
}
