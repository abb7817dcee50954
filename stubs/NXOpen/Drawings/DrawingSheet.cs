// Stand-in for Siemens NX's NXOpen.Drawings.DrawingSheet.
namespace NXOpen.Drawings
{
    public class DrawingSheet : NXObject
    {
    }
}
