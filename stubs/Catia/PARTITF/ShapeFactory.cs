// Stand-in for CATIA V5's PARTITF.ShapeFactory automation interface: only the members CallaZo calls.
namespace PARTITF
{
    public interface ShapeFactory : MECMOD.Factory
    {
        MECMOD.Shape AddNewIntersect(MECMOD.Body body);
    }
}
