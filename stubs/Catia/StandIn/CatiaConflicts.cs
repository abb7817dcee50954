// Stand-in for CATIA V5's Conflicts collection of a clash analysis (SPATypeLib.Conflicts).
namespace Catia
{
    /// <summary>
    /// The conflicts a clash analysis found.
    /// </summary>
    public class CatiaConflicts : CatiaCollection<CatiaConflict>, SPATypeLib.Conflicts
    {
        public CatiaConflicts(CatiaClash clash) : base(clash)
        {
        }

        public SPATypeLib.Conflict Item(ref object index) => Find(index);
    }
}
