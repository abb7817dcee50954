// Stand-in for CATIA V5's PARTITF.Sweep automation interface: only the members CallaZo calls.
namespace PARTITF
{
    public interface Sweep : SketchBasedShape
    {
    }
}
