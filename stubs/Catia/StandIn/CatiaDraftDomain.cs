// Stand-in for CATIA V5's DraftDomain (PARTITF.DraftDomain): the faces a draft drafts.
namespace Catia
{
    /// <summary>
    /// A domain of a draft; the faces it is given are kept in the draft.
    /// </summary>
    public class CatiaDraftDomain : CatiaObject, PARTITF.DraftDomain
    {
        private readonly CatiaDraft _draft;

        public CatiaDraftDomain(CatiaDraft draft)
        {
            _draft = draft;
        }

        public void AddFaceToDraft(INFITF.Reference face) => _draft.AddFace(face);
    }
}
