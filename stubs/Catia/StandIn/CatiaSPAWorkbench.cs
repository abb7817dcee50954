// Stand-in for CATIA V5's SPA workbench (SPATypeLib.SPAWorkbench): measuring what a document's references name.
using System;

namespace Catia
{
    /// <summary>
    /// The measuring workbench of a document. It measures faces; a face of a component is measured where the
    /// component's position puts it.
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
            var face = (measuredItem as CatiaReference)?.Target as CatiaFace
                ?? throw new ArgumentException($"CATIA cannot measure '{measuredItem?.DisplayName}'.");
            return new CatiaMeasurable(this, face, (measuredItem as CatiaOccurrenceReference)?.Occurrence.Place.Components);
        }
    }
}
