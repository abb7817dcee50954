// Stand-in for Siemens NX's NXOpen.SelectFace: a builder's selected face.
namespace NXOpen
{
    public class SelectFace
    {
        public Face Value { get; set; }
    }
}
