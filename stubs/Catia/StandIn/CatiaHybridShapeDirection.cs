// Stand-in for CATIA V5's direction by coordinates (HybridShapeTypeLib.HybridShapeDirection).
namespace Catia
{
    /// <summary>
    /// A direction; the elements made with it keep it.
    /// </summary>
    public class CatiaHybridShapeDirection : CatiaObject, HybridShapeTypeLib.HybridShapeDirection
    {
        public CatiaHybridShapeDirection(double[] vector)
        {
            Name = "Direction";
            Vector = CatiaVector.Unit(vector);
        }

        internal double[] Vector { get; }
    }
}
