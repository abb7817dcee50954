// Stand-in for CATIA V5's PARTITF.Mirror automation interface: only the members CallaZo calls.
namespace PARTITF
{
    public interface Mirror : MECMOD.Shape
    {
    }
}
