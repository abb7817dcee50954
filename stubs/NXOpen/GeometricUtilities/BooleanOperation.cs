// Stand-in for Siemens NX's NXOpen.GeometricUtilities.BooleanOperation: how a feature's body meets the target body.
namespace NXOpen.GeometricUtilities
{
    public class BooleanOperation
    {
        public enum BooleanType
        {
            Create,
            Unite,
            Subtract,
            Intersect
        }

        public BooleanType Type { get; set; }

        internal Body[] Targets { get; private set; } = new Body[0];

        public void SetTargetBodies(Body[] targetBodies)
        {
            Targets = targetBodies;
        }
    }
}
