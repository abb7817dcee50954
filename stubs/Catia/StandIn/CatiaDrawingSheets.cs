// Stand-in for CATIA V5's DrawingSheets collection (DRAFTINGITF.DrawingSheets) of a drawing.
namespace Catia
{
    /// <summary>
    /// The sheets of a drawing: a new drawing has one, <c>Sheet.1</c>, which is the active one.
    /// </summary>
    public class CatiaDrawingSheets : CatiaCollection<CatiaDrawingSheet>, DRAFTINGITF.DrawingSheets
    {
        public CatiaDrawingSheets(CatiaDrawingDocument drawing) : base(drawing)
        {
            Add(new CatiaDrawingSheet(), "Sheet");
        }

        public DRAFTINGITF.DrawingSheet ActiveSheet => Items[0];
    }
}
