// Stand-in for CATIA V5's 2D geometry (MECMOD.Geometry2D): what every point and curve of a sketch keeps.
using System.Collections.Generic;
using System.Linq;

namespace Catia
{
    /// <summary>
    /// A point or curve of a sketch. Its coordinates are in mm in the sketch's axis (<see cref="CatiaSketch.AxisData"/>),
    /// its angle parameters in radians. Record: <c>kind, name, construction ("1"), its numbers, the names of the
    /// points it uses</c>.
    /// </summary>
    public abstract class CatiaGeometry2D : CatiaObject, MECMOD.Geometry2D
    {
        protected CatiaGeometry2D(double[] data)
        {
            Data = data;
        }

        public abstract MECMOD.CatGeometricType GeometricType { get; }

        public bool Construction { get; set; }

        /// <summary>The numbers that define it; each kind says which.</summary>
        internal double[] Data { get; }

        /// <summary>The sketch points it uses: a curve's start and end points, a spline's control points.</summary>
        internal virtual IEnumerable<CatiaPoint2D> Points => Enumerable.Empty<CatiaPoint2D>();

        /// <summary>Uses the points a record names (null where it names none).</summary>
        internal virtual void Link(IList<CatiaPoint2D> points)
        {
        }

        internal string[] Record()
        {
            return new[] { TypeName, Name, Construction ? "1" : string.Empty, CatiaSketch.Numbers(Data) }
                .Concat(Points.Select(p => p?.Name ?? string.Empty)).ToArray();
        }
    }
}
