// Stand-in for Siemens NX's NXOpen.GeometricUtilities.Extend: one limit of an extrude or revolve.
namespace NXOpen.GeometricUtilities
{
    public class Extend
    {
        internal Extend(Part part)
        {
            Value = part.Expressions.Loose();
        }

        public enum ExtendType
        {
            Value,
            UntilNext,
            ThroughAll
        }

        public ExtendType TrimType { get; set; }

        public Expression Value { get; }
    }
}
