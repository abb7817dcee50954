// Stand-in for CATIA V5's HybridShapeTypeLib.HybridShapeFactory automation interface: only the members CallaZo calls.
namespace HybridShapeTypeLib
{
    public interface HybridShapeFactory : MECMOD.Factory
    {
        HybridShapePointCoord AddNewPointCoord(double x, double y, double z);
        HybridShapeDirection AddNewDirectionByCoord(double x, double y, double z);
        HybridShapeLinePtDir AddNewLinePtDir(INFITF.Reference point, HybridShapeDirection direction, double start, double end, bool orientation);
        HybridShapePlaneOffset AddNewPlaneOffset(INFITF.Reference plane, double offset, bool orientation);
        HybridShapeExtremum AddNewExtremum(INFITF.Reference element, HybridShapeDirection direction, int maxOrMin);
    }
}
