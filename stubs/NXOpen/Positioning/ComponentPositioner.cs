// Stand-in for Siemens NX's NXOpen.Positioning.ComponentPositioner: an assembly's constraints, and the network in
// which components are moved and constraints solved. A constraint belongs to the assembly once a network applies it.
using System.Collections.Generic;
using System.Linq;
using NXOpen.Assemblies;

namespace NXOpen.Positioning
{
    public class ComponentPositioner
    {
        internal ComponentPositioner(ComponentAssembly assembly)
        {
            Assembly = assembly;
        }

        internal ComponentAssembly Assembly { get; }

        internal List<Constraint> Constraints { get; } = new List<Constraint>();

        /// <summary>Moving and constraining need no mode of their own here: a network does both.</summary>
        public void BeginMoveComponent()
        {
        }

        public void EndMoveComponent()
        {
        }

        public void BeginAssemblyConstraints()
        {
        }

        public void EndAssemblyConstraints()
        {
        }

        /// <summary>Drops the network: each network keeps what it has not applied, so nothing is left here.</summary>
        public void ClearNetwork()
        {
        }

        public Network EstablishNetwork()
        {
            return new Network(this);
        }

        /// <summary>A new constraint of no type yet, which a network adds.</summary>
        public Constraint CreateConstraint(bool persistent)
        {
            return new Constraint(this);
        }

        /// <summary>True when a fix constraint of the assembly holds the component.</summary>
        internal bool IsFixed(Component component)
        {
            return Constraints.Any(c => c.ConstraintType == Constraint.Type.Fix && c.References.Any(r => r.Movable?.Entry == component.Entry));
        }
    }
}
