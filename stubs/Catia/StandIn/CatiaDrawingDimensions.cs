// Stand-in for CATIA V5's DrawingDimensions collection (DRAFTINGITF.DrawingDimensions) of a view.
namespace Catia
{
    /// <summary>
    /// The dimensions of a view.
    /// </summary>
    public class CatiaDrawingDimensions : CatiaCollection<CatiaDrawingDimension>, DRAFTINGITF.DrawingDimensions
    {
        public CatiaDrawingDimensions(CatiaDrawingView view) : base(view)
        {
        }
    }
}
