// Stand-in for CATIA V5's HybridShapeTypeLib.HybridShapeLinePtDir automation interface: only the members CallaZo calls.
namespace HybridShapeTypeLib
{
    public interface HybridShapeLinePtDir : MECMOD.HybridShape
    {
    }
}
