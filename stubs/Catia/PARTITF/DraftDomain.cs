// Stand-in for CATIA V5's PARTITF.DraftDomain automation interface: only the members CallaZo calls.
namespace PARTITF
{
    public interface DraftDomain : INFITF.AnyObject
    {
        void AddFaceToDraft(INFITF.Reference face);
    }
}
