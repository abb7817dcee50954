// Stand-in for CATIA V5's PARTITF.CatFilletEdgePropagation enumeration: only the members CallaZo calls.
namespace PARTITF
{
    public enum CatFilletEdgePropagation
    {
        catTangencyFilletEdgePropagation
    }
}
