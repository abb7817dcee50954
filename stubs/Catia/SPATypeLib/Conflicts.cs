// Stand-in for CATIA V5's SPATypeLib.Conflicts automation interface: only the members CallaZo calls.
namespace SPATypeLib
{
    public interface Conflicts : INFITF.Collection
    {
        Conflict Item(ref object index);
    }
}
