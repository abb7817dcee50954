// Stand-in for CATIA V5's Parameters collection (KnowledgewareTypeLib.Parameters) of a part or product.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Catia
{
    /// <summary>
    /// The parameters of a part or product, reached by index or by full name; those of a part's features are kept
    /// by the features. Records:
    /// <c>Parameter, kind (Length, Angle, Real, String), full name, value, formula, read-only ("1")</c>.
    /// </summary>
    public class CatiaParameters : CatiaCollection<CatiaParameter>, KnowledgewareTypeLib.Parameters
    {
        public CatiaParameters(CatiaObject owner) : base(owner)
        {
        }

        /// <summary>A part's parameters are followed by its features' dimensions (lengths and angles), as CATIA lists them.</summary>
        internal override List<CatiaParameter> Listed => Items.Concat(((Parent as CatiaPart)?.BodySet.Items.SelectMany(b => b.ShapeSet.Items)
            .SelectMany(s => s.Dimensions.Values) ?? Enumerable.Empty<CatiaParameter>())).ToList();

        public KnowledgewareTypeLib.Parameter Item(ref object index) => Find(index);

        internal IEnumerable<string[]> Records()
        {
            return Items.Select(p => new[] { "Parameter", p.Kind, p.Name, p.Saved, p.Formula?.Value ?? string.Empty, p.ReadOnly ? "1" : string.Empty });
        }

        internal void Load(IEnumerable<string[]> records)
        {
            Items.Clear();
            foreach (string[] fields in records.Where(r => r[0] == "Parameter"))
            {
                string[] record = fields.Concat(Enumerable.Repeat(string.Empty, 6)).ToArray();
                CatiaParameter parameter = record[1] == "String" ? new CatiaStrParameter() : (CatiaParameter)new CatiaRealParameter(record[1]);
                Add(parameter).Name = record[2];
                parameter.Assign(record[3]);
                if (record[4].Length > 0)
                {
                    parameter.Formula = new CatiaRelation(parameter, record[4]);
                }
                parameter.ReadOnly = record[5] == "1";
            }
        }
    }
}
