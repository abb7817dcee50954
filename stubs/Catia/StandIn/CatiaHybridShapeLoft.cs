// Stand-in for CATIA V5's HybridShapeLoft (HybridShapeTypeLib.HybridShapeLoft): the sections and guides of a
// multi-section solid.
namespace Catia
{
    /// <summary>
    /// The definition of a multi-section solid; what it is given is kept in the solid.
    /// </summary>
    public class CatiaHybridShapeLoft : CatiaObject, HybridShapeTypeLib.HybridShapeLoft
    {
        public CatiaHybridShapeLoft(CatiaLoft loft)
        {
            Parent = loft;
            Name = loft.Name;
        }

        public void AddSectionToLoft(INFITF.Reference section, int orientation, INFITF.Reference closingPoint) => ((CatiaLoft)Parent).AddSection(section);

        public void AddGuide(INFITF.Reference guide) => ((CatiaLoft)Parent).AddGuide(guide);
    }
}
