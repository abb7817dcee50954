// Stand-in for CATIA V5's MECMOD.OriginElements automation interface: only the members CallaZo calls.
namespace MECMOD
{
    public interface OriginElements : INFITF.AnyObject
    {
        INFITF.AnyObject PlaneXY { get; }
        INFITF.AnyObject PlaneYZ { get; }
        INFITF.AnyObject PlaneZX { get; }
    }
}
