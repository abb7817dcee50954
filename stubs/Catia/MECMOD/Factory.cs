// Stand-in for CATIA V5's MECMOD.Factory automation interface: only the members CallaZo calls.
namespace MECMOD
{
    public interface Factory : INFITF.AnyObject
    {
    }
}
