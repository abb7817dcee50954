// Stand-in for CATIA V5's PARTITF.CatLimitMode enumeration: only the members CallaZo calls.
namespace PARTITF
{
    public enum CatLimitMode
    {
        catOffsetLimit,
        catUpToNextLimit,
        catUpToLastLimit
    }
}
