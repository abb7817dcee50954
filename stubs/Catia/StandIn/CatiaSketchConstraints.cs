// Stand-in for CATIA V5's Constraints collection of a sketch (MECMOD.Constraints).
using System;
using System.Linq;

namespace Catia
{
    /// <summary>
    /// The constraints and dimensions of a sketch, on its points and curves.
    /// </summary>
    public class CatiaSketchConstraints : CatiaCollection<CatiaSketchConstraint>, MECMOD.Constraints
    {
        public CatiaSketchConstraints(CatiaSketch sketch) : base(sketch)
        {
        }

        public MECMOD.Constraint Item(ref object index) => Find(index);

        public MECMOD.Constraint AddMonoEltCst(MECMOD.CatConstraintType type, INFITF.Reference element) => Add(type, element);

        public MECMOD.Constraint AddBiEltCst(MECMOD.CatConstraintType type, INFITF.Reference first, INFITF.Reference second) =>
            Add(type, first, second);

        public void Remove(ref object index)
        {
            CatiaSketchConstraint constraint = Find(index);
            Document?.Change();
            Remove(constraint);
        }

        /// <summary>A new constraint named after its type (<c>Length.1</c>), on elements of this sketch only.</summary>
        private CatiaSketchConstraint Add(MECMOD.CatConstraintType type, params INFITF.Reference[] elements)
        {
            var sketch = (CatiaSketch)Parent;
            if (!elements.All(e => (e as CatiaReference)?.Target is CatiaGeometry2D geometry && sketch.Elements.Items.Contains(geometry)))
            {
                throw new ArgumentException($"CATIA constrains in '{sketch.Name}' only its own points and curves.");
            }
            return Add(new CatiaSketchConstraint(type, elements.Cast<CatiaReference>()), type.ToString().Substring("catCstType".Length));
        }
    }
}
