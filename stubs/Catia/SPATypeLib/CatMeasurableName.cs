// Stand-in for CATIA V5's SPATypeLib.CatMeasurableName enumeration: only the members CallaZo calls.
namespace SPATypeLib
{
    public enum CatMeasurableName
    {
        CatMeasurableCylinder,
        CatMeasurableSphere,
        CatMeasurableCone,
        CatMeasurablePlane,
        CatMeasurableCircle,
        CatMeasurableLine,
        CatMeasurablePoint,
        CatMeasurableCurve,
        CatMeasurableSurface,
        CatMeasurableVolume
    }
}
