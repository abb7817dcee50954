// Stand-in for CATIA V5's HybridShapeTypeLib.HybridShapePointCoord automation interface: only the members CallaZo calls.
namespace HybridShapeTypeLib
{
    public interface HybridShapePointCoord : MECMOD.HybridShape
    {
    }
}
