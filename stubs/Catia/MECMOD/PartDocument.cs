// Stand-in for CATIA V5's MECMOD.PartDocument automation interface: only the members CallaZo calls.
namespace MECMOD
{
    public interface PartDocument : INFITF.Document
    {
        Part Part { get; }
    }
}
