// Stand-in for Siemens NX's NXOpen.IBody: what mass properties are measured over (a body).
namespace NXOpen
{
    public interface IBody
    {
    }
}
