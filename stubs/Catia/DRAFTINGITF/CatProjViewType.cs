// Stand-in for CATIA V5's DRAFTINGITF.CatProjViewType enumeration: only the members CallaZo calls.
namespace DRAFTINGITF
{
    public enum CatProjViewType
    {
        catTopView,
        catBottomView,
        catLeftView,
        catRightView,
        catRearView
    }
}
