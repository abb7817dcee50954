// Stand-in for CATIA V5's PARTITF.CatHoleType enumeration: only the members CallaZo calls.
namespace PARTITF
{
    public enum CatHoleType
    {
        catSimpleHole,
        catTaperedHole,
        catCounterboredHole,
        catCountersunkHole,
        catCounterdrilledHole
    }
}
