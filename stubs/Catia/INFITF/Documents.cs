// Stand-in for CATIA V5's INFITF.Documents automation interface: only the members CallaZo calls.
namespace INFITF
{
    public interface Documents : Collection
    {
        Document Item(ref object index);
        Document Add(ref string documentType);
        Document Add(string documentType);
        Document NewFrom(string fileName);
        Document Open(ref string fileName);
    }
}
