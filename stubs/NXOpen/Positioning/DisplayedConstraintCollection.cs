// Stand-in for Siemens NX's NXOpen.Positioning.DisplayedConstraintCollection: the constraints of a part's assembly.
using System.Linq;

namespace NXOpen.Positioning
{
    public class DisplayedConstraintCollection
    {
        private readonly ComponentPositioner _positioner;

        internal DisplayedConstraintCollection(ComponentPositioner positioner)
        {
            _positioner = positioner;
        }

        public DisplayedConstraint[] ToArray()
        {
            return _positioner.Constraints.Select(c => c.Displayed).ToArray();
        }
    }
}
