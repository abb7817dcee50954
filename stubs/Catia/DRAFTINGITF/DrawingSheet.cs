// Stand-in for CATIA V5's DRAFTINGITF.DrawingSheet automation interface: only the members CallaZo calls.
namespace DRAFTINGITF
{
    public interface DrawingSheet : INFITF.AnyObject
    {
        DrawingViews Views { get; }
        CatSheetProjectionMethod ProjectionMethod { get; }
        void GenerateDimensions();
    }
}
