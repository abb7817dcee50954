// Stand-in for CATIA V5's MECMOD.Body automation interface: only the members CallaZo calls.
namespace MECMOD
{
    public interface Body : INFITF.AnyObject
    {
        Shapes Shapes { get; }
        Sketches Sketches { get; }
    }
}
