// Stand-in for CATIA V5's MECMOD.CatConstraintStatus enumeration: only the members CallaZo calls.
namespace MECMOD
{
    public enum CatConstraintStatus
    {
        catCstStatusOK
    }
}
