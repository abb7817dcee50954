// Stand-in for CATIA V5's Parameter (KnowledgewareTypeLib.Parameter).
namespace Catia
{
    /// <summary>
    /// A parameter: its value, the formula that may drive it, and whether it is read-only.
    /// </summary>
    public abstract class CatiaParameter : CatiaObject, KnowledgewareTypeLib.Parameter
    {
        /// <summary>Length, Angle, Real or String.</summary>
        internal abstract string Kind { get; }

        public bool ReadOnly { get; internal set; }

        internal CatiaRelation Formula { get; set; }

        public KnowledgewareTypeLib.Relation OptionalRelation => Formula;

        /// <summary>Sets the value a string gives (e.g. <c>25mm</c>); a change of the model.</summary>
        public void ValuateFromString(ref string valueString)
        {
            string text = valueString;
            ((CatiaParameter)MemberwiseClone()).Assign(text); // a value that reads as none changes nothing
            Document?.Change();
            Assign(text);
        }

        public abstract string ValueAsString();

        /// <summary>The value as a document saves it: in full, as <see cref="Assign"/> reads it back.</summary>
        internal virtual string Saved => ValueAsString();

        /// <summary>Sets the value <paramref name="text"/> gives; throws when it gives none.</summary>
        internal abstract void Assign(string text);
    }
}
