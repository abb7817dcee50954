// Stand-in for CATIA V5's GeometricElements collection of a sketch (MECMOD.GeometricElements).
using System.Collections.Generic;
using System.Linq;

namespace Catia
{
    /// <summary>
    /// The points and curves of a sketch, in the order they were created; CATIA lists the sketch's absolute axis
    /// before them.
    /// </summary>
    public class CatiaGeometricElements : CatiaCollection<CatiaGeometry2D>, MECMOD.GeometricElements
    {
        private readonly CatiaAxis2D _axis;

        public CatiaGeometricElements(CatiaSketch sketch) : base(sketch)
        {
            _axis = new CatiaAxis2D { Parent = this };
        }

        internal override List<CatiaGeometry2D> Listed => new CatiaGeometry2D[] { _axis }.Concat(Items).ToList();

        public MECMOD.GeometricElement Item(ref object index) => Find(index);

        /// <summary>
        /// Removes an element as CATIA deletes it: with the points that only it used, and with the sketch's
        /// constraints on any of them; curves that ended at a removed point no longer do.
        /// </summary>
        public override bool Remove(CatiaObject item)
        {
            if (!(item is CatiaGeometry2D element) || !Items.Remove(element))
            {
                return false;
            }
            var removed = new List<CatiaGeometry2D> { element };
            foreach (CatiaPoint2D point in element.Points.Where(p => p != null).Distinct().ToList())
            {
                if (!Items.Any(e => e.Points.Contains(point)) && Items.Remove(point))
                {
                    removed.Add(point);
                }
            }
            foreach (CatiaCurve2D curve in Items.OfType<CatiaCurve2D>())
            {
                if (curve.StartPoint == element) curve.StartPoint = null;
                if (curve.EndPoint == element) curve.EndPoint = null;
            }
            ((CatiaSketch)Parent).ConstraintSet.Items.RemoveAll(c => c.Elements.Any(r => removed.Contains(r.Target)));
            return true;
        }
    }
}
