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
        [OperationHandler("api_sketch_create")]
        OperationResult CreateSketch(JObject args);

        /// <summary>
        /// List all sketches in the document
        /// </summary>
        [OperationHandler("api_sketch_list")]
        OperationResult ListSketches(JObject args);

        /// <summary>
        /// Add a point to a sketch
        /// </summary>
        [OperationHandler("api_sketch_point")]
        OperationResult AddSketchPoint(JObject args);

        /// <summary>
        /// Add a line defined by two points
        /// </summary>
        [OperationHandler("api_sketch_line_two_points")]
        OperationResult AddSketchLineTwoPoints(JObject args);

        /// <summary>
        /// Add a circle defined by center and radius
        /// </summary>
        [OperationHandler("api_sketch_circle_center_radius")]
        OperationResult AddSketchCircle(JObject args);

        /// <summary>
        /// Add a rectangle defined by two corner points
        /// </summary>
        [OperationHandler("api_sketch_rectangle_two_points")]
        OperationResult AddSketchRectangle(JObject args);

        /// <summary>
        /// Add an arc defined by center, start, and end points
        /// </summary>
        [OperationHandler("api_sketch_arc")]
        OperationResult AddSketchArc(JObject args);

        /// <summary>
        /// Add an elliptical arc defined by center, start, end points and ellipse properties
        /// </summary>
        [OperationHandler("api_sketch_ellipse_arc")]
        OperationResult AddSketchEllipseArc(JObject args);

        /// <summary>
        /// Add a spline curve through points
        /// </summary>
        [OperationHandler("api_sketch_spline")]
        OperationResult AddSketchSpline(JObject args);

        /// <summary>
        /// Add a polyline through points
        /// </summary>
        [OperationHandler("api_sketch_polyline")]
        OperationResult AddSketchPolyline(JObject args);

        /// <summary>
        /// Add a slot (rounded rectangle) defined by two center points and width
        /// </summary>
        [OperationHandler("api_sketch_slot")]
        OperationResult AddSketchSlot(JObject args);

        /// <summary>
        /// Add an ellipse defined by center, major/minor axis points
        /// </summary>
        [OperationHandler("api_sketch_ellipse_center_radii")]
        OperationResult AddSketchEllipse(JObject args);

        /// <summary>
        /// Add text to sketch
        /// </summary>
        [OperationHandler("api_sketch_text")]
        OperationResult AddSketchText(JObject args);

        /// <summary>
        /// Add text to sketch using the native text input API
        /// </summary>
        [OperationHandler("api_sketch_text_native")]
        OperationResult AddSketchTextNative(JObject args);

        /// <summary>
        /// Add constraint to sketch entities
        /// </summary>
        [OperationHandler("api_sketch_constraint_add")]
        OperationResult AddSketchConstraint(JObject args);

        /// <summary>
        /// Add dimension constraint to sketch entities
        /// </summary>
        [OperationHandler("api_sketch_dimension_add")]
        OperationResult AddSketchDimension(JObject args);

        /// <summary>
        /// Toggle driven/driving state of an existing sketch dimension.
        /// When isDriven is true, the dimension becomes reference-only (no parameter,
        /// won't modify geometry). Use to neutralize dims that were accidentally
        /// created as driving and would otherwise reject contradictory edits.
        /// </summary>
        [OperationHandler("api_sketch_dimension_set_driven")]
        OperationResult SetDimensionDriven(JObject args);

        /// <summary>
        /// Delete sketch entity
        /// </summary>
        [OperationHandler("api_sketch_entity_delete")]
        OperationResult DeleteSketchEntity(JObject args);

        /// <summary>
        /// Delete entire sketch
        /// </summary>
        [OperationHandler("api_sketch_delete")]
        OperationResult DeleteSketch(JObject args);
    }
}
