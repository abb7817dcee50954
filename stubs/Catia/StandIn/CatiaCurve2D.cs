// Stand-in for CATIA V5's Curve2D (MECMOD.Curve2D): a curve of a sketch and the points it ends at.
using System.Collections.Generic;
using System.Linq;

namespace Catia
{
    /// <summary>
    /// A curve of a sketch; its start and end points are points of the same sketch, shared where curves meet.
    /// </summary>
    public abstract class CatiaCurve2D : CatiaGeometry2D, MECMOD.Curve2D
    {
        protected CatiaCurve2D(double[] data) : base(data)
        {
        }

        public MECMOD.Point2D StartPoint { get; set; }

        public MECMOD.Point2D EndPoint { get; set; }

        internal override IEnumerable<CatiaPoint2D> Points => new[] { StartPoint as CatiaPoint2D, EndPoint as CatiaPoint2D };

        internal override void Link(IList<CatiaPoint2D> points)
        {
            StartPoint = points.ElementAtOrDefault(0);
            EndPoint = points.ElementAtOrDefault(1);
        }
    }
}
