using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using CallaZo.Shared.Comms.Attributes;
using CallaZo.Shared.Comms.Models;
using CallaZo.Shared.DataModels;

namespace CallaZo.Shared.Comms.MCPOperations
{
    /// <summary>
    /// MCP operations for parametric sketching
    /// Provides comprehensive sketch creation and editing capabilities
    /// </summary>
    public interface Impl_ISketching
    {
        /// <summary>
        /// Create a new sketch on a plane
        /// </summary>
        [OperationHandler(OperationCollector.SketchCreate)]
        OperationResult CreateSketch(JObject args);

        /// <summary>
        /// List all sketches in the document
        /// </summary>
        [OperationHandler(OperationCollector.SketchList)]
        OperationResult ListSketches(JObject args);

        /// <summary>
        /// Add a point to a sketch
        /// </summary>
        [OperationHandler(OperationCollector.SketchPoint)]
        OperationResult AddSketchPoint(JObject args);

        /// <summary>
        /// Add a line defined by two points
        /// </summary>
        [OperationHandler(OperationCollector.SketchLineTwoPoints)]
        OperationResult AddSketchLineTwoPoints(JObject args);

        /// <summary>
        /// Add a circle defined by center and radius
        /// </summary>
        [OperationHandler(OperationCollector.SketchCircleCenterRadius)]
        OperationResult AddSketchCircle(JObject args);

        /// <summary>
        /// Add a rectangle defined by two corner points
        /// </summary>
        [OperationHandler(OperationCollector.SketchRectangleTwoPoints)]
        OperationResult AddSketchRectangle(JObject args);

        /// <summary>
        /// Add an arc defined by center, start, and end points
        /// </summary>
        [OperationHandler(OperationCollector.SketchArc)]
        OperationResult AddSketchArc(JObject args);

        /// <summary>
        /// Add an elliptical arc defined by center, start, end points and ellipse properties
        /// </summary>
        [OperationHandler(OperationCollector.SketchEllipseArc)]
        OperationResult AddSketchEllipseArc(JObject args);

        /// <summary>
        /// Add a spline curve through points
        /// </summary>
        [OperationHandler(OperationCollector.SketchSpline)]
        OperationResult AddSketchSpline(JObject args);

        /// <summary>
        /// Add a polyline through points
        /// </summary>
        [OperationHandler(OperationCollector.SketchPolyline)]
        OperationResult AddSketchPolyline(JObject args);

        /// <summary>
        /// Add a slot (rounded rectangle) defined by two center points and width
        /// </summary>
        [OperationHandler(OperationCollector.SketchSlot)]
        OperationResult AddSketchSlot(JObject args);

        /// <summary>
        /// Add an ellipse defined by center, major/minor axis points
        /// </summary>
        [OperationHandler(OperationCollector.SketchEllipseCenterRadii)]
        OperationResult AddSketchEllipse(JObject args);

        /// <summary>
        /// Add text to sketch
        /// </summary>
        [OperationHandler(OperationCollector.SketchText)]
        OperationResult AddSketchText(JObject args);

        /// <summary>
        /// Add text to sketch using the native text input API
        /// </summary>
        [OperationHandler(OperationCollector.SketchTextNative)]
        OperationResult AddSketchTextNative(JObject args);

        /// <summary>
        /// Add constraint to sketch entities
        /// </summary>
        [OperationHandler(OperationCollector.SketchConstraintAdd)]
        OperationResult AddSketchConstraint(JObject args);

        /// <summary>
        /// Add dimension constraint to sketch entities
        /// </summary>
        [OperationHandler(OperationCollector.SketchDimensionAdd)]
        OperationResult AddSketchDimension(JObject args);

        /// <summary>
        /// Toggle driven/driving state of an existing sketch dimension.
        /// When isDriven is true, the dimension becomes reference-only (no parameter,
        /// won't modify geometry). Use to neutralize dims that were accidentally
        /// created as driving and would otherwise reject contradictory edits.
        /// </summary>
        [OperationHandler(OperationCollector.SketchDimensionSetDriven)]
        OperationResult SetDimensionDriven(JObject args);

        /// <summary>
        /// Delete sketch entity
        /// </summary>
        [OperationHandler(OperationCollector.SketchEntityDelete)]
        OperationResult DeleteSketchEntity(JObject args);

        /// <summary>
        /// Delete entire sketch
        /// </summary>
        [OperationHandler(OperationCollector.SketchDelete)]
        OperationResult DeleteSketch(JObject args);
    }
}
