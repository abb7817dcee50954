// Stand-in for Siemens NX's NXOpen.Curve: the base of lines, arcs, ellipses and splines. Their coordinates are in
// part units, in the part's absolute space.
namespace NXOpen
{
    public abstract class Curve : SmartObject
    {
    }
}
