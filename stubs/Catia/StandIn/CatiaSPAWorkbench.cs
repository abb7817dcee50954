// Stand-in for CATIA V5's SPA workbench (SPATypeLib.SPAWorkbench): measuring what a document's references name,
// the inertia of solids and the clashes between components.
using System;

namespace Catia
{
    /// <summary>
    /// The measuring workbench of a document. It measures faces, edges, points and solids; a face of a component is
    /// measured where the component's position puts it.
    /// </summary>
    public class CatiaSPAWorkbench : CatiaObject, SPATypeLib.SPAWorkbench
    {
        public CatiaSPAWorkbench(CatiaDocument document)
        {
            Parent = document;
            Name = "SPAWorkbench";
        }

        public SPATypeLib.Measurable GetMeasurable(INFITF.Reference measuredItem)
        {
            var target = ((measuredItem as CatiaReference)?.Target ?? measuredItem) as CatiaObject;
            CatiaTopology measured = target?.Measured ?? throw new ArgumentException($"CATIA cannot measure '{measuredItem?.DisplayName}'.");
            return new CatiaMeasurable(this, measured, (measuredItem as CatiaOccurrenceReference)?.Occurrence.Place.Components);
        }

        public SPATypeLib.Inertias Inertias => new CatiaInertias(this);

        public SPATypeLib.Clashes Clashes => new CatiaClashes(this);
    }
}
