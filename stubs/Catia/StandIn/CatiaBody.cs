// Stand-in for CATIA V5's Body (MECMOD.Body): the shapes (features) built in it, its sketches and the faces they give it.
using System.Collections.Generic;
using System.Linq;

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
            Faces = new CatiaCollection<CatiaFace>(this);
        }

        internal CatiaCollection<CatiaFace> Faces { get; }

        internal CatiaShapes ShapeSet { get; }

        public MECMOD.Shapes Shapes => ShapeSet;

        internal CatiaSketches SketchSet { get; }

        public MECMOD.Sketches Sketches => SketchSet;

        internal override IEnumerable<INFITF.AnyObject> Topology(string type) => type == "Topology.Face" ? Faces.Items : Enumerable.Empty<INFITF.AnyObject>();
    }
}
