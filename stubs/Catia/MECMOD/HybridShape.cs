// Stand-in for CATIA V5's MECMOD.HybridShape automation interface: only the members CallaZo calls.
namespace MECMOD
{
    public interface HybridShape : INFITF.AnyObject
    {
    }
}
