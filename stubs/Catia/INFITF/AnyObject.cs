// Stand-in for CATIA V5's INFITF.AnyObject automation interface: only the members CallaZo calls.
namespace INFITF
{
    public interface AnyObject
    {
        string Name { get; set; }
        object Parent { get; }
    }
}
