// Stand-in for Siemens NX's NXOpen.NXMatrix: an orientation held by NX; its element rows are the X, Y and Z axes.
namespace NXOpen
{
    public class NXMatrix : NXObject
    {
        internal NXMatrix(Matrix3x3 element)
        {
            Element = element;
        }

        public Matrix3x3 Element { get; }
    }
}
