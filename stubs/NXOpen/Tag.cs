// Stand-in for Siemens NX's NXOpen.Tag: the handle NX gives every object.
namespace NXOpen
{
    public enum Tag : uint
    {
        Null = 0
    }
}
