// Stand-in for CATIA V5's DRAFTINGITF.DrawingViewGenerativeBehavior automation interface: only the members CallaZo calls.
namespace DRAFTINGITF
{
    public interface DrawingViewGenerativeBehavior : INFITF.AnyObject
    {
        INFITF.AnyObject Document { get; set; }
        void DefineFrontView(double h1, double h2, double h3, double v1, double v2, double v3);
        void DefineIsometricView(double h1, double h2, double h3, double v1, double v2, double v3);
        void DefineProjectionView(DrawingViewGenerativeBehavior reference, CatProjViewType type);
        void DefineSectionView(object[] profile, ref string sectionType, ref string profileType, short side, DrawingViewGenerativeBehavior reference);
        void DefineCircularDetailView(double x, double y, double radius, DrawingViewGenerativeBehavior reference);
        void Update();
    }
}
