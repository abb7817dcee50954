// Stand-in for CATIA V5's PARTITF.DraftDomains automation interface: only the members CallaZo calls.
namespace PARTITF
{
    public interface DraftDomains : INFITF.Collection
    {
        DraftDomain Item(ref object index);
    }
}
