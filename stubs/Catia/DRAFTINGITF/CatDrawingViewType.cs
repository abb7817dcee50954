// Stand-in for CATIA V5's DRAFTINGITF.CatDrawingViewType enumeration: only the members CallaZo calls.
namespace DRAFTINGITF
{
    public enum CatDrawingViewType
    {
        catFrontView,
        catIsometricView,
        catProjectionView,
        catSectionView,
        catSectionCutView,
        catDetailView
    }
}
