// Stand-in for CATIA V5's MECMOD.HybridBodies automation interface: only the members CallaZo calls.
namespace MECMOD
{
    public interface HybridBodies : INFITF.Collection
    {
        HybridBody Item(ref object index);
        HybridBody Add();
    }
}
