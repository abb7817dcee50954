// Stand-in for Siemens NX's NXOpen.SelectDatumPlane: a builder's selected datum plane.
namespace NXOpen
{
    public class SelectDatumPlane
    {
        public DatumPlane Value { get; set; }
    }
}
