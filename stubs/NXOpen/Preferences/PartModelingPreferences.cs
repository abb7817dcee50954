// Stand-in for Siemens NX's NXOpen.Preferences.PartModelingPreferences: a part's modelling tolerances, NX's
// defaults: 0.01 mm (in part units) and 0.5 degrees.
namespace NXOpen.Preferences
{
    public class PartModelingPreferences
    {
        private readonly Part _part;

        internal PartModelingPreferences(Part part)
        {
            _part = part;
        }

        public double DistanceToleranceData => _part.PartUnits == Part.Units.Inches ? 0.01 / 25.4 : 0.01;

        public double AngleToleranceData => 0.5;
    }
}
