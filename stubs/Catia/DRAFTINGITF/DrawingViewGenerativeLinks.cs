// Stand-in for CATIA V5's DRAFTINGITF.DrawingViewGenerativeLinks automation interface: only the members CallaZo calls.
namespace DRAFTINGITF
{
    public interface DrawingViewGenerativeLinks : INFITF.AnyObject
    {
        void CopyLinksTo(DrawingViewGenerativeLinks target);
    }
}
