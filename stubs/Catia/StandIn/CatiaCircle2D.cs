// Stand-in for CATIA V5's Circle2D (MECMOD.Circle2D): a circle or circular arc of a sketch.
namespace Catia
{
    /// <summary>
    /// A circle or arc, running counter-clockwise from its start to its end parameter (a closed circle from 0 to
    /// 2 pi). Data: <c>centre x, centre y, radius, start parameter, end parameter</c>.
    /// </summary>
    public class CatiaCircle2D : CatiaCurve2D, MECMOD.Circle2D
    {
        public CatiaCircle2D(double[] data) : base(data)
        {
        }

        public override MECMOD.CatGeometricType GeometricType => MECMOD.CatGeometricType.catGeoTypeCircle2D;
    }
}
