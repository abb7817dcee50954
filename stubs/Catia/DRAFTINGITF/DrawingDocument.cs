// Stand-in for CATIA V5's DRAFTINGITF.DrawingDocument automation interface: only the members CallaZo calls.
namespace DRAFTINGITF
{
    public interface DrawingDocument : INFITF.Document
    {
        DrawingSheets Sheets { get; }
    }
}
