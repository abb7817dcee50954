// Stand-in for CATIA V5's HybridShapeFactory of a part (HybridShapeTypeLib.HybridShapeFactory).
using System;

namespace Catia
{
    /// <summary>
    /// Makes wireframe elements, which a geometrical set then takes (<c>AppendHybridShape</c>).
    /// </summary>
    public class CatiaHybridShapeFactory : CatiaObject, HybridShapeTypeLib.HybridShapeFactory
    {
        public CatiaHybridShapeFactory(CatiaPart part)
        {
            Parent = part;
            Name = "HybridShapeFactory";
        }

        public HybridShapeTypeLib.HybridShapePointCoord AddNewPointCoord(double x, double y, double z) =>
            throw new NotSupportedException("The CATIA stand-in makes no points yet.");

        public HybridShapeTypeLib.HybridShapeDirection AddNewDirectionByCoord(double x, double y, double z) =>
            throw new NotSupportedException("The CATIA stand-in makes no directions yet.");

        public HybridShapeTypeLib.HybridShapeLinePtDir AddNewLinePtDir(INFITF.Reference point, HybridShapeTypeLib.HybridShapeDirection direction,
            double start, double end, bool orientation) =>
            throw new NotSupportedException("The CATIA stand-in makes no lines yet.");

        public HybridShapeTypeLib.HybridShapePlaneOffset AddNewPlaneOffset(INFITF.Reference plane, double offset, bool orientation) =>
            new CatiaHybridShapePlaneOffset(plane?.Name ?? throw new ArgumentException("CATIA needs a plane to offset."), offset, orientation);
    }
}
