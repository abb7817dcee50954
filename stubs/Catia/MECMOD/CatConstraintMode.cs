// Stand-in for CATIA V5's MECMOD.CatConstraintMode enumeration: only the members CallaZo calls.
namespace MECMOD
{
    public enum CatConstraintMode
    {
        catCstModeDrivingDimension,
        catCstModeDrivenDimension
    }
}
