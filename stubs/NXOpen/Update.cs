// Stand-in for Siemens NX's NXOpen.Update (Session.UpdateManager): brings the work part up to date.
using System.Linq;

namespace NXOpen
{
    public class Update
    {
        /// <summary>Re-evaluates the work part's expressions and returns how many failed.</summary>
        public int DoUpdate(Session.UndoMarkId undoMark)
        {
            Part work = Session.GetSession().Parts.Work;
            return work == null ? 0 : work.Expressions.Count(e => !Evaluates(e));
        }

        private static bool Evaluates(Expression expression)
        {
            try
            {
                double value = expression.Value;
                return true;
            }
            catch
            {
                return false;
            }
        }
    }
}
