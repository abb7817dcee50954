// Stand-in for CATIA V5's PARTITF.CatHoleThreadStandard enumeration: only the members CallaZo calls.
namespace PARTITF
{
    public enum CatHoleThreadStandard
    {
        catHoleMetricThinPitch,
        catHoleMetricThickPitch
    }
}
