// Stand-in for CATIA V5's Clashes collection of the SPA workbench (SPATypeLib.Clashes).
namespace Catia
{
    /// <summary>
    /// The clash analyses made in a workbench.
    /// </summary>
    public class CatiaClashes : CatiaCollection<CatiaClash>, SPATypeLib.Clashes
    {
        public CatiaClashes(CatiaSPAWorkbench workbench) : base(workbench)
        {
        }

        public SPATypeLib.Clash Add() => Add(new CatiaClash(), "Interference");
    }
}
