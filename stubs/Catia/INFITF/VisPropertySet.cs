// Stand-in for CATIA V5's INFITF.VisPropertySet automation interface: only the members CallaZo calls.
namespace INFITF
{
    public interface VisPropertySet : AnyObject
    {
        void SetRealColor(int red, int green, int blue, int inheritance);
        void SetRealOpacity(int opacity, int inheritance);
    }
}
