/*
 * Declares the solid-feature operations: extrude, with a separate advanced variant, plus revolve,
 * sweep, loft, shell, hole and thread. It also covers deleting, listing, suppressing,
 * unsuppressing and rotating features, and rebuilding. Every method has the same shape, a JObject
 * of arguments in and an OperationResult out. Its OperationHandler attribute binds each to a
 * Feature constant, except the rebuild method.
 */
using Newtonsoft.Json.Linq;
using CallaZo.Shared.Comms.Models;
using CallaZo.Shared.Comms.Attributes;

namespace CallaZo.Shared.Comms.MCPOperations {
    public interface Impl_IFeatures {
        [OperationHandler(OperationCollector.FeatureExtrude)]
        OperationResult CreateExtrusion(JObject args);

        [OperationHandler(OperationCollector.FeatureExtrudeAdvanced)]
        OperationResult CreateExtrusionAdvanced(JObject args);

        [OperationHandler(OperationCollector.FeatureRevolve)]
        OperationResult CreateRevolve(JObject args);

        [OperationHandler(OperationCollector.FeatureSweep)]
        OperationResult CreateSweep(JObject args);

        [OperationHandler(OperationCollector.FeatureLoft)]
        OperationResult CreateLoft(JObject args);

        [OperationHandler(OperationCollector.FeatureShell)]
        OperationResult CreateShell(JObject args);

        [OperationHandler(OperationCollector.FeatureHole)]
        OperationResult CreateHole(JObject args);

        [OperationHandler(OperationCollector.FeatureThread)]
        OperationResult CreateThread(JObject args);

        [OperationHandler(OperationCollector.FeatureDelete)]
        OperationResult DeleteFeature(JObject args);

        [OperationHandler(OperationCollector.FeatureList)]
        OperationResult ListFeatures(JObject args);

        [OperationHandler(OperationCollector.FeatureSuppress)]
        OperationResult SuppressFeature(JObject args);

        [OperationHandler(OperationCollector.FeatureUnsuppress)]
        OperationResult UnsuppressFeature(JObject args);

        /// <summary>
        /// TransformRotate carries FeatureTransformRotate, so it stays in the feature group despite
        /// its transform wording.
        /// </summary>
        [OperationHandler(OperationCollector.FeatureTransformRotate)]
        OperationResult TransformRotate(JObject args);

        /// <summary>
        /// Declared here but bound to DocumentRebuild, a document-group name that Impl_IDocument
        /// does not carry.
        /// </summary>
        [OperationHandler(OperationCollector.DocumentRebuild)]
        OperationResult RebuildDocument(JObject args);
    }
}
