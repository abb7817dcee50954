// Stand-in for Siemens NX's NXOpen.SelectionIntentRule: a rule of what a section or collector takes, resolved to
// the objects it names when made.
using System.Collections.Generic;
using System.Linq;

namespace NXOpen
{
    public class SelectionIntentRule
    {
        internal SelectionIntentRule(IEnumerable<NXObject> objects)
        {
            Objects = objects.ToArray();
        }

        internal NXObject[] Objects { get; }
    }
}
