// Stand-in for Siemens NX's NXOpen.Sense: along a direction or against it.
namespace NXOpen
{
    public enum Sense
    {
        Forward,
        Reverse
    }
}
