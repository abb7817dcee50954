// Stand-in for Siemens NX's NXOpen.Sketch: a sketch on a plane (its origin and orientation, whose Z row is the
// normal), holding its points and curves (coordinates in part units, in the part's absolute space), its geometric
// constraints and its dimensions. There is no solver: constraints and dimensions are kept as they are made, and the
// geometry stays where it was drawn.
using System;
using System.Collections.Generic;
using System.Linq;
using NXOpen.Annotations;
using NXOpen.Features;

namespace NXOpen
{
    public class Sketch : DisplayableObject
    {
        internal readonly List<NXObject> Geometry = new List<NXObject>();
        internal readonly List<SketchConstraint> Constraints = new List<SketchConstraint>();
        private readonly Part _part;

        internal Sketch(Part part, string name, Point3d origin, Matrix3x3 orientation)
        {
            _part = part;
            Name = name;
            Origin = origin;
            Orientation = new NXMatrix(orientation);
            Feature = new SketchFeature(part, this);
        }

        public enum ViewReorient
        {
            False
        }

        public enum UpdateLevel
        {
            Model
        }

        public enum InferConstraintsOption
        {
            InferNoConstraints
        }

        public enum ConstraintClass
        {
            Dimensional
        }

        public enum ConstraintType
        {
            Horizontal,
            Vertical,
            Fixed,
            Coincident,
            Parallel,
            Perpendicular,
            Collinear,
            Midpoint,
            Concentric,
            EqualLength,
            EqualRadius,
            Tangent,
            RadiusDim,
            DiameterDim,
            AngularDim,
            DimensionAngularOnArc,
            DimensionCenterLine,
            ParallelDim,
            HorizontalDim,
            VerticalDim,
            PerpendicularDim
        }

        public enum ConstraintPointType
        {
            None,
            StartVertex,
            EndVertex,
            ArcCenter,
            MidVertex
        }

        public enum ConstraintGeometryHelpType
        {
            Automatic
        }

        public enum AssocType
        {
            None,
            StartPoint,
            EndPoint
        }

        public enum DimensionOption
        {
            CreateAsDriving,
            CreateAsReference
        }

        /// <summary>A sketch object a geometric constraint acts on, and which of its points.</summary>
        public struct ConstraintGeometry
        {
            public NXObject Geometry;
            public ConstraintPointType PointType;

            /// <summary>
            /// The spline defining point index is dropped, so a constraint stored here records only
            /// the object and point type and cannot tell one spline point from another; NX's struct
            /// keeps the index.
            /// </summary>
            public ConstraintGeometry(NXObject geometry, ConstraintPointType pointType, int splineDefiningPointIndex)
            {
                Geometry = geometry;
                PointType = pointType;
            }
        }

        /// <summary>Where on a curve a tangency is meant.</summary>
        public struct ConstraintGeometryHelp
        {
            /// <summary>
            /// The help type, point and parameter are all discarded, so a tangency made here never
            /// records where on the curves it is meant, unlike NX's struct, which holds them.
            /// </summary>
            public ConstraintGeometryHelp(ConstraintGeometryHelpType type, Point3d point, double parameter)
            {
            }
        }

        /// <summary>A sketch object a dimension measures, and which of its points.</summary>
        public struct DimensionGeometry
        {
            public NXObject Geometry;
            public AssocType AssocType;
            public int AssocValue;
            public Point3d HelpPoint;
            public View View;
        }

        public Point3d Origin { get; }

        public NXMatrix Orientation { get; }

        public Feature Feature { get; }

        public bool IsActive { get; private set; }

        /// <summary>
        /// Only a flag is set here; in NX, activating also makes this the sketch being edited and
        /// may reorient the view, which this stub ignores.
        /// </summary>
        public void Activate(ViewReorient reorient)
        {
            IsActive = true;
        }

        /// <summary>
        /// Here deactivating only clears the flag and marks the part modified, and the update level
        /// is ignored so nothing is recomputed, whereas NX updates the model at the level given.
        /// </summary>
        public void Deactivate(ViewReorient reorient, UpdateLevel level)
        {
            IsActive = false;
            _part.IsModified = true;
        }

