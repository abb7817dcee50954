// Stand-in for CATIA V5's PARTITF.CatHoleBottomType enumeration: only the members CallaZo calls.
namespace PARTITF
{
    public enum CatHoleBottomType
    {
        catFlatHoleBottom,
        catVHoleBottom
    }
}
