// Stand-in for CATIA V5's Shapes collection of a body (MECMOD.Shapes).
namespace Catia
{
    /// <summary>
    /// The shapes (features) of a body, in the order they were built.
    /// </summary>
    public class CatiaShapes : CatiaCollection<CatiaObject>, MECMOD.Shapes
    {
        public CatiaShapes(CatiaBody body) : base(body)
        {
        }

        public MECMOD.Shape Item(ref object index) => (MECMOD.Shape)Find(index);
    }
}
