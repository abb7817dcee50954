// Stand-in for CATIA V5's MECMOD.Shapes automation interface: only the members CallaZo calls.
namespace MECMOD
{
    public interface Shapes : INFITF.Collection
    {
        Shape Item(ref object index);
    }
}
