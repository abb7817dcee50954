// Stand-in for CATIA V5's MECMOD.CatConstraintOrientation enumeration: only the members CallaZo calls.
namespace MECMOD
{
    public enum CatConstraintOrientation
    {
        catCstOrientSame,
        catCstOrientOpposite
    }
}
