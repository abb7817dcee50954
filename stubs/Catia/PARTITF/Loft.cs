// Stand-in for CATIA V5's PARTITF.Loft automation interface: only the members CallaZo calls.
namespace PARTITF
{
    public interface Loft : MECMOD.Shape
    {
        MECMOD.HybridShape HybridShape { get; }
    }
}
