// Stand-in for CATIA V5's HybridShapeTypeLib.HybridShapePlaneOffset automation interface: only the members CallaZo calls.
namespace HybridShapeTypeLib
{
    public interface HybridShapePlaneOffset : MECMOD.HybridShape
    {
    }
}
