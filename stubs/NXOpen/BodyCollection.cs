// Stand-in for Siemens NX's NXOpen.BodyCollection: a part's bodies.
using System.Collections;
using System.Collections.Generic;

namespace NXOpen
{
    public class BodyCollection : IEnumerable<Body>
    {
        internal readonly List<Body> Bodies = new List<Body>();

        public Body[] ToArray()
        {
            return Bodies.ToArray();
        }

        public IEnumerator<Body> GetEnumerator()
        {
            return ((IEnumerable<Body>)Bodies.ToArray()).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
