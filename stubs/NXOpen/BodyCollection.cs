// Stand-in for Siemens NX's NXOpen.BodyCollection: a part's bodies.
using System.Collections.Generic;

namespace NXOpen
{
    public class BodyCollection
    {
        internal readonly List<Body> Bodies = new List<Body>();

        public Body[] ToArray()
        {
            return Bodies.ToArray();
        }
    }
}
