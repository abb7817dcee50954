// Stand-in for Siemens NX's NXOpen.ExpressionCollection: a part's expressions.
using System;
using System.Collections;
using System.Collections.Generic;

namespace NXOpen
{
    public class ExpressionCollection : IEnumerable<Expression>
    {
        private readonly Part _part;
        internal readonly List<Expression> Expressions = new List<Expression>();

        internal ExpressionCollection(Part part)
        {
            _part = part;
        }

        public Expression[] ToArray()
        {
            return Expressions.ToArray();
        }

        /// <summary>Gives the expression a new right-hand side; one that does not evaluate is refused.</summary>
        public void Edit(Expression expression, string rightHandSide)
        {
            string previous = expression.RightHandSide;
            expression.RightHandSide = rightHandSide;
            try
            {
                ExpressionEvaluator.Evaluate(rightHandSide, this);
            }
            catch (Exception ex)
            {
                expression.RightHandSide = previous;
                throw new ArgumentException("Expression '" + expression.Name + "' can't be set to '" + rightHandSide + "': " + ex.Message, ex);
            }
            _part.IsModified = true;
        }

        /// <summary>A new expression named as NX names its own (p0, p1, ...); one that does not evaluate is refused.</summary>
        public Expression CreateSystemExpressionWithUnits(string rightHandSide, Unit unit)
        {
            ExpressionEvaluator.Evaluate(rightHandSide, this);
            var expression = new Expression(this, BasePart.FirstFree("p{0}", Expressions.ConvertAll(e => e.Name), 0), rightHandSide);
            Expressions.Add(expression);
            _part.IsModified = true;
            return expression;
        }

        /// <summary>An unnamed expression a builder holds, outside the part's list.</summary>
        internal Expression Loose(string rightHandSide = "0")
        {
            return new Expression(this, string.Empty, rightHandSide);
        }

        internal Expression Find(string name)
        {
            return Expressions.Find(e => string.Equals(e.Name, name, StringComparison.Ordinal));
        }

        public IEnumerator<Expression> GetEnumerator()
        {
            return Expressions.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
