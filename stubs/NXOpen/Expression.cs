// Stand-in for Siemens NX's NXOpen.Expression: a named parameter of a part, "name = right-hand side".
namespace NXOpen
{
    public class Expression : NXObject
    {
        private readonly ExpressionCollection _owner;

        internal Expression(ExpressionCollection owner, string name, string rightHandSide)
        {
            _owner = owner;
            Name = name;
            RightHandSide = rightHandSide;
        }

        public string RightHandSide { get; set; }

        /// <summary>The right-hand side evaluated, other expressions of the part read by name.</summary>
        public double Value => ExpressionEvaluator.Evaluate(RightHandSide, _owner);
    }
}
