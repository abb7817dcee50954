// Stand-in for Siemens NX's NXOpen.TaggedObject: every object gets a tag of its own when it is created,
// by which NXObjectManager finds it.
using System.Threading;
using NXOpen.Utilities;

namespace NXOpen
{
    public class TaggedObject
    {
        private static int _lastTag;

        protected TaggedObject()
        {
            Tag = (Tag)(uint)Interlocked.Increment(ref _lastTag);
            NXObjectManager.Register(this);
        }

        public Tag Tag { get; }
    }
}
