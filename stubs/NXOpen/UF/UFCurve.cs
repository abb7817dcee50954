// Stand-in for Siemens NX's NXOpen.UF.UFCurve: user-function calls that make curves in the work part.
using System;

namespace NXOpen.UF
{
    public class UFCurve
    {
        /// <summary>A point a spline passes through, with its slope and curvature (unused when the type is none).</summary>
        public struct PtSlopeCrvatr
        {
            public double[] point;
            public int slope_type;
            public double[] slope;
            public int crvatr_type;
            public double[] crvatr;
        }

        /// <summary>Makes a spline of the degree through the points (only its points are kept) in the work part.</summary>
        public void CreateSplineThruPts(int degree, int periodicity, int numPoints, PtSlopeCrvatr[] pointData, double[] parameters,
            int saveDefData, out Tag splineTag)
        {
            if (degree < 1 || numPoints <= degree || pointData.Length < numPoints)
            {
                throw new ArgumentException("A spline of degree " + degree + " needs at least " + (degree + 1) + " points.");
            }
            var points = new Point3d[numPoints];
            for (int i = 0; i < numPoints; i++)
            {
                points[i] = new Point3d(pointData[i].point[0], pointData[i].point[1], pointData[i].point[2]);
            }
            Part work = Session.GetSession().Parts.Work ?? throw new InvalidOperationException("There is no work part.");
            splineTag = work.Curves.Add(new Spline(degree, points)).Tag;
        }
    }
}
