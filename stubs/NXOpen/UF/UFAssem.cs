// Stand-in for Siemens NX's NXOpen.UF.UFAssem: user-function calls on assembly instances. The instance behind an
// occurrence is the component of its part's own assembly that the occurrence stands for.
using System;
using NXOpen.Assemblies;
using NXOpen.Utilities;

namespace NXOpen.UF
{
    public class UFAssem
    {
        /// <summary>The instance behind the part occurrence; Tag.Null for the root, which stands for none.</summary>
        public Tag AskInstOfPartOcc(Tag partOcc)
        {
            var component = NXObjectManager.Get(partOcc) as Component
                ?? throw new ArgumentException("NX has no part occurrence of tag " + (uint)partOcc + ".");
            return component.Parent == null ? Tag.Null : component.Entry.Tag;
        }

        /// <summary>Places the instance in its parent at the origin, with the X and Y axes that the first six numbers of
        /// the csys give (part units).</summary>
        public void RepositionInstance(Tag instance, double[] origin, double[] csys)
        {
            var component = NXObjectManager.Get(instance) as Component;
            if (component == null || component.Entry != component || component.Parent == null)
            {
                throw new ArgumentException("NX has no instance of tag " + (uint)instance + ".");
            }
            Point3d x = Solid.Unit(new Point3d(csys[0], csys[1], csys[2])), y = Solid.Unit(new Point3d(csys[3], csys[4], csys[5]));
            Point3d z = Solid.Cross(x, y);
            component.Origin = new Point3d(origin[0], origin[1], origin[2]);
            component.Orientation = new Matrix3x3 { Xx = x.X, Xy = x.Y, Xz = x.Z, Yx = y.X, Yy = y.Y, Yz = y.Z, Zx = z.X, Zy = z.Y, Zz = z.Z };
            component.Changed();
        }
    }
}
