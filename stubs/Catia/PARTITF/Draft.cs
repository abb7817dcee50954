// Stand-in for CATIA V5's PARTITF.Draft automation interface: only the members CallaZo calls.
namespace PARTITF
{
    public interface Draft : MECMOD.Shape
    {
        DraftDomains DraftDomains { get; }
    }
}
