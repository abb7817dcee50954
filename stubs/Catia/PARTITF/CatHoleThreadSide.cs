// Stand-in for CATIA V5's PARTITF.CatHoleThreadSide enumeration: only the members CallaZo calls.
namespace PARTITF
{
    public enum CatHoleThreadSide
    {
        catRightThreadSide
    }
}
