// Stand-in for Siemens NX's NXOpen.Selection: what the user has selected in NX, and the prompts that ask for a
// selection. NxHost's `select <name>` lines select objects as a user clicking them; a prompt answers with what is
// selected, or is cancelled when nothing fitting is.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using NXOpen.Assemblies;

namespace NXOpen
{
    public class Selection
    {
        private readonly List<TaggedObject> _selected = new List<TaggedObject>();

        public enum Response
        {
            Cancel = 2,
            ObjectSelected = 4,
            ObjectSelectedByName = 5
        }

        public enum SelectionScope
        {
            AnyInAssembly
        }

        public enum SelectionType
        {
            Faces
        }

        public int GetNumSelectedObjects()
        {
            return _selected.Count;
        }

        public TaggedObject GetSelectedTaggedObject(int index)
        {
            return _selected[index];
        }

        public Response SelectTaggedObject(string message, string title, SelectionScope scope, bool includeFeatures, SelectionType[] typeArray,
            out TaggedObject selectedObject, out Point3d cursor)
        {
            Console.WriteLine("[NX Select] {0}: {1}", title, message);
            cursor = new Point3d();
            selectedObject = _selected.FirstOrDefault(o => typeArray.Contains(SelectionType.Faces) && o is Face);
            if (selectedObject == null)
            {
                Console.WriteLine("[NX Select] cancelled: nothing of that kind is selected");
                return Response.Cancel;
            }
            return Response.ObjectSelected;
        }

        /// <summary>
        /// Adds the named object to the selection, as a user clicking it: a component of the displayed assembly (any
        /// depth) by its name, or a face of the work part as "&lt;feature name&gt; face &lt;n&gt;", the n-th face that
        /// feature made. An empty name clears the selection. Returns what happened, for NxHost to print.
        /// </summary>
        internal string Select(string name)
        {
            if (name.Length == 0)
            {
                _selected.Clear();
                return "selection cleared";
            }
            TaggedObject found = (TaggedObject)FindComponent(Session.GetSession().Parts.Display?.ComponentAssembly.RootComponent, name) ?? FindFace(name);
            if (found == null)
            {
                return "nothing named '" + name + "' to select";
            }
            if (!_selected.Contains(found))
            {
                _selected.Add(found);
            }
            return "selected " + (found is Face face ? face.SolidFaceType + " face " : "component ") + name + " (" + _selected.Count + " selected)";
        }

        private static Component FindComponent(Component parent, string name)
        {
            foreach (Component child in parent?.GetChildren() ?? new Component[0])
            {
                Component found = child.Name.Equals(name, StringComparison.OrdinalIgnoreCase) ? child : FindComponent(child, name);
                if (found != null)
                {
                    return found;
                }
            }
            return null;
        }

        private static Face FindFace(string name)
        {
            Match match = Regex.Match(name, @"^(.+?)\s+face\s+(\d+)$", RegexOptions.IgnoreCase);
            Part work = Session.GetSession().Parts.Work;
            if (!match.Success || work == null)
            {
                return null;
            }
            Face[] faces = work.Features.ToArray()
                .FirstOrDefault(f => f.GetFeatureName().Equals(match.Groups[1].Value, StringComparison.OrdinalIgnoreCase))?.GetFaces() ?? new Face[0];
            int index = int.Parse(match.Groups[2].Value) - 1;
            return index >= 0 && index < faces.Length ? faces[index] : null;
        }
    }
}
