// Stand-in for Siemens NX's NXOpen.SketchInPlaceBuilder: makes a sketch on a plane, its horizontal axis along a
// direction (projected onto the plane), its origin at the plane's point.
using System;

namespace NXOpen
{
    public class SketchInPlaceBuilder : Builder
    {
        private readonly Part _part;

        internal SketchInPlaceBuilder(Part part)
        {
            _part = part;
        }

        public Plane PlaneReference { get; set; }

        public Direction AxisReference { get; set; }

        internal override NXObject Build()
        {
            Plane plane = PlaneReference ?? throw new InvalidOperationException("Select the plane of the sketch.");
            Vector3d axis = AxisReference?.Vector ?? throw new InvalidOperationException("Select the horizontal axis of the sketch.");
            Vector3d n = Unit(plane.Normal);
            double along = axis.X * n.X + axis.Y * n.Y + axis.Z * n.Z;
            Vector3d x = Unit(new Vector3d(axis.X - along * n.X, axis.Y - along * n.Y, axis.Z - along * n.Z));
            var orientation = new Matrix3x3
            {
                Xx = x.X, Xy = x.Y, Xz = x.Z,
                Yx = n.Y * x.Z - n.Z * x.Y, Yy = n.Z * x.X - n.X * x.Z, Yz = n.X * x.Y - n.Y * x.X,
                Zx = n.X, Zy = n.Y, Zz = n.Z
            };
            var sketch = new Sketch(_part, BasePart.FirstFree("SKETCH_{0:000}", _part.Sketches.Sketches.ConvertAll(s => s.Name), 0),
                plane.Origin, orientation);
            _part.Sketches.Sketches.Add(sketch);
            _part.IsModified = true;
            return sketch;
        }

        private static Vector3d Unit(Vector3d v)
        {
            double length = Math.Sqrt(v.X * v.X + v.Y * v.Y + v.Z * v.Z);
            if (length < 1e-12)
            {
                throw new InvalidOperationException("The sketch's plane normal and horizontal axis must be non-zero and not parallel.");
            }
            return new Vector3d(v.X / length, v.Y / length, v.Z / length);
        }
    }
}
