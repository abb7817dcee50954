// Stand-in for CATIA V5's MECMOD.Face automation interface: only the members CallaZo calls.
namespace MECMOD
{
    public interface Face : INFITF.Reference
    {
    }
}
