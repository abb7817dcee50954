// Stand-in for CATIA V5's Relation (KnowledgewareTypeLib.Relation): the formula that drives a parameter.
namespace Catia
{
    /// <summary>
    /// A formula driving a parameter.
    /// </summary>
    public class CatiaRelation : CatiaObject, KnowledgewareTypeLib.Relation
    {
        public CatiaRelation(CatiaParameter parameter, string formula)
        {
            Parent = parameter;
            Name = "Formula";
            Value = formula;
        }

        public string Value { get; }
    }
}
