// Stand-in for CATIA V5's HybridShapeTypeLib.HybridShapeLoft automation interface: only the members CallaZo calls.
namespace HybridShapeTypeLib
{
    public interface HybridShapeLoft : MECMOD.HybridShape
    {
        void AddSectionToLoft(INFITF.Reference section, int orientation, INFITF.Reference closingPoint);
        void AddGuide(INFITF.Reference guide);
    }
}
