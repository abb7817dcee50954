// Stand-in for CATIA V5's Shapes collection of a body (MECMOD.Shapes).
namespace Catia
{
    /// <summary>
    /// The shapes (features) of a body, in the order they were built.
    /// </summary>
    public class CatiaShapes : CatiaCollection<CatiaShape>, MECMOD.Shapes
    {
        public CatiaShapes(CatiaBody body) : base(body)
        {
        }

        public MECMOD.Shape Item(ref object index) => Find(index);

        /// <summary>Deletes a feature; the part is rebuilt without it.</summary>
        public override bool Remove(CatiaObject item)
        {
            bool removed = base.Remove(item);
            if (removed)
            {
                ((CatiaBody)Parent).Part.Rebuild();
            }
            return removed;
        }
    }
}
