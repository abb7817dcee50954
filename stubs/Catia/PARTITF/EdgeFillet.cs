// Stand-in for CATIA V5's PARTITF.EdgeFillet automation interface: only the members CallaZo calls.
namespace PARTITF
{
    public interface EdgeFillet : MECMOD.Shape
    {
        void AddObjectToFillet(INFITF.Reference edge);
    }
}
