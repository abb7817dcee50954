// Stand-in for CATIA V5's INFITF.Reference automation interface: only the members CallaZo calls.
namespace INFITF
{
    public interface Reference : AnyObject
    {
        string DisplayName { get; }
    }
}
