// Stand-in for CATIA V5's DRAFTINGITF.DrawingDimensions automation interface: only the members CallaZo calls.
namespace DRAFTINGITF
{
    public interface DrawingDimensions : INFITF.Collection
    {
    }
}
