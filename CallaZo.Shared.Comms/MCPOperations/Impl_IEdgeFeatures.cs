/*
 * Declares three edge operations taking JObject arguments and returning OperationResult.
 * AddFaceDraft carries the EdgeDraft name, so the method name and the operation name differ.
 */
using Newtonsoft.Json.Linq;
using CallaZo.Shared.Comms.Models;
using CallaZo.Shared.Comms.Attributes;

namespace CallaZo.Shared.Comms.MCPOperations {
    public interface Impl_IEdgeFeatures {
        [OperationHandler(OperationCollector.EdgeFillet)]
        OperationResult AddFillet(JObject args);

        [OperationHandler(OperationCollector.EdgeChamfer)]
        OperationResult AddChamfer(JObject args);

        [OperationHandler(OperationCollector.EdgeDraft)]
        OperationResult AddFaceDraft(JObject args);
    }
}
