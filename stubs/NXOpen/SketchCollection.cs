// Stand-in for Siemens NX's NXOpen.SketchCollection: a part's sketches, and the builders that make sketches and
// turn sketch geometry into reference geometry.
using System.Collections.Generic;
using System.Linq;
using NXOpen.Features;

namespace NXOpen
{
    public class SketchCollection
    {
        internal readonly List<Sketch> Sketches = new List<Sketch>();
        private readonly Part _part;

        internal SketchCollection(Part part)
        {
            _part = part;
        }

        public Sketch[] ToArray()
        {
            return Sketches.ToArray();
        }

        /// <summary>A builder of a new sketch (<paramref name="sketch"/> is null).</summary>
        public SketchInPlaceBuilder CreateSketchInPlaceBuilder2(Sketch sketch)
        {
            return new SketchInPlaceBuilder(_part);
        }

        public SketchConvertToFromReferenceBuilder CreateConvertToFromReferenceBuilder()
        {
            return new SketchConvertToFromReferenceBuilder(_part);
        }

        /// <summary>Deletes a sketch (also by its feature) or a sketch's point or curve; false when no sketch has it.</summary>
        internal bool Remove(TaggedObject taggedObject)
        {
            Sketch sketch = taggedObject as Sketch ?? (taggedObject as SketchFeature)?.Sketch;
            if (sketch == null)
            {
                return Sketches.Any(s => s.Remove(taggedObject as NXObject));
            }
            sketch.RemoveConstraints();
            return Sketches.Remove(sketch);
        }
    }
}
