// Stand-in for CATIA V5's assembly Constraint (MECMOD.Constraint): its type, elements, value and orientation,
// and whether it is active. There is no solver: what is set is kept.
using System;
using System.Linq;

namespace Catia
{
    /// <summary>
    /// A constraint between references. Record: <c>Constraint, name, type, inactive ("1"), orientation, value,
    /// then the display names of its elements</c>.
    /// </summary>
    public class CatiaConstraint : CatiaObject, MECMOD.Constraint
    {
        private const string TypePrefix = "catCstType";

        private readonly INFITF.Reference[] _elements;
        private bool _inactive;

        public CatiaConstraint(MECMOD.CatConstraintType type, INFITF.Reference[] elements)
        {
            Type = type;
            _elements = elements;
            string kind = type == MECMOD.CatConstraintType.catCstTypeDistance ? "Length"
                : type == MECMOD.CatConstraintType.catCstTypeAngle ? "Angle" : null;
            if (kind != null)
            {
                Value = new CatiaRealParameter(kind) { Parent = this, Name = BaseName(type) };
            }
        }

        public MECMOD.CatConstraintType Type { get; }

        /// <summary>Always OK: the stand-in solves nothing, so nothing is ever over-constrained or broken.</summary>
        public MECMOD.CatConstraintStatus Status => MECMOD.CatConstraintStatus.catCstStatusOK;

        public MECMOD.CatConstraintMode Mode { get; set; }

        public MECMOD.CatConstraintOrientation Orientation { get; set; }

        /// <summary>How a fix holds its component (0: fixed in space); set by name through IDispatch.</summary>
        public int ReferenceType { get; set; }

        /// <summary>The value of a distance or angle constraint; null for others.</summary>
        internal CatiaRealParameter Value { get; }

        public KnowledgewareTypeLib.Dimension Dimension => Value;

        /// <summary>The element at a 1-based index.</summary>
        public INFITF.Reference GetConstraintElement(int index)
        {
            return index >= 1 && index <= _elements.Length ? _elements[index - 1]
                : throw new ArgumentException($"Constraint '{Name}' has no element {index}.");
        }

        public bool IsInactive() => _inactive;

        public void Activate() => SetInactive(false);

        public void Deactivate() => SetInactive(true);

        private void SetInactive(bool inactive)
        {
            Document?.Change();
            _inactive = inactive;
        }

        /// <summary>The name CATIA gives a constraint of the type: <c>Fix</c>, <c>Coincidence</c>, <c>Offset</c>...</summary>
        internal static string BaseName(MECMOD.CatConstraintType type)
        {
            switch (type)
            {
                case MECMOD.CatConstraintType.catCstTypeReference: return "Fix";
                case MECMOD.CatConstraintType.catCstTypeOn: return "Coincidence";
                case MECMOD.CatConstraintType.catCstTypeDistance: return "Offset";
                default: return type.ToString().Substring(TypePrefix.Length);
            }
        }

        internal string[] Record()
        {
            return new[] { "Constraint", Name, Type.ToString(), _inactive ? "1" : string.Empty, Orientation.ToString(), Value?.Saved ?? string.Empty }
                .Concat(_elements.Select(e => e.DisplayName)).ToArray();
        }

        internal static CatiaConstraint FromRecord(string[] record)
        {
            var type = (MECMOD.CatConstraintType)Enum.Parse(typeof(MECMOD.CatConstraintType), record[2]);
            var constraint = new CatiaConstraint(type, record.Skip(6).Select(path => (INFITF.Reference)new CatiaReference(path)).ToArray())
            {
                Name = record[1],
                _inactive = record[3] == "1",
                Orientation = (MECMOD.CatConstraintOrientation)Enum.Parse(typeof(MECMOD.CatConstraintOrientation), record[4]),
            };
            constraint.Value?.Assign(record[5]);
            return constraint;
        }
    }
}
