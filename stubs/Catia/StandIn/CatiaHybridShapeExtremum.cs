// Stand-in for CATIA V5's extremum (HybridShapeTypeLib.HybridShapeExtremum): the furthest point of a solid along a
// direction.
using System;
using System.Linq;

namespace Catia
{
    /// <summary>
    /// The point of a body's solid furthest along a direction (maximum) or against it (minimum).
    /// </summary>
    public class CatiaHybridShapeExtremum : CatiaObject, HybridShapeTypeLib.HybridShapeExtremum
    {
        private readonly CatiaBody _body;
        private readonly double[] _direction;
        private readonly bool _maximum;

        public CatiaHybridShapeExtremum(CatiaBody body, double[] direction, bool maximum)
        {
            Name = "Extremum";
            _body = body;
            _direction = direction;
            _maximum = maximum;
        }

        internal override CatiaTopology Measured
        {
            get
            {
                if (_body.Points.Count == 0)
                {
                    throw new InvalidOperationException($"'{_body.Name}' has no solid to find an extremum of.");
                }
                var ordered = _body.Points.OrderBy(p => CatiaVector.Dot(p, _direction));
                return new CatiaTopology(SPATypeLib.CatMeasurableName.CatMeasurablePoint, _maximum ? ordered.Last() : ordered.First()) { Name = Name };
            }
        }
    }
}
