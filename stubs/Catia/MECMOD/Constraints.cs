// Stand-in for CATIA V5's MECMOD.Constraints automation interface: only the members CallaZo calls.
namespace MECMOD
{
    public interface Constraints : INFITF.Collection
    {
        Constraint Item(ref object index);
        Constraint AddMonoEltCst(CatConstraintType type, INFITF.Reference element);
        Constraint AddBiEltCst(CatConstraintType type, INFITF.Reference first, INFITF.Reference second);
        void Remove(ref object index);
    }
}
