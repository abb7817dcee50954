// Stand-in for CATIA V5's Axis2D (MECMOD.Axis2D): the absolute axis every sketch holds.
namespace Catia
{
    /// <summary>
    /// The absolute axis of a sketch, which CATIA lists first among its geometric elements.
    /// </summary>
    public class CatiaAxis2D : CatiaGeometry2D
    {
        public CatiaAxis2D() : base(new double[0])
        {
            Name = "AbsoluteAxis";
        }

        public override MECMOD.CatGeometricType GeometricType => MECMOD.CatGeometricType.catGeoTypeAxis2D;
    }
}
