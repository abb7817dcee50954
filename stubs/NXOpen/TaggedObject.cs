// Stand-in for Siemens NX's NXOpen.TaggedObject: every object gets a tag of its own when it is created.
using System.Threading;

namespace NXOpen
{
    public class TaggedObject
    {
        private static int _lastTag;

        protected TaggedObject()
        {
            Tag = (Tag)(uint)Interlocked.Increment(ref _lastTag);
        }

        public Tag Tag { get; }
    }
}
