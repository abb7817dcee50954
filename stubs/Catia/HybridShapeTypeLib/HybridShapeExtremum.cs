// Stand-in for CATIA V5's HybridShapeTypeLib.HybridShapeExtremum automation interface: only the members CallaZo calls.
namespace HybridShapeTypeLib
{
    public interface HybridShapeExtremum : MECMOD.HybridShape
    {
    }
}
