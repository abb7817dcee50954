// Stand-in for CATIA V5's OriginElements of a part (MECMOD.OriginElements).
namespace Catia
{
    /// <summary>
    /// The origin planes of a part.
    /// </summary>
    public class CatiaOriginElements : CatiaObject, MECMOD.OriginElements
    {
        public CatiaOriginElements(CatiaPart part)
        {
            Parent = part;
            Name = "OriginElements";
            PlaneXY = new CatiaPlane(this, "xy plane", new double[] { 0, 0, 1 });
            PlaneYZ = new CatiaPlane(this, "yz plane", new double[] { 1, 0, 0 });
            PlaneZX = new CatiaPlane(this, "zx plane", new double[] { 0, 1, 0 });
        }

        public INFITF.AnyObject PlaneXY { get; }

        public INFITF.AnyObject PlaneYZ { get; }

        public INFITF.AnyObject PlaneZX { get; }
    }
}
