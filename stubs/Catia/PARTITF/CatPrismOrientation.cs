// Stand-in for CATIA V5's PARTITF.CatPrismOrientation enumeration: only the members CallaZo calls.
namespace PARTITF
{
    public enum CatPrismOrientation
    {
        catInverseOrientation
    }
}
