// Stand-in for CATIA V5's PARTITF.CatDraftMultiselectionMode enumeration: only the members CallaZo calls.
namespace PARTITF
{
    public enum CatDraftMultiselectionMode
    {
        catNoneDraftMultiselectionMode
    }
}
