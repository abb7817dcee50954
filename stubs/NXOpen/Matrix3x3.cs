// Stand-in for Siemens NX's NXOpen.Matrix3x3: its rows are the X, Y and Z axes.
namespace NXOpen
{
    public struct Matrix3x3
    {
        public double Xx;
        public double Xy;
        public double Xz;
        public double Yx;
        public double Yy;
        public double Yz;
        public double Zx;
        public double Zy;
        public double Zz;

        internal static Matrix3x3 Identity => new Matrix3x3 { Xx = 1, Yy = 1, Zz = 1 };

        /// <summary>The point given in these axes, placed at <paramref name="origin"/>.</summary>
        internal Point3d Place(Point3d p, Point3d origin)
        {
            return new Point3d(
                origin.X + p.X * Xx + p.Y * Yx + p.Z * Zx,
                origin.Y + p.X * Xy + p.Y * Yy + p.Z * Zy,
                origin.Z + p.X * Xz + p.Y * Yz + p.Z * Zz);
        }
    }
}
