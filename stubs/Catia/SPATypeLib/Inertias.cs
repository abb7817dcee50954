// Stand-in for CATIA V5's SPATypeLib.Inertias automation interface: only the members CallaZo calls.
namespace SPATypeLib
{
    public interface Inertias : INFITF.Collection
    {
        Inertia Add(INFITF.AnyObject measured);
    }
}
