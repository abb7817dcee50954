// Stand-in for CATIA V5's DRAFTINGITF.DrawingSheets automation interface: only the members CallaZo calls.
namespace DRAFTINGITF
{
    public interface DrawingSheets : INFITF.Collection
    {
        DrawingSheet ActiveSheet { get; }
    }
}
