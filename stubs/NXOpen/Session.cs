// Stand-in for Siemens NX's NXOpen.Session: the open parts, NX's syslog and listing window, the translators, updates, and undo marks,
// which keep the model of every open part as it was when they were set and restore it when undone.
using System;
using System.Collections.Generic;
using System.Linq;

namespace NXOpen
{
    public class Session
    {
        private static readonly Session Instance = new Session();

        private readonly List<UndoMark> _marks = new List<UndoMark>();
        private readonly Stack<(List<UndoMark> Marks, Dictionary<BasePart, string> State)> _redo =
            new Stack<(List<UndoMark>, Dictionary<BasePart, string>)>();
        private int _lastMarkId;

        public enum LibraryUnloadOption
        {
            Explicitly,
            Immediately,
            AtTermination
        }

        public enum MarkVisibility
        {
            Visible,
            Invisible
        }

        /// <summary>An undo mark's id; 0 is no mark.</summary>
        public enum UndoMarkId
        {
        }

        public struct UndoMarkData
        {
            public UndoMarkId Id { get; internal set; }
        }

        public static Session GetSession()
        {
            return Instance;
        }

        public PartCollection Parts { get; } = new PartCollection();

        public LogFile LogFile { get; } = new LogFile();

        public ListingWindow ListingWindow { get; } = new ListingWindow();

        public DexManager DexManager { get; } = new DexManager();

        public Update UpdateManager { get; } = new Update();

        /// <summary>Sets a mark that undoing returns the open parts to; what was undone can no longer be redone.</summary>
        public UndoMarkId SetUndoMark(MarkVisibility visibility, string name)
        {
            _redo.Clear();
            var mark = new UndoMark((UndoMarkId)(++_lastMarkId), name, visibility, Snapshot());
            _marks.Add(mark);
            return mark.Id;
        }

        public UndoMarkId GetNewestUndoMark(MarkVisibility visibility)
        {
            return _marks.LastOrDefault(m => m.Visibility == visibility)?.Id ?? 0;
        }

        /// <summary>The marks of that visibility, oldest first.</summary>
        public UndoMarkData[] GetAllUndoMarks(MarkVisibility visibility)
        {
            return _marks.Where(m => m.Visibility == visibility).Select(m => new UndoMarkData { Id = m.Id }).ToArray();
        }

        public string GetUndoMarkName(UndoMarkId markId)
        {
            return (_marks.Find(m => m.Id == markId) ?? throw new ArgumentException("No undo mark " + (int)markId + ".")).Name;
        }

        /// <summary>Returns the open parts to the mark, which stays; the marks after it go.</summary>
        public void UndoToMark(UndoMarkId markId, string markName)
        {
            int index = _marks.FindIndex(m => m.Id == markId);
            if (index < 0)
            {
                throw new ArgumentException("No undo mark " + (int)markId + ".");
            }
            _redo.Clear();
            _marks.RemoveRange(index + 1, _marks.Count - index - 1);
            Restore(_marks[index].State);
        }

        /// <summary>
        /// Undoes to each of the newest <paramref name="count"/> visible marks in turn, as far as there are marks.
        /// </summary>
        /// <param name="allUndoMarksUndone">true when no visible mark is left.</param>
        /// <param name="undoUnavailable">true when there were fewer visible marks than asked for.</param>
        public void UndoLastNVisibleMarks(int count, out bool allUndoMarksUndone, out bool undoUnavailable)
        {
            int done = 0;
            while (done < count && UndoNewestVisibleMark())
            {
                done++;
            }
            allUndoMarksUndone = !_marks.Any(m => m.Visibility == MarkVisibility.Visible);
            undoUnavailable = done < count;
        }

        /// <summary>Redoes the last undo step that nothing has been marked after; nothing when there is none.</summary>
        public void Redo()
        {
            if (_redo.Count == 0)
            {
                return;
            }
            var step = _redo.Pop();
            Restore(step.State);
            _marks.AddRange(step.Marks);
        }

        private bool UndoNewestVisibleMark()
        {
            int index = _marks.FindLastIndex(m => m.Visibility == MarkVisibility.Visible);
            if (index < 0)
            {
                return false;
            }
            var undone = _marks.GetRange(index, _marks.Count - index);
            _redo.Push((undone, Snapshot()));
            _marks.RemoveRange(index, undone.Count);
            Restore(undone[0].State);
            return true;
        }

        private Dictionary<BasePart, string> Snapshot()
        {
            return Parts.ToArray().ToDictionary(p => p, p => p.ModelText());
        }

        private void Restore(Dictionary<BasePart, string> state)
        {
            foreach (var entry in state.Where(e => Parts.Contains(e.Key)))
            {
                entry.Key.LoadModelText(entry.Value, new PartLoadStatus());
                entry.Key.IsModified = true;
            }
        }
    }
}