        /// <summary>The sketch's points and curves, in the order they were added.</summary>
        public NXObject[] GetAllGeometry()
        {
            return Geometry.ToArray();
        }

        /// <summary>Moves a point or curve of the part that no sketch holds into the sketch.</summary>
        public void AddGeometry(NXObject geometry, InferConstraintsOption infer)
        {
            bool taken = geometry is Point point ? _part.Points.Points.Remove(point) : geometry is Curve curve && _part.Curves.Curves.Remove(curve);
            if (!taken)
            {
                throw new ArgumentException("Only a point or curve of the part that no sketch holds can be added to sketch '" + Name + "'.");
            }
            Geometry.Add(geometry);
        }

        public SketchConstraint[] GetConstraintsForGeometry(SmartObject geometry, ConstraintClass constraintClass)
        {
            return Constraints.Where(c => (c is SketchDimensionalConstraint) == (constraintClass == ConstraintClass.Dimensional)
                && c.Geometry.Any(g => g.Geometry == geometry)).ToArray();
        }

        public SketchConstraint CreateHorizontalConstraint(ConstraintGeometry geometry)
        {
            return Constrain(ConstraintType.Horizontal, geometry);
        }

        public SketchConstraint CreateVerticalConstraint(ConstraintGeometry geometry)
        {
            return Constrain(ConstraintType.Vertical, geometry);
        }

        public SketchConstraint CreateFixedConstraint(ConstraintGeometry geometry)
        {
            return Constrain(ConstraintType.Fixed, geometry);
        }

        public SketchConstraint CreateCoincidentConstraint(ConstraintGeometry first, ConstraintGeometry second)
        {
            return Constrain(ConstraintType.Coincident, first, second);
        }

        public SketchConstraint CreateParallelConstraint(ConstraintGeometry first, ConstraintGeometry second)
        {
            return Constrain(ConstraintType.Parallel, first, second);
        }

        public SketchConstraint CreatePerpendicularConstraint(ConstraintGeometry first, ConstraintGeometry second)
        {
            return Constrain(ConstraintType.Perpendicular, first, second);
        }

        public SketchConstraint CreateCollinearConstraint(ConstraintGeometry first, ConstraintGeometry second)
        {
            return Constrain(ConstraintType.Collinear, first, second);
        }

        public SketchConstraint CreateMidpointConstraint(ConstraintGeometry first, ConstraintGeometry second)
        {
            return Constrain(ConstraintType.Midpoint, first, second);
        }

        public SketchConstraint CreateConcentricConstraint(ConstraintGeometry first, ConstraintGeometry second)
        {
            return Constrain(ConstraintType.Concentric, first, second);
        }

        public SketchConstraint CreateEqualLengthConstraint(ConstraintGeometry first, ConstraintGeometry second)
        {
            return Constrain(ConstraintType.EqualLength, first, second);
        }

        public SketchConstraint CreateEqualRadiusConstraint(ConstraintGeometry first, ConstraintGeometry second)
        {
            return Constrain(ConstraintType.EqualRadius, first, second);
        }

        /// <summary>
        /// Both helps are ignored here, so only the two geometries and the type are stored.
        /// </summary>
        public SketchConstraint CreateTangentConstraint(ConstraintGeometry first, ConstraintGeometryHelp firstHelp, ConstraintGeometry second,
            ConstraintGeometryHelp secondHelp)
        {
            return Constrain(ConstraintType.Tangent, first, second);
        }

        /// <summary>
        /// The origin, where NX places the dimension text, is ignored here and in the diameter and
        /// general dimension methods alike.
        /// </summary>
        public SketchDimensionalConstraint CreateRadialDimension(DimensionGeometry geometry, Point3d origin, Expression expression,
            DimensionOption option)
        {
            return AddDimension(ConstraintType.RadiusDim, expression, option, geometry);
        }

        public SketchDimensionalConstraint CreateDiameterDimension(DimensionGeometry geometry, Point3d origin, Expression expression,
            DimensionOption option)
        {
            return AddDimension(ConstraintType.DiameterDim, expression, option, geometry);
        }

        public SketchDimensionalConstraint CreateDimension(ConstraintType type, DimensionGeometry first, DimensionGeometry second,
            Point3d origin, Expression expression, DimensionOption option)
        {
            return AddDimension(type, expression, option, first, second);
        }

