// Stand-in for CATIA V5's HybridBody (MECMOD.HybridBody): a geometrical set and the wireframe elements in it.
using System.Collections.Generic;

namespace Catia
{
    /// <summary>
    /// A geometrical set of a part.
    /// </summary>
    public class CatiaHybridBody : CatiaObject, MECMOD.HybridBody
    {
        internal List<MECMOD.HybridShape> HybridShapes { get; } = new List<MECMOD.HybridShape>();

        public void AppendHybridShape(MECMOD.HybridShape shape) => HybridShapes.Add(shape);
    }
}
