// Stand-in for CATIA V5's INFITF.CatScriptLibraryType enumeration: only the members CallaZo calls.
namespace INFITF
{
    public enum CatScriptLibraryType
    {
        catScriptLibraryTypeDirectory
    }
}
