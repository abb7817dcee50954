// Stand-in for CATIA V5's MECMOD.Sketches automation interface: only the members CallaZo calls.
namespace MECMOD
{
    public interface Sketches : INFITF.Collection
    {
        Sketch Item(ref object index);
        Sketch Add(INFITF.Reference plane);
    }
}
