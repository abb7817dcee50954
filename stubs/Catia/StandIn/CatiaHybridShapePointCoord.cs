// Stand-in for CATIA V5's point by coordinates (HybridShapeTypeLib.HybridShapePointCoord).
using System.Linq;

namespace Catia
{
    /// <summary>
    /// A point given by its coordinates, in metres as the automation gives them. Record: <c>PointCoord, name, "x y z"</c>.
    /// </summary>
    public class CatiaHybridShapePointCoord : CatiaObject, HybridShapeTypeLib.HybridShapePointCoord
    {
        public CatiaHybridShapePointCoord(double[] metres)
        {
            Name = "Point";
            Metres = metres;
        }

        internal double[] Metres { get; }

        internal double[] Millimetres => Metres.Select(v => v * 1000).ToArray();

        internal override CatiaTopology Measured => new CatiaTopology(SPATypeLib.CatMeasurableName.CatMeasurablePoint, Millimetres) { Name = Name };

        internal string[] Record() => new[] { "PointCoord", Name, ModelFile.Numbers(Metres) };
    }
}
