// Stand-in for CATIA V5's PARTITF.Limit automation interface: only the members CallaZo calls.
namespace PARTITF
{
    public interface Limit : INFITF.AnyObject
    {
        CatLimitMode LimitMode { set; }
        KnowledgewareTypeLib.Length Dimension { get; }
    }
}
