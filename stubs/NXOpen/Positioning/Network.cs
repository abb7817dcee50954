// Stand-in for Siemens NX's NXOpen.Positioning.Network: components moved and constraints solved together. Drags and
// solving give the components new placements, which applying puts in the model with the constraints solved. Only
// components of the assembly worked on move; one a fix constraint holds does not.
using System;
using System.Collections.Generic;
using System.Linq;
using NXOpen.Assemblies;

namespace NXOpen.Positioning
{
    public class Network
    {
        private readonly ComponentPositioner _positioner;
        private readonly List<Component> _movable = new List<Component>();
        private readonly List<Constraint> _constraints = new List<Constraint>();
        private readonly Dictionary<Component, (Point3d Origin, Matrix3x3 Orientation)> _placed =
            new Dictionary<Component, (Point3d, Matrix3x3)>();

        internal Network(ComponentPositioner positioner)
        {
            _positioner = positioner;
        }

        public void AddMovableObject(NXObject movableObject)
        {
            _movable.Add((Component)movableObject);
        }

        public void AddConstraint(Constraint constraint)
        {
            _constraints.Add(constraint);
        }

        /// <summary>A drag needs no state of its own here: each step moves the components at once.</summary>
        public void BeginDrag()
        {
        }

        public void EndDrag()
        {
        }

        /// <summary>Moves each movable component by the vector (part units).</summary>
        public void DragByTranslation(Vector3d translation)
        {
            foreach (Component component in _movable)
            {
                if (_positioner.IsFixed(component))
                {
                    throw new InvalidOperationException("NX can't move '" + component.Name + "': a fix constraint holds it.");
                }
                var at = Placement(component);
                Place(component, Solid.Plus(at.Origin, Solid.Of(translation)), at.Orientation);
            }
        }

        public void Solve()
        {
            _constraints.ForEach(c => c.Solve(this));
        }

        /// <summary>Puts the new placements in the model and makes the solved constraints the assembly's.</summary>
        public void ApplyToModel()
        {
            foreach (var placed in _placed)
            {
                placed.Key.Origin = placed.Value.Origin;
                placed.Key.Orientation = placed.Value.Orientation;
                placed.Key.Changed();
            }
            _placed.Clear();
            foreach (Constraint constraint in _constraints.Where(c => c.Status == Constraint.SolverStatus.Solved && !_positioner.Constraints.Contains(c)))
            {
                _positioner.Constraints.Add(constraint);
                _positioner.Assembly.Owner.IsModified = true;
            }
        }

        /// <summary>Where the component stands in the network: as placed here, else as in the model.</summary>
        internal (Point3d Origin, Matrix3x3 Orientation) Placement(Component component)
        {
            return _placed.TryGetValue(component.Entry, out var placed) ? placed : (component.Origin, component.Orientation);
        }

        internal void Place(Component component, Point3d origin, Matrix3x3 orientation)
        {
            if (component.Parent != _positioner.Assembly.Root)
            {
                throw new InvalidOperationException("NX can only move a component of the assembly worked on; '" + component.Name + "' is not one.");
            }
            _placed[component] = (origin, orientation);
        }
    }
}
