// Stand-in for CATIA V5's Sketches collection of a body (MECMOD.Sketches).
using System;
using System.Collections.Generic;
using System.Linq;

namespace Catia
{
    /// <summary>
    /// The sketches of a body.
    /// </summary>
    public class CatiaSketches : CatiaCollection<CatiaSketch>, MECMOD.Sketches
    {
        public CatiaSketches(CatiaBody body) : base(body)
        {
        }

        public MECMOD.Sketch Item(ref object index) => Find(index);

        /// <summary>A new sketch on <paramref name="plane"/>, named <c>Sketch.n</c>.</summary>
        public MECMOD.Sketch Add(INFITF.Reference plane)
        {
            if (plane == null)
            {
                throw new ArgumentException("CATIA needs a plane to sketch on.");
            }
            Document?.Change();
            return Add(new CatiaSketch(plane), "Sketch");
        }

        internal IEnumerable<string[]> Records() => Items.SelectMany(s => s.Records(((CatiaObject)Parent).Name));
    }
}
