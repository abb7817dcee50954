// Stand-in for Siemens NX's NXOpen.Positioning.ConstraintReference: what a constraint holds on one side, a component
// and the geometry of it (a face, an edge, or the component itself).
using NXOpen.Assemblies;

namespace NXOpen.Positioning
{
    public class ConstraintReference : NXObject
    {
        internal ConstraintReference(Component movable, NXObject geometry)
        {
            Movable = movable;
            Geometry = geometry;
        }

        internal Component Movable { get; }

        internal NXObject Geometry { get; }

        public NXObject GetMovableObject()
        {
            return Movable;
        }

        public NXObject GetGeometry()
        {
            return Geometry;
        }
    }
}
