// Stand-in for Siemens NX's NXOpen.Positioning.DisplayedConstraint: a constraint as a part shows it.
namespace NXOpen.Positioning
{
    public class DisplayedConstraint : DisplayableObject
    {
        private readonly Constraint _constraint;

        internal DisplayedConstraint(Constraint constraint)
        {
            _constraint = constraint;
        }

        public Constraint GetConstraint()
        {
            return _constraint;
        }
    }
}
