// Stand-in for CATIA V5's PARTITF.CatChamferOrientation enumeration: only the members CallaZo calls.
namespace PARTITF
{
    public enum CatChamferOrientation
    {
        catNoReverseChamfer
    }
}
