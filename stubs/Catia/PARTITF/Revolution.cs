// Stand-in for CATIA V5's PARTITF.Revolution automation interface: only the members CallaZo calls.
namespace PARTITF
{
    public interface Revolution : SketchBasedShape
    {
        KnowledgewareTypeLib.Angle FirstAngle { get; }
        KnowledgewareTypeLib.Angle SecondAngle { get; }
        INFITF.Reference RevoluteAxis { set; }
    }
}
