// Stand-in for CATIA V5's PARTITF.Hole automation interface: only the members CallaZo calls.
namespace PARTITF
{
    public interface Hole : MECMOD.Shape
    {
        KnowledgewareTypeLib.Dimension Diameter { get; }
        CatHoleThreadingMode ThreadingMode { get; set; }
        void CreateStandardThreadDesignTable(CatHoleThreadStandard standard);
        KnowledgewareTypeLib.Dimension ThreadDiameter { get; }
        KnowledgewareTypeLib.Dimension ThreadPitch { get; }
        KnowledgewareTypeLib.Dimension ThreadDepth { get; }
        CatHoleThreadSide ThreadSide { get; set; }
        void Reverse();
    }
}
