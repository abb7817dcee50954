// Stand-in for Siemens NX's NXOpen.GeometricUtilities.Limits: the start and end limits of an extrude or revolve.
namespace NXOpen.GeometricUtilities
{
    public class Limits
    {
        internal Limits(Part part)
        {
            StartExtend = new Extend(part);
            EndExtend = new Extend(part);
        }

        public Extend StartExtend { get; }

        public Extend EndExtend { get; }

        /// <summary>True to reach the end limit's distance on both sides.</summary>
        public bool SymmetricOption { get; set; }
    }
}
