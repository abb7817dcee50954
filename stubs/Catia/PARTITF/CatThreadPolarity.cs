// Stand-in for CATIA V5's PARTITF.CatThreadPolarity enumeration: only the members CallaZo calls.
namespace PARTITF
{
    public enum CatThreadPolarity
    {
        catTap,
        catThread
    }
}
