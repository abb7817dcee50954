// Stand-in for CATIA V5's PARTITF.SketchBasedShape automation interface: only the members CallaZo calls.
namespace PARTITF
{
    public interface SketchBasedShape : MECMOD.Shape
    {
        MECMOD.Sketch Sketch { get; }
    }
}
