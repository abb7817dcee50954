// Stand-in for CATIA V5's DrawingViews collection (DRAFTINGITF.DrawingViews) of a sheet.
namespace Catia
{
    /// <summary>
    /// The views of a sheet.
    /// </summary>
    public class CatiaDrawingViews : CatiaCollection<CatiaDrawingView>, DRAFTINGITF.DrawingViews
    {
        public CatiaDrawingViews(CatiaDrawingSheet sheet) : base(sheet)
        {
        }

        public DRAFTINGITF.DrawingView Item(ref object index) => Find(index);

        /// <summary>A new, empty view named <paramref name="viewName"/>, at the sheet's origin, scale 1.</summary>
        public DRAFTINGITF.DrawingView Add(ref string viewName)
        {
            Document.Change();
            CatiaDrawingView view = Add(new CatiaDrawingView());
            view.Name = viewName;
            return view;
        }
    }
}
