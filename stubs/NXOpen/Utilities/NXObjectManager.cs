// Stand-in for Siemens NX's NXOpen.Utilities.NXObjectManager: finds an object by its tag.
using System;
using System.Collections.Generic;

namespace NXOpen.Utilities
{
    public class NXObjectManager
    {
        private static readonly Dictionary<Tag, WeakReference<TaggedObject>> Objects = new Dictionary<Tag, WeakReference<TaggedObject>>();

        /// <summary>The object with the tag; null when there is none (any more).</summary>
        public static TaggedObject Get(Tag tag)
        {
            lock (Objects)
            {
                return Objects.TryGetValue(tag, out WeakReference<TaggedObject> entry) && entry.TryGetTarget(out TaggedObject found) ? found : null;
            }
        }

        internal static void Register(TaggedObject taggedObject)
        {
            lock (Objects)
            {
                Objects[taggedObject.Tag] = new WeakReference<TaggedObject>(taggedObject);
            }
        }
    }
}
