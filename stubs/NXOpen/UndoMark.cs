// Part of the NXOpen stand-in: an undo mark and the model text of every open part when it was set.
using System.Collections.Generic;

namespace NXOpen
{
    internal sealed class UndoMark
    {
        internal UndoMark(Session.UndoMarkId id, string name, Session.MarkVisibility visibility, Dictionary<BasePart, string> state)
        {
            Id = id;
            Name = name;
            Visibility = visibility;
            State = state;
        }

        internal Session.UndoMarkId Id { get; }

        internal string Name { get; }

        internal Session.MarkVisibility Visibility { get; }

        internal Dictionary<BasePart, string> State { get; }
    }
}
