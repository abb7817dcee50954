/*
 * Holds each operation name as a compile-time string constant, grouped by area, with every value
 * following the pattern api_<group>_<action>. These must stay const, because C# accepts only
 * constant expressions as attribute arguments and the OperationHandler attributes on the Impl_I*
 * interfaces take these values. Const values are copied into every assembly compiled against them,
 * so a changed value reaches other assemblies only after they are rebuilt.
 */
namespace CallaZo.Shared.Comms
{
    /// <summary>
    /// The names of all operations; the Impl_I* interfaces bind each to a method with the OperationHandler attribute.
    /// </summary>
    public static class OperationCollector
    {
        /// <summary>
        /// Each value is its constant's words in snake case. For example, SketchCircleCenterRadius
        /// becomes api_sketch_circle_center_radius. All values in the class are distinct from one
        /// another.
        /// </summary>
        public const string SketchCreate = "api_sketch_create";
        public const string SketchPoint = "api_sketch_point";
        public const string SketchLineTwoPoints = "api_sketch_line_two_points";
        public const string SketchCircleCenterRadius = "api_sketch_circle_center_radius";
        public const string SketchRectangleTwoPoints = "api_sketch_rectangle_two_points";
        public const string SketchList = "api_sketch_list";
        public const string SketchArc = "api_sketch_arc";
        public const string SketchEllipseArc = "api_sketch_ellipse_arc";
        public const string SketchSpline = "api_sketch_spline";
        public const string SketchConstraintAdd = "api_sketch_constraint_add";
        public const string SketchDimensionAdd = "api_sketch_dimension_add";
        public const string SketchDimensionSetDriven = "api_sketch_dimension_set_driven";
        public const string SketchEntityDelete = "api_sketch_entity_delete";
        public const string SketchDelete = "api_sketch_delete";
        public const string SketchSlot = "api_sketch_slot";
        public const string SketchPolyline = "api_sketch_polyline";
        public const string SketchText = "api_sketch_text";
        /// <summary>
        /// SketchText and SketchTextNative are two distinct names, so each can be attached to its
        /// own handler method.
        /// </summary>
        public const string SketchTextNative = "api_sketch_text_native";
        public const string SketchEllipseCenterRadii = "api_sketch_ellipse_center_radii";

        /// <summary>
        /// Bound by Impl_IFeatures, which also carries DocumentRebuild. Not every handler there
        /// uses a name from this group.
        /// </summary>
        public const string FeatureExtrude = "api_feature_extrude";
        public const string FeatureExtrudeAdvanced = "api_feature_extrude_advanced";
        public const string FeatureRevolve = "api_feature_revolve";
        public const string FeatureSweep = "api_feature_sweep";
        public const string FeatureLoft = "api_feature_loft";
        public const string FeatureShell = "api_feature_shell";
        public const string FeatureHole = "api_feature_hole";
        public const string FeatureThread = "api_feature_thread";
        public const string FeatureDelete = "api_feature_delete";
        public const string FeatureList = "api_feature_list";
        public const string FeatureSuppress = "api_feature_suppress";
        public const string FeatureUnsuppress = "api_feature_unsuppress";
        public const string FeatureTransformRotate = "api_feature_transform_rotate";

        /// <summary>
        /// Bound by Impl_IEdgeFeatures, where EdgeDraft is attached to the AddFaceDraft method.
        /// </summary>
        public const string EdgeFillet = "api_edge_fillet";
        public const string EdgeChamfer = "api_edge_chamfer";
        public const string EdgeDraft = "api_edge_draft";

        /// <summary>
        /// Bound by Impl_IPatterns, where PatternMirror is attached to CreateMirrorFeature.
        /// </summary>
        public const string PatternRectangular = "api_pattern_rectangular";
        public const string PatternCircular = "api_pattern_circular";
        public const string PatternMirror = "api_pattern_mirror";

