// Stand-in for CATIA V5's INFITF.Position automation interface: only the members CallaZo calls.
namespace INFITF
{
    public interface Position : AnyObject
    {
        void GetComponents(object[] components);
        void SetComponents(object[] components);
    }
}
