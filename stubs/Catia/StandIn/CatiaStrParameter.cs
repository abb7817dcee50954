// Stand-in for CATIA V5's string parameter (KnowledgewareTypeLib.StrParam).
namespace Catia
{
    /// <summary>
    /// A string parameter.
    /// </summary>
    public class CatiaStrParameter : CatiaParameter, KnowledgewareTypeLib.StrParam
    {
        internal override string Kind => "String";

        public string Value { get; set; } = string.Empty;

        public override string ValueAsString() => Value;

        internal override void Assign(string text) => Value = text ?? string.Empty;
    }
}
