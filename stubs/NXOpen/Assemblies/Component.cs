// Stand-in for Siemens NX's NXOpen.Assemblies.Component: an occurrence of a part (its prototype) placed in an
// assembly. The children of a component are occurrences of the components its prototype places.
using System.Collections.Generic;
using System.Linq;

namespace NXOpen.Assemblies
{
    public class Component : NXObject
    {
        private readonly Dictionary<Component, Component> _occurrences = new Dictionary<Component, Component>();
        private readonly Dictionary<Body, Body> _bodies = new Dictionary<Body, Body>();

        internal Component(string name, BasePart prototype, string prototypePath, Point3d origin, Matrix3x3 orientation, Component parent)
        {
            Name = name;
            Prototype = prototype;
            PrototypePath = prototypePath;
            Origin = origin;
            Orientation = orientation;
            Parent = parent;
        }

        /// <summary>The part this component places; null while that part is not loaded.</summary>
        public BasePart Prototype { get; }

        public string DisplayName => Name;

        internal string PrototypePath { get; }

        internal Point3d Origin { get; }

        internal Matrix3x3 Orientation { get; }

        internal Component Parent { get; }

        public Component[] GetChildren()
        {
            if (Prototype == null)
            {
                return new Component[0];
            }
            List<Component> entries = Prototype.ComponentAssembly.Entries;
            return Parent == null ? entries.ToArray() : entries.Select(Occurrence).ToArray();
        }

        /// <summary>The object of the prototype as it stands in this component, placed in the assembly.</summary>
        public NXObject FindOccurrence(NXObject prototypeObject)
        {
            var body = prototypeObject as Body;
            if (body == null || !(Prototype is Part part) || !part.Bodies.Bodies.Contains(body))
            {
                return null;
            }
            if (!_bodies.TryGetValue(body, out Body occurrence))
            {
                _bodies[body] = occurrence = new Body(body.Name);
            }
            occurrence.Faces.Clear();
            occurrence.Add(body.Faces.Select(f => new Face(f.Points.Select(ToAssembly))).ToList());
            return occurrence;
        }

        /// <summary>A point of the prototype, in the coordinates of the assembly at the root.</summary>
        internal Point3d ToAssembly(Point3d point)
        {
            return Parent == null ? point : Parent.ToAssembly(Orientation.Place(point, Origin));
        }

        private Component Occurrence(Component entry)
        {
            if (!_occurrences.TryGetValue(entry, out Component occurrence))
            {
                _occurrences[entry] = occurrence =
                    new Component(entry.Name, entry.Prototype, entry.PrototypePath, entry.Origin, entry.Orientation, this);
            }
            return occurrence;
        }
    }
}
