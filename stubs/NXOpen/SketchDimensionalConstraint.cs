// Stand-in for Siemens NX's NXOpen.SketchDimensionalConstraint: a dimension of a sketch, its value held by a part
// expression; as a reference (driven) dimension it only reports.
using NXOpen.Annotations;

namespace NXOpen
{
    public class SketchDimensionalConstraint : SketchConstraint
    {
        internal SketchDimensionalConstraint(Sketch.ConstraintType constraintType, (NXObject Geometry, int Point)[] geometry,
            Expression associatedExpression, Dimension associatedDimension)
            : base(constraintType, geometry)
        {
            AssociatedExpression = associatedExpression;
            AssociatedDimension = associatedDimension;
        }

        public Expression AssociatedExpression { get; }

        public Dimension AssociatedDimension { get; }
    }
}
