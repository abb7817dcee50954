// Stand-in for CATIA V5: the base of every object of the CATIA stand-in (INFITF.AnyObject).
using System.Collections.Generic;
using System.Linq;

namespace Catia
{
    /// <summary>
    /// An object of the stand-in: its name and the object it belongs to.
    /// </summary>
    public abstract class CatiaObject : INFITF.AnyObject
    {
        public virtual string Name { get; set; }

        public object Parent { get; internal set; }

        /// <summary>The CATIA type the selection reports for the object (e.g. <c>Part</c>).</summary>
        public virtual string TypeName => GetType().Name.Substring("Catia".Length);

        /// <summary>Colour (r, g, b) and opacity set through the selection's visual properties.</summary>
        internal int[] Color { get; set; }

        internal int Opacity { get; set; } = 255;

        /// <summary>The document the object belongs to; null outside documents.</summary>
        internal CatiaDocument Document
        {
            get
            {
                for (object owner = this; owner != null; owner = (owner as CatiaObject)?.Parent)
                {
                    if (owner is CatiaDocument document) return document;
                }
                return null;
            }
        }

        /// <summary>
        /// The object's topology of a searched type (e.g. <c>Topology.Face</c>), for <c>Selection.Search</c>;
        /// an object without geometry has none.
        /// </summary>
        internal virtual IEnumerable<INFITF.AnyObject> Topology(string type) => Enumerable.Empty<INFITF.AnyObject>();

        /// <summary>What the SPA workbench measures of the object; null when it cannot measure it.</summary>
        internal virtual CatiaTopology Measured => null;
    }
}
