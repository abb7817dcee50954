// Stand-in for Siemens NX's NXOpen.Assemblies.Component: an occurrence of a part (its prototype) placed in an
// assembly. A part's own components (its entries, children of its root) keep their placement and suppression; the
// children of a component below them are occurrences of the entries its prototype places, placed through it.
using System.Collections.Generic;
using System.Linq;

namespace NXOpen.Assemblies
{
    public class Component : DisplayableObject
    {
        private readonly Dictionary<Component, Component> _occurrences = new Dictionary<Component, Component>();
        private readonly Dictionary<Body, Body> _bodies = new Dictionary<Body, Body>();
        private BasePart _prototype;
        private string _prototypePath;
        private Point3d _origin;
        private Matrix3x3 _orientation;
        private bool _suppressed;

        internal Component(string name, BasePart prototype, string prototypePath, Point3d origin, Matrix3x3 orientation, Component parent)
        {
            Entry = this;
            Name = name;
            _prototype = prototype;
            _prototypePath = prototypePath;
            _origin = origin;
            _orientation = orientation;
            Parent = parent;
        }

        private Component(Component entry, Component parent)
        {
            Entry = entry;
            Name = entry.Name;
            Parent = parent;
        }

        /// <summary>The part this component places; null while that part is not loaded. A part closed and opened
        /// again from its file is placed again, as NX links components to a part when it is loaded.</summary>
        public BasePart Prototype => Entry.Parent == null ? Entry._prototype
            : Entry._prototype = Session.GetSession().Parts.Loaded(Entry._prototype, Entry._prototypePath);

        public string DisplayName => Name;

        /// <summary>The component above this one; null for the root.</summary>
        public Component Parent { get; }

        public bool IsOccurrence => Parent != null;

        /// <summary>True when the component, or one above it, is suppressed.</summary>
        public bool IsSuppressed => Entry._suppressed || (Parent?.IsSuppressed ?? false);

        /// <summary>The component of its part's own assembly this one stands for (itself for such a component).</summary>
        internal Component Entry { get; }

        internal string PrototypePath => Entry._prototypePath;

        /// <summary>The placement in the parent's coordinates.</summary>
        internal Point3d Origin
        {
            get => Entry._origin;
            set => Entry._origin = value;
        }

        internal Matrix3x3 Orientation
        {
            get => Entry._orientation;
            set => Entry._orientation = value;
        }

        internal bool Suppressed
        {
            get => Entry._suppressed;
            set => Entry._suppressed = value;
        }

        public Component[] GetChildren()
        {
            if (Prototype == null)
            {
                return new Component[0];
            }
            List<Component> entries = Prototype.ComponentAssembly.Entries;
            return Parent == null ? entries.ToArray() : entries.Select(Occurrence).ToArray();
        }

        /// <summary>Where the component stands in the assembly at the root: its origin and its axes as rows.</summary>
        public void GetPosition(out Point3d position, out Matrix3x3 orientation)
        {
            position = ToAssembly(new Point3d());
            Point3d x = Turn(new Point3d(1, 0, 0)), y = Turn(new Point3d(0, 1, 0)), z = Turn(new Point3d(0, 0, 1));
            orientation = new Matrix3x3 { Xx = x.X, Xy = x.Y, Xz = x.Z, Yx = y.X, Yy = y.Y, Yz = y.Z, Zx = z.X, Zy = z.Y, Zz = z.Z };
        }

        /// <summary>The body of the prototype as it stands in this component, placed in the assembly; null while the
        /// component is suppressed.</summary>
        public NXObject FindOccurrence(NXObject prototypeObject)
        {
            var body = prototypeObject as Body;
            if (body == null || IsSuppressed || !(Prototype is Part part) || !part.Bodies.Bodies.Contains(body))
            {
                return null;
            }
            if (!_bodies.TryGetValue(body, out Body occurrence))
            {
                _bodies[body] = occurrence = new Body(body.Name) { OwningComponent = this };
            }
            occurrence.IsSheet = body.IsSheet;
            occurrence.Volume = body.Volume;
            occurrence.Area = body.Area;
            occurrence.Faces.Clear();
            occurrence.Add(body.Faces.Select(f => f.Copy(ToAssembly, Turn, f.FeatureName)).ToList());
            occurrence.Faces.ForEach(f => f.OwningComponent = this);
            return occurrence;
        }

        /// <summary>A point of the prototype, in the coordinates of the assembly at the root.</summary>
        internal Point3d ToAssembly(Point3d point)
        {
            return Parent == null ? point : Parent.ToAssembly(Orientation.Place(point, Origin));
        }

        /// <summary>A direction of the prototype, in the coordinates of the assembly at the root.</summary>
        internal Point3d Turn(Point3d direction)
        {
            return Parent == null ? direction : Parent.Turn(Orientation.Place(direction, new Point3d()));
        }

        /// <summary>Places the component's part anew (a substitution); what was seen through it goes.</summary>
        internal void Substitute(BasePart prototype, string name)
        {
            Entry._prototype = prototype;
            Entry._prototypePath = prototype.FullPath;
            Entry.Name = name;
            Entry._occurrences.Clear();
            Entry._bodies.Clear();
            Changed();
        }

        /// <summary>Marks the part whose assembly holds the component as modified.</summary>
        internal void Changed()
        {
            if (Entry.Parent?.Prototype != null)
            {
                Entry.Parent.Prototype.IsModified = true;
            }
        }

        private Component Occurrence(Component entry)
        {
            if (!_occurrences.TryGetValue(entry, out Component occurrence))
            {
                _occurrences[entry] = occurrence = new Component(entry, this);
            }
            return occurrence;
        }
    }
}
