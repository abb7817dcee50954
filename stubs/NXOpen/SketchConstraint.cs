// Stand-in for Siemens NX's NXOpen.SketchConstraint: a geometric constraint of a sketch, with the sketch objects it
// acts on and which of their points (a Sketch.ConstraintPointType, or for a dimension a Sketch.AssocType).
namespace NXOpen
{
    public class SketchConstraint : NXObject
    {
        internal SketchConstraint(Sketch.ConstraintType constraintType, (NXObject Geometry, int Point)[] geometry)
        {
            ConstraintType = constraintType;
            Geometry = geometry;
        }

        public Sketch.ConstraintType ConstraintType { get; }

        internal (NXObject Geometry, int Point)[] Geometry { get; }
    }
}
