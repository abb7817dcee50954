// Stand-in for CATIA V5's SPATypeLib.Clash automation interface: only the members CallaZo calls.
namespace SPATypeLib
{
    public interface Clash : INFITF.AnyObject
    {
        void Compute();
        Conflicts Conflicts { get; }
    }
}
