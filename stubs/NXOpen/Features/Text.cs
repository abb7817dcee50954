// Stand-in for Siemens NX's NXOpen.Features.Text: a text feature, its glyph outlines held as curves.
using System.Collections.Generic;
using System.Linq;

namespace NXOpen.Features
{
    public class Text : Feature
    {
        internal Text(Part part, string featureName)
            : base(part, featureName)
        {
        }

        internal List<NXObject> Entities { get; } = new List<NXObject>();

        public NXObject[] GetEntities()
        {
            return Entities.ToArray();
        }

        internal override void WriteModel(List<string> lines)
        {
            lines.Add(BasePart.Line("text", GetFeatureName()));
            lines.AddRange(Entities.Select(ModelGeometry.Write));
        }
    }
}
