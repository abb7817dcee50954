// Stand-in for CATIA V5's Constraints collection (MECMOD.Constraints) of an assembly: what
// Product.Connections("CATIAConstraints") returns.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Catia
{
    /// <summary>
    /// The constraints of a product, named after their type (<c>Fix.1</c>, <c>Coincidence.1</c>, <c>Offset.1</c>...).
    /// </summary>
    public class CatiaConstraints : CatiaCollection<CatiaConstraint>, MECMOD.Constraints
    {
        public CatiaConstraints(CatiaProduct product) : base(product)
        {
            Name = "Constraints";
        }

        public MECMOD.Constraint Item(ref object index) => Find(index);

        public MECMOD.Constraint AddMonoEltCst(MECMOD.CatConstraintType type, INFITF.Reference element) => Add(type, element);

        public MECMOD.Constraint AddBiEltCst(MECMOD.CatConstraintType type, INFITF.Reference first, INFITF.Reference second) => Add(type, first, second);

        public void Remove(ref object index)
        {
            CatiaConstraint constraint = Find(index);
            Document?.Change();
            Remove(constraint);
        }

        internal IEnumerable<string[]> Records() => Items.Select(c => c.Record());

        internal void Load(IEnumerable<string[]> records)
        {
            foreach (string[] record in records.Where(r => r[0] == "Constraint"))
            {
                Add(CatiaConstraint.FromRecord(record));
            }
        }

        private CatiaConstraint Add(MECMOD.CatConstraintType type, params INFITF.Reference[] elements)
        {
            if (elements.Any(e => e == null))
            {
                throw new ArgumentException($"A {type} constraint needs {elements.Length} element(s).");
            }
            Document?.Change();
            return Add(new CatiaConstraint(type, elements), CatiaConstraint.BaseName(type));
        }
    }
}
