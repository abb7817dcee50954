// Stand-in for Siemens NX's NXOpen.Section: the curves (or points) a feature is made from, chained into profiles
// within its chaining tolerance (part units).
using System.Collections.Generic;
using System.Linq;

namespace NXOpen
{
    public class Section : NXObject
    {
        private readonly Part _part;

        internal Section(Part part)
        {
            _part = part;
        }

        public enum Mode
        {
            Create
        }

        public double DistanceTolerance { get; set; }

        public double ChainingTolerance { get; set; }

        public double AngleTolerance { get; set; }

        internal List<NXObject> Objects { get; } = new List<NXObject>();

        public void AddToSection(SelectionIntentRule[] rules, NXObject seed, NXObject startConnector, NXObject endConnector, Point3d helpPoint,
            Mode mode, bool chainWithinFeature)
        {
            Objects.AddRange(rules.SelectMany(r => r.Objects).Where(o => !Objects.Contains(o)).Distinct());
        }

        /// <summary>The sketches that hold the section's curves or points.</summary>
        internal Sketch[] Sketches => _part.Sketches.Sketches.Where(s => Objects.Any(s.Geometry.Contains)).ToArray();

        /// <summary>The profiles of the section's curves, closed ones turned about <paramref name="normal"/>, else about their sketch's normal.</summary>
        internal List<Profile> Profiles(Point3d? normal = null)
        {
            Matrix3x3 m = Sketches.FirstOrDefault()?.Orientation.Element ?? Matrix3x3.Identity;
            return Profile.Chain(Objects.OfType<Curve>(), normal ?? new Point3d(m.Zx, m.Zy, m.Zz), ChainingTolerance > 0 ? ChainingTolerance : 1e-6);
        }
    }
}
