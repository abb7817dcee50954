// Stand-in for an edge of a CATIA V5 body, as Selection.Search("Topology.CGMEdge,sel") finds it and the SPA
// workbench measures it.
namespace Catia
{
    /// <summary>
    /// An edge a feature made: a line (its direction), a circle (its axis) or another curve; its length.
    /// </summary>
    public class CatiaEdge : CatiaTopology
    {
        public CatiaEdge(SPATypeLib.CatMeasurableName kind, double[] centre, double[] direction) : base(kind, centre, direction)
        {
        }
    }
}
