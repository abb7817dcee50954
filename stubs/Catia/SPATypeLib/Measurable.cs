// Stand-in for CATIA V5's SPATypeLib.Measurable automation interface: only the members CallaZo calls.
namespace SPATypeLib
{
    public interface Measurable : INFITF.AnyObject
    {
        CatMeasurableName GeometryName { get; }
        void GetCOG(object[] coordinates);
        void GetPlane(object[] components);
        void GetDirection(object[] direction);
        void GetAxis(object[] axis);
        void GetPointsOnAxis(object[] coordinates);
    }
}
