// Stand-in for CATIA V5's MECMOD.Bodies automation interface: only the members CallaZo calls.
namespace MECMOD
{
    public interface Bodies : INFITF.Collection
    {
        Body Item(ref object index);
        Body Add();
    }
}
