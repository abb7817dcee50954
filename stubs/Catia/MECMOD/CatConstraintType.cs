// Stand-in for CATIA V5's MECMOD.CatConstraintType enumeration: only the members CallaZo calls.
namespace MECMOD
{
    public enum CatConstraintType
    {
        catCstTypeReference,
        catCstTypeDistance,
        catCstTypeOn,
        catCstTypeTangency,
        catCstTypeLength,
        catCstTypeAngle,
        catCstTypeParallelism,
        catCstTypeHorizontality,
        catCstTypePerpendicularity,
        catCstTypeVerticality,
        catCstTypeRadius,
        catCstTypeSymmetry,
        catCstTypeMidPoint,
        catCstTypeConcentric
    }
}
