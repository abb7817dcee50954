// Stand-in for Siemens NX's NXOpen.IParameterizedSurface: what face properties are measured over (a face).
namespace NXOpen
{
    public interface IParameterizedSurface
    {
    }
}
