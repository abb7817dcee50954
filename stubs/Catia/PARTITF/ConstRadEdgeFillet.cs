// Stand-in for CATIA V5's PARTITF.ConstRadEdgeFillet automation interface: only the members CallaZo calls.
namespace PARTITF
{
    public interface ConstRadEdgeFillet : EdgeFillet
    {
        KnowledgewareTypeLib.Length Radius { get; }
    }
}
