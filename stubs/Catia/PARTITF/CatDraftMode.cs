// Stand-in for CATIA V5's PARTITF.CatDraftMode enumeration: only the members CallaZo calls.
namespace PARTITF
{
    public enum CatDraftMode
    {
        catStraightDraft
    }
}
