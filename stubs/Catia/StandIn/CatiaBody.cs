// Stand-in for CATIA V5's Body (MECMOD.Body): the shapes (features) built in it and its sketches.
namespace Catia
{
    /// <summary>
    /// A body of a part.
    /// </summary>
    public class CatiaBody : CatiaObject, MECMOD.Body
    {
        public CatiaBody()
        {
            ShapeSet = new CatiaShapes(this);
            SketchSet = new CatiaSketches(this);
        }

        internal CatiaShapes ShapeSet { get; }

        public MECMOD.Shapes Shapes => ShapeSet;

        internal CatiaSketches SketchSet { get; }

        public MECMOD.Sketches Sketches => SketchSet;
    }
}
