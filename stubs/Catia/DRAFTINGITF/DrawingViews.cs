// Stand-in for CATIA V5's DRAFTINGITF.DrawingViews automation interface: only the members CallaZo calls.
namespace DRAFTINGITF
{
    public interface DrawingViews : INFITF.Collection
    {
        DrawingView Item(ref object index);
        DrawingView Add(ref string viewName);
    }
}
