// Stand-in for CATIA V5's INFITF.Collection automation interface: only the members CallaZo calls.
namespace INFITF
{
    public interface Collection : AnyObject
    {
        int Count { get; }
    }
}
