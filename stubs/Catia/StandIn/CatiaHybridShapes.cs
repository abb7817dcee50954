// Stand-in for CATIA V5's HybridShapes collection of a geometrical set (MECMOD.HybridShapes).
using System.Collections.Generic;
using System.Linq;

namespace Catia
{
    /// <summary>
    /// The wireframe elements of a geometrical set.
    /// </summary>
    public class CatiaHybridShapes : CatiaCollection<CatiaObject>, MECMOD.HybridShapes
    {
        public CatiaHybridShapes(CatiaHybridBody set) : base(set)
        {
        }

        public MECMOD.HybridShape Item(ref object index) => (MECMOD.HybridShape)Find(index);

        internal IEnumerable<string[]> Records() => Items.Select(i => (i as CatiaHybridShapePlaneOffset)?.Record()
            ?? (i as CatiaHybridShapePointCoord)?.Record() ?? (i as CatiaHybridShapeLinePtDir)?.Record()).Where(r => r != null);
    }
}
