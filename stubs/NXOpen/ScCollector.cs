// Stand-in for Siemens NX's NXOpen.ScCollector: the faces, edges or bodies its rules take.
using System.Collections.Generic;
using System.Linq;

namespace NXOpen
{
    public class ScCollector : TaggedObject
    {
        internal List<NXObject> Objects { get; } = new List<NXObject>();

        public void ReplaceRules(SelectionIntentRule[] rules, bool createRulesWoUpdate)
        {
            Objects.Clear();
            Objects.AddRange(rules.SelectMany(r => r.Objects).Distinct());
        }
    }
}
