// Stand-in for CATIA V5's INFITF.SystemService automation interface: only the members CallaZo calls.
namespace INFITF
{
    public interface SystemService : AnyObject
    {
        object ExecuteScript(ref string libraryName, CatScriptLibraryType libraryType, ref string programName, ref string functionName, object[] parameters);
    }
}
