// Stand-in for CATIA V5's INFITF.SelectedElement automation interface: only the members CallaZo calls.
namespace INFITF
{
    public interface SelectedElement : AnyObject
    {
        AnyObject Value { get; }
        Reference Reference { get; }
        string Type { get; }
    }
}
