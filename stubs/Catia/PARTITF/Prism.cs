// Stand-in for CATIA V5's PARTITF.Prism automation interface: only the members CallaZo calls.
namespace PARTITF
{
    public interface Prism : MECMOD.Shape
    {
        Limit FirstLimit { get; }
        CatPrismOrientation DirectionOrientation { get; set; }
        bool IsSymmetric { get; set; }
    }
}
