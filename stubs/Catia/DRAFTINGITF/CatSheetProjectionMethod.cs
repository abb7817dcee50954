// Stand-in for CATIA V5's DRAFTINGITF.CatSheetProjectionMethod enumeration: only the members CallaZo calls.
namespace DRAFTINGITF
{
    public enum CatSheetProjectionMethod
    {
        catFirstAngle,
        catThirdAngle
    }
}
