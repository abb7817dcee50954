// Stand-in for CATIA V5's Conflict (SPATypeLib.Conflict) between two components.
namespace Catia
{
    /// <summary>
    /// A clash or contact between two components; the value is the overlap (negative, mm) of a clash.
    /// </summary>
    public class CatiaConflict : CatiaObject, SPATypeLib.Conflict
    {
        public CatiaConflict(CatiaProduct first, CatiaProduct second, SPATypeLib.CatConflictType type, double value)
        {
            FirstProduct = first;
            SecondProduct = second;
            Type = type;
            Value = value;
        }

        public ProductStructureTypeLib.Product FirstProduct { get; }

        public ProductStructureTypeLib.Product SecondProduct { get; }

        public SPATypeLib.CatConflictType Type { get; }

        public double Value { get; }
    }
}
