// Stand-in for CATIA V5's MECMOD.HybridBody automation interface: only the members CallaZo calls.
namespace MECMOD
{
    public interface HybridBody : INFITF.AnyObject
    {
        void AppendHybridShape(HybridShape shape);
        HybridShapes HybridShapes { get; }
    }
}
