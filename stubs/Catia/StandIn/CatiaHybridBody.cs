// Stand-in for CATIA V5's HybridBody (MECMOD.HybridBody): a geometrical set and the wireframe elements in it.
namespace Catia
{
    /// <summary>
    /// A geometrical set of a part.
    /// </summary>
    public class CatiaHybridBody : CatiaObject, MECMOD.HybridBody
    {
        public CatiaHybridBody()
        {
            ShapeSet = new CatiaHybridShapes(this);
        }

        internal CatiaHybridShapes ShapeSet { get; }

        public MECMOD.HybridShapes HybridShapes => ShapeSet;

        /// <summary>Takes a shape the hybrid shape factory made, named <c>base name.n</c> from the name the factory gave it.</summary>
        public void AppendHybridShape(MECMOD.HybridShape shape)
        {
            Document?.Change();
            ShapeSet.Add((CatiaObject)shape, shape.Name);
        }
    }
}
