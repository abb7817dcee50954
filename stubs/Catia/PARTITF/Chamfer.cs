// Stand-in for CATIA V5's PARTITF.Chamfer automation interface: only the members CallaZo calls.
namespace PARTITF
{
    public interface Chamfer : MECMOD.Shape
    {
        void AddElementToChamfer(INFITF.Reference edge);
        KnowledgewareTypeLib.Length Length1 { get; }
        KnowledgewareTypeLib.Length Length2 { get; }
        KnowledgewareTypeLib.Angle Angle { get; }
    }
}
