// Stand-in for Siemens NX's NXOpen.Features.Hole: a simple hole feature, its diameter, depth and tip angle kept
// (part units, degrees) and given back as expressions; the model text holds them as the feature's data.
namespace NXOpen.Features
{
    public class Hole : Feature
    {
        private readonly Part _part;
        private readonly double[] _size;

        internal Hole(Part part, string featureName, double[] size)
            : base(part, featureName)
        {
            _part = part;
            _size = size;
        }

        public enum Subtype
        {
            Simple,
            Counterbored,
            Countersunk
        }

        /// <summary>A simple hole has no counterbore; null.</summary>
        public Expression CounterboreDepth => null;

        /// <summary>A simple hole has no counterbore; null.</summary>
        public Expression CounterboreDiameter => null;

        /// <summary>A simple hole has no countersink; null.</summary>
        public Expression CountersinkAngle => null;

        internal override string Data => BasePart.Format(_size);

        public Subtype GetSubtype()
        {
            return Subtype.Simple;
        }

        public void GetSimpleHole(out Expression diameter, out Expression depth, out Expression tipAngle)
        {
            diameter = Size(0);
            depth = Size(1);
            tipAngle = Size(2);
        }

        private Expression Size(int index)
        {
            return _part.Expressions.Loose(BasePart.Format(_size[index]));
        }
    }
}
