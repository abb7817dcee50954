// Stand-in for CATIA V5's PARTITF.CatDraftNeutralPropagationMode enumeration: only the members CallaZo calls.
namespace PARTITF
{
    public enum CatDraftNeutralPropagationMode
    {
        catNoneDraftNeutralPropagationMode
    }
}
