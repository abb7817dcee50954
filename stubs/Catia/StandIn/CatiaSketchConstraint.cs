// Stand-in for CATIA V5's Constraint (MECMOD.Constraint) of a sketch: a geometric constraint or a dimension.
using System;
using System.Collections.Generic;
using System.Linq;
using MECMOD;

namespace Catia
{
    /// <summary>
    /// A constraint on one or two elements of a sketch; a distance, length, radius or angle also carries its
    /// dimension (mm or degrees), driving or driven. Record: <c>SketchConstraint, name, type, mode, dimension value,
    /// names of its elements</c>.
    /// </summary>
    public class CatiaSketchConstraint : CatiaObject, Constraint
    {
        private static readonly CatConstraintType[] Dimensional =
        {
            CatConstraintType.catCstTypeDistance, CatConstraintType.catCstTypeLength,
            CatConstraintType.catCstTypeRadius, CatConstraintType.catCstTypeAngle
        };

        public CatiaSketchConstraint(CatConstraintType type, IEnumerable<CatiaReference> elements)
        {
            Type = type;
            Elements = elements.ToList();
            if (Dimensional.Contains(type))
            {
                Value = new CatiaRealParameter(type == CatConstraintType.catCstTypeAngle ? "Angle" : "Length") { Parent = this };
            }
        }

        public CatConstraintType Type { get; }

        public CatConstraintMode Mode { get; set; }

        public CatConstraintOrientation Orientation { get; set; }

        /// <summary>The dimension; null for a geometric constraint.</summary>
        internal CatiaRealParameter Value { get; }

        public KnowledgewareTypeLib.Dimension Dimension => Value;

        internal List<CatiaReference> Elements { get; }

        /// <summary>The element at a 1-based index.</summary>
        public INFITF.Reference GetConstraintElement(int index)
        {
            return index >= 1 && index <= Elements.Count ? Elements[index - 1]
                : throw new ArgumentException($"Constraint '{Name}' has no element {index}.");
        }

        /// <summary>Always OK: the stand-in solves nothing.</summary>
        public CatConstraintStatus Status => CatConstraintStatus.catCstStatusOK;

        private bool _inactive;

        public bool IsInactive() => _inactive;

        public void Activate() => _inactive = false;

        public void Deactivate() => _inactive = true;

        internal string[] Record()
        {
            return new[] { TypeName, Name, Type.ToString(), Mode.ToString(), Value?.Saved ?? string.Empty }
                .Concat(Elements.Select(e => e.Name)).ToArray();
        }
    }
}
