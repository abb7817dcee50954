// Stand-in for CATIA V5's PARTITF.CatChamferPropagation enumeration: only the members CallaZo calls.
namespace PARTITF
{
    public enum CatChamferPropagation
    {
        catMinimalChamfer
    }
}
