// Stand-in for CATIA V5's PARTITF.Shell automation interface: only the members CallaZo calls.
namespace PARTITF
{
    public interface Shell : MECMOD.Shape
    {
        void AddFaceToRemove(INFITF.Reference face);
    }
}
