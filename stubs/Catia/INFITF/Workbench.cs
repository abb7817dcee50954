// Stand-in for CATIA V5's INFITF.Workbench automation interface: only the members CallaZo calls.
namespace INFITF
{
    public interface Workbench : AnyObject
    {
    }
}
