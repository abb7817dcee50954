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

        /// <summary>A point at (x, y, z) in metres.</summary>
        public HybridShapeTypeLib.HybridShapePointCoord AddNewPointCoord(double x, double y, double z) => new CatiaHybridShapePointCoord(new[] { x, y, z });

        public HybridShapeTypeLib.HybridShapeDirection AddNewDirectionByCoord(double x, double y, double z) => new CatiaHybridShapeDirection(new[] { x, y, z });

        public HybridShapeTypeLib.HybridShapeLinePtDir AddNewLinePtDir(INFITF.Reference point, HybridShapeTypeLib.HybridShapeDirection direction,
            double start, double end, bool orientation)
        {
            var from = (point as CatiaReference)?.Target as CatiaHybridShapePointCoord ?? throw new ArgumentException("CATIA needs a point to put a line through.");
            double[] vector = ((CatiaHybridShapeDirection)direction).Vector;
            return new CatiaHybridShapeLinePtDir(from, orientation ? CatiaVector.Scale(vector, -1) : vector, start, end);
        }

        public HybridShapeTypeLib.HybridShapePlaneOffset AddNewPlaneOffset(INFITF.Reference plane, double offset, bool orientation) =>
            new CatiaHybridShapePlaneOffset(plane?.Name ?? throw new ArgumentException("CATIA needs a plane to offset."), offset, orientation);

        /// <summary>The extreme point of a body's solid along a direction: the maximum for 1, the minimum for 0.</summary>
        public HybridShapeTypeLib.HybridShapeExtremum AddNewExtremum(INFITF.Reference element, HybridShapeTypeLib.HybridShapeDirection direction, int maxOrMin)
        {
            var body = (element as CatiaReference)?.Target as CatiaBody ?? throw new ArgumentException($"CATIA finds extrema of solids, not of '{element?.DisplayName}'.");
            return new CatiaHybridShapeExtremum(body, ((CatiaHybridShapeDirection)direction).Vector, maxOrMin == 1);
        }
    }
}
