// Stand-in for CATIA V5's SPATypeLib.Conflict automation interface: only the members CallaZo calls.
namespace SPATypeLib
{
    public interface Conflict : INFITF.AnyObject
    {
        ProductStructureTypeLib.Product FirstProduct { get; }
        ProductStructureTypeLib.Product SecondProduct { get; }
        CatConflictType Type { get; }
        double Value { get; }
    }
}
