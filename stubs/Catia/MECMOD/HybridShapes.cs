// Stand-in for CATIA V5's MECMOD.HybridShapes automation interface: only the members CallaZo calls.
namespace MECMOD
{
    public interface HybridShapes : INFITF.Collection
    {
        HybridShape Item(ref object index);
    }
}