        /// <summary>Takes the object out of the sketch with the constraints and dimensions on it; false when the
        /// sketch does not hold it.</summary>
        internal bool Remove(NXObject geometry)
        {
            if (!Geometry.Remove(geometry))
            {
                return false;
            }
            Constraints.Where(c => c.Geometry.Any(g => g.Geometry == geometry)).ToList().ForEach(Drop);
            return true;
        }

        /// <summary>Drops every constraint and dimension (with the dimension's expression), as the sketch goes.</summary>
        internal void RemoveConstraints()
        {
            Constraints.ToList().ForEach(Drop);
        }

        internal void WriteModel(List<string> lines)
        {
            Matrix3x3 m = Orientation.Element;
            lines.Add(BasePart.Line("sketch", Name, BasePart.Format(Origin.X, Origin.Y, Origin.Z),
                BasePart.Format(m.Xx, m.Xy, m.Xz, m.Yx, m.Yy, m.Yz, m.Zx, m.Zy, m.Zz)));
            lines.AddRange(Geometry.Select(ModelGeometry.Write));
            foreach (SketchConstraint constraint in Constraints)
            {
                string used = string.Join(" ", constraint.Geometry.Select(g => Geometry.IndexOf(g.Geometry) + ":" + g.Point));
                lines.Add(constraint is SketchDimensionalConstraint dimension
                    ? BasePart.Line("dimension", constraint.ConstraintType.ToString(), used, dimension.AssociatedExpression.Name,
                        dimension.AssociatedDimension.ReferenceDimensionFlag.ToString())
                    : BasePart.Line("constraint", constraint.ConstraintType.ToString(), used));
            }
        }

        /// <summary>Reads a constraint or dimension line, the geometry given by its place in the sketch.</summary>
        internal void ReadConstraint(string[] fields)
        {
            var type = (ConstraintType)Enum.Parse(typeof(ConstraintType), fields[1]);
            var used = fields[2].Split(' ').Select(f => f.Split(':')).Select(p => (Geometry[int.Parse(p[0])], int.Parse(p[1]))).ToArray();
            Constraints.Add(fields[0] == "dimension"
                ? new SketchDimensionalConstraint(type, used, _part.Expressions.Find(fields[3]),
                    new Dimension { ReferenceDimensionFlag = bool.Parse(fields[4]) })
                : new SketchConstraint(type, used));
        }

        private SketchConstraint Constrain(ConstraintType type, params ConstraintGeometry[] geometry)
        {
            return Add(new SketchConstraint(type, geometry.Select(g => (g.Geometry, (int)g.PointType)).ToArray()));
        }

        private SketchDimensionalConstraint AddDimension(ConstraintType type, Expression expression, DimensionOption option,
            params DimensionGeometry[] geometry)
        {
            bool onArc = type == ConstraintType.RadiusDim || type == ConstraintType.DiameterDim;
            if (onArc && !(geometry[0].Geometry is Arc))
            {
                throw new ArgumentException("A radius or diameter dimension needs an arc or a circle.");
            }
            if (type == ConstraintType.AngularDim && !geometry.All(g => g.Geometry is Line))
            {
                throw new ArgumentException("An angular dimension needs two lines.");
            }
            return Add(new SketchDimensionalConstraint(type, geometry.Select(g => (g.Geometry, (int)g.AssocType)).ToArray(), expression,
                new Dimension { ReferenceDimensionFlag = option == DimensionOption.CreateAsReference }));
        }

        private T Add<T>(T constraint)
            where T : SketchConstraint
        {
            NXObject stranger = constraint.Geometry.Select(g => g.Geometry).FirstOrDefault(g => !Geometry.Contains(g));
            if (stranger != null)
            {
                throw new ArgumentException("A constraint of sketch '" + Name + "' can only act on the sketch's own geometry.");
            }
            Constraints.Add(constraint);
            return constraint;
        }

        private void Drop(SketchConstraint constraint)
        {
            Constraints.Remove(constraint);
            if (constraint is SketchDimensionalConstraint dimension)
            {
                _part.Expressions.Expressions.Remove(dimension.AssociatedExpression);
            }
        }
    }
}
