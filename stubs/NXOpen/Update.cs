// Stand-in for Siemens NX's NXOpen.Update (Session.UpdateManager): deletes what was listed for deletion and brings
// the work part up to date.
using System.Collections.Generic;
using System.Linq;

namespace NXOpen
{
    public class Update
    {
        private readonly List<TaggedObject> _toDelete = new List<TaggedObject>();

        public void AddToDeleteList(TaggedObject taggedObject)
        {
            _toDelete.Add(taggedObject);
        }

        /// <summary>Deletes the listed objects from the work part, re-evaluates its expressions and returns how many failed.</summary>
        public int DoUpdate(Session.UndoMarkId undoMark)
        {
            Part work = Session.GetSession().Parts.Work;
            TaggedObject[] listed = _toDelete.ToArray();
            _toDelete.Clear();
            if (work == null)
            {
                return 0;
            }
            foreach (TaggedObject taggedObject in listed)
            {
                work.Delete(taggedObject);
            }
            return work.Expressions.Count(e => !Evaluates(e));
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
