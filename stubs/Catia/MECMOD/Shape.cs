// Stand-in for CATIA V5's MECMOD.Shape automation interface: only the members CallaZo calls.
namespace MECMOD
{
    public interface Shape : INFITF.AnyObject
    {
    }
}
