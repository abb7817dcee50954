// Stand-in for CATIA V5's PARTITF.CatHoleThreadingMode enumeration: only the members CallaZo calls.
namespace PARTITF
{
    public enum CatHoleThreadingMode
    {
        catThreadedHoleThreading,
        catSmoothHoleThreading
    }
}
