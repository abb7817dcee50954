// Stand-in for CATIA V5's SPATypeLib.Inertia automation interface: only the members CallaZo calls.
namespace SPATypeLib
{
    public interface Inertia : INFITF.AnyObject
    {
        double Mass { get; }
        double Density { get; }
    }
}
