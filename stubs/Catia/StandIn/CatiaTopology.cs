// Stand-in for CATIA V5: a face, edge, point or solid as CATIA's selection finds it and its SPA workbench measures it.
using System;

namespace Catia
{
    /// <summary>
    /// A piece of geometry: its kind, its centre (mm) and direction, and the sizes the SPA workbench gives back.
    /// </summary>
    public class CatiaTopology : CatiaObject, INFITF.Reference
    {
        public CatiaTopology(SPATypeLib.CatMeasurableName kind, double[] centre, double[] direction = null)
        {
            Kind = kind;
            Centre = centre;
            Direction = direction ?? new double[3];
        }

        internal SPATypeLib.CatMeasurableName Kind { get; }

        /// <summary>A plane's or curve's middle, the point of a cylinder's, cone's, circle's or sphere's axis at its middle, a solid's centre.</summary>
        internal double[] Centre { get; private set; }

        /// <summary>A plane's outer normal, a line's direction, a cylinder's, cone's or circle's axis.</summary>
        internal double[] Direction { get; private set; }

        /// <summary>A cylinder's, cone's (at its centre), circle's or sphere's radius (mm).</summary>
        internal double Radius { get; set; }

        /// <summary>A cone's half angle (radians).</summary>
        internal double Angle { get; set; }

        /// <summary>A face's area (mm²).</summary>
        internal double Area { get; set; }

        /// <summary>A face's perimeter or an edge's length (mm).</summary>
        internal double Length { get; set; }

        /// <summary>A cylinder's or cone's length along its axis (mm).</summary>
        internal double Extent { get; set; }

        /// <summary>A solid's volume (mm³).</summary>
        internal double Volume { get; set; }

        public string DisplayName => Name;

        internal override CatiaTopology Measured => this;

        /// <summary>Moves it: its centre as a point, its direction as a vector.</summary>
        internal void Move(Func<double[], double[]> point, Func<double[], double[]> vector)
        {
            Centre = point(Centre);
            Direction = CatiaVector.Unit(vector(Direction));
        }

        /// <summary>A moved copy of it.</summary>
        internal T Moved<T>(Func<double[], double[]> point, Func<double[], double[]> vector) where T : CatiaTopology
        {
            var copy = (T)MemberwiseClone();
            copy.Move(point, vector);
            return copy;
        }
    }
}
