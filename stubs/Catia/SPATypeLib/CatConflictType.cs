// Stand-in for CATIA V5's SPATypeLib.CatConflictType enumeration: only the members CallaZo calls.
namespace SPATypeLib
{
    public enum CatConflictType
    {
        catConflictTypeClash,
        catConflictTypeContact
    }
}
