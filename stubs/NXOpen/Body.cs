// Stand-in for Siemens NX's NXOpen.Body: a body and its faces.
using System.Collections.Generic;

namespace NXOpen
{
    public class Body : NXObject
    {
        internal Body(string name)
        {
            Name = name;
        }

        internal List<Face> Faces { get; } = new List<Face>();
    }
}
