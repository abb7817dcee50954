// Stand-in for CATIA V5's PARTITF.Prism automation interface: only the members CallaZo calls.
namespace PARTITF
{
    public interface Prism : SketchBasedShape
    {
        Limit FirstLimit { get; }
        Limit SecondLimit { get; }
        CatPrismOrientation DirectionOrientation { set; }
        bool IsSymmetric { set; }
    }
}
