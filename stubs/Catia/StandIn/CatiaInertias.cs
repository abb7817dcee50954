// Stand-in for CATIA V5's Inertias collection of the SPA workbench (SPATypeLib.Inertias).
using System;

namespace Catia
{
    /// <summary>
    /// The inertia measures made in a workbench.
    /// </summary>
    public class CatiaInertias : CatiaCollection<CatiaInertia>, SPATypeLib.Inertias
    {
        public CatiaInertias(CatiaSPAWorkbench workbench) : base(workbench)
        {
        }

        /// <summary>The inertia of a solid (a body).</summary>
        public SPATypeLib.Inertia Add(INFITF.AnyObject measured)
        {
            CatiaTopology solid = (measured as CatiaObject)?.Measured;
            if (solid?.Kind != SPATypeLib.CatMeasurableName.CatMeasurableVolume)
            {
                throw new ArgumentException($"CATIA cannot measure the inertia of '{measured?.Name}'.");
            }
            return Add(new CatiaInertia(solid.Volume), "Inertia");
        }
    }
}
