// Stand-in for CATIA V5's DraftDomains collection of a draft (PARTITF.DraftDomains).
namespace Catia
{
    /// <summary>
    /// The domains of a draft: the one its faces are drafted in.
    /// </summary>
    public class CatiaDraftDomains : CatiaCollection<CatiaDraftDomain>, PARTITF.DraftDomains
    {
        public CatiaDraftDomains(CatiaDraft draft) : base(draft)
        {
            Add(new CatiaDraftDomain(draft), "DraftDomain");
        }

        public PARTITF.DraftDomain Item(ref object index) => Find(index);
    }
}
