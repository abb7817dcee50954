// Stand-in for CATIA V5's PARTITF.Revolution automation interface: only the members CallaZo calls.
namespace PARTITF
{
    public interface Revolution : MECMOD.Shape
    {
        KnowledgewareTypeLib.Dimension FirstAngle { get; }
        KnowledgewareTypeLib.Dimension SecondAngle { get; }
    }
}
