// Stand-in for CATIA V5's Inertia (SPATypeLib.Inertia) of a solid with no material applied.
namespace Catia
{
    /// <summary>
    /// The mass of a solid at the density CATIA takes when no material is applied (1000 kg/m³).
    /// </summary>
    public class CatiaInertia : CatiaObject, SPATypeLib.Inertia
    {
        private readonly double _volumeMm3;

        public CatiaInertia(double volumeMm3)
        {
            _volumeMm3 = volumeMm3;
        }

        public double Density => 1000;

        /// <summary>Mass in kg.</summary>
        public double Mass => _volumeMm3 * 1e-9 * Density;
    }
}
