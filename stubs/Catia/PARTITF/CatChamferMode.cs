// Stand-in for CATIA V5's PARTITF.CatChamferMode enumeration: only the members CallaZo calls.
namespace PARTITF
{
    public enum CatChamferMode
    {
        catLengthAngleChamfer,
        catLengthLengthChamfer
    }
}
