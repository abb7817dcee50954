// Stand-in for CATIA V5's PARTITF.Thread automation interface: only the members CallaZo calls.
namespace PARTITF
{
    public interface Thread : MECMOD.Shape
    {
        double Diameter { set; }
        double Pitch { set; }
        double Depth { set; }
        void SetExplicitPolarity(CatThreadPolarity polarity);
    }
}
