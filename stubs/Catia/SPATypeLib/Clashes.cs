// Stand-in for CATIA V5's SPATypeLib.Clashes automation interface: only the members CallaZo calls.
namespace SPATypeLib
{
    public interface Clashes : INFITF.Collection
    {
        Clash Add();
    }
}
