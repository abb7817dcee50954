// Stand-in for CATIA V5's HybridShapeTypeLib.HybridShapeDirection automation interface: only the members CallaZo calls.
namespace HybridShapeTypeLib
{
    public interface HybridShapeDirection : INFITF.AnyObject
    {
    }
}
