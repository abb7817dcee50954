// Stand-in for CATIA V5's MECMOD.Sketch automation interface: only the members CallaZo calls.
namespace MECMOD
{
    public interface Sketch : INFITF.AnyObject
    {
        GeometricElements GeometricElements { get; }
        Constraints Constraints { get; }
        Factory2D OpenEdition();
        void CloseEdition();
        void SetAbsoluteAxisData(object[] axisData);
    }
}
