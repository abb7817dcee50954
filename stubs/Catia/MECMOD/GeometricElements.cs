// Stand-in for CATIA V5's MECMOD.GeometricElements automation interface: only the members CallaZo calls.
namespace MECMOD
{
    public interface GeometricElements : INFITF.Collection
    {
        GeometricElement Item(ref object index);
    }
}
