// Stand-in for Siemens NX's NXOpen.SmartObject: geometry (points, curves, planes, directions) that NX keeps up to
// date with what it was made from; sketch geometry may be turned into reference (construction) geometry.
namespace NXOpen
{
    public class SmartObject : DisplayableObject
    {
        public enum VisibilityOption
        {
            Visible
        }

        public enum UpdateOption
        {
            WithinModeling
        }

        /// <summary>True for reference (construction) geometry of a sketch.</summary>
        internal bool IsReference { get; set; }

        public void SetVisibility(VisibilityOption visibility)
        {
        }
    }
}