        /// <summary>
        /// Bound one to one by the five methods of Impl_IAnalysis, in the same order.
        /// </summary>
        public const string AnalysisMassProperties = "api_analysis_mass_properties";
        public const string AnalysisBoundingBox = "api_analysis_bounding_box";
        public const string AnalysisMeasureDistance = "api_analysis_measure_distance";
        public const string AnalysisCheckInterference = "api_analysis_check_interference";
        public const string AnalysisDraftAngle = "api_analysis_draft_angle";

        /// <summary>
        /// Bound by Impl_IExport, with ExportBatch on BatchExportConfigurations and
        /// ExportScreenshot on CaptureViewImage.
        /// </summary>
        public const string ExportFile = "api_export_file";
        public const string ExportBatch = "api_export_batch";
        public const string ExportScreenshot = "api_export_screenshot";

        /// <summary>
        /// Bound in declaration order by the seven methods of Impl_IDrawing.
        /// </summary>
        public const string DrawingCreate = "api_drawing_create";
        public const string DrawingAddBaseView = "api_drawing_add_base_view";
        public const string DrawingAddProjectedView = "api_drawing_add_projected_view";
        public const string DrawingAddSectionView = "api_drawing_add_section_view";
        public const string DrawingAddDetailView = "api_drawing_add_detail_view";
        public const string DrawingAddDimensions = "api_drawing_add_dimensions";
        public const string DrawingListViews = "api_drawing_list_views";

        /// <summary>
        /// Eight of these nine are bound by Impl_IAssembly, while AssemblyListComponents is bound
        /// by Impl_IDocument. The group prefix alone does not decide which interface handles a
        /// name.
        /// </summary>
        public const string AssemblyListComponents = "api_assembly_list_components";
        public const string AssemblyAddComponent = "api_assembly_add_component";
        public const string AssemblySetOccurrenceColor = "api_assembly_set_occurrence_color";
        public const string AssemblyMoveComponent = "api_assembly_move_component";
        public const string AssemblyAddConstraint = "api_assembly_add_constraint";
        public const string AssemblyListConstraints = "api_assembly_list_constraints";
        public const string AssemblySuppressOccurrence = "api_assembly_suppress_occurrence";
        public const string AssemblyUnsuppressOccurrence = "api_assembly_unsuppress_occurrence";
        public const string AssemblyAddIrConstraint = "api_assembly_add_ir_constraint";

        /// <summary>
        /// Impl_IDocument binds all of these except DocumentRebuild, which Impl_IFeatures attaches
        /// to RebuildDocument.
        /// </summary>
        public const string DocumentInfo = "api_document_info";
        public const string DocumentListOpen = "api_document_list_open";
        public const string DocumentActivate = "api_document_activate";
        public const string DocumentOpen = "api_document_open";
        public const string DocumentClose = "api_document_close";
        public const string DocumentRebuild = "api_document_rebuild";
        public const string DocumentNewPart = "api_document_new_part";
        public const string DocumentNewAssembly = "api_document_new_assembly";
        public const string DocumentSaveAs = "api_document_save_as";
        public const string DocumentUndo = "api_document_undo";
        public const string DocumentRedo = "api_document_redo";
        public const string DocumentGetHistory = "api_document_get_history";

        /// <summary>
        /// Bound by Impl_IParameters, with listing, reading and writing each given its own name.
        /// </summary>
        public const string ParametersList = "api_parameters_list";
        public const string ParametersGet = "api_parameters_get";
        public const string ParametersSet = "api_parameters_set";

        /// <summary>
        /// The import group has this single name, carried by Impl_IImport.ImportStepBase64.
        /// </summary>
        public const string ImportStepBase64 = "api_import_step_base64";

        /// <summary>
        /// Bound one to one by Impl_IMacro, in the same order as its methods.
        /// </summary>
        public const string MacroList = "api_macro_list";
        public const string MacroRun = "api_macro_run";
        public const string MacroCreate = "api_macro_create";
        public const string MacroGetCode = "api_macro_get_code";
        public const string MacroDelete = "api_macro_delete";
    }
}
