/*
 * Declares the single import operation, bound to ImportStepBase64 and taking its input as a
 * JObject.
 */
using Newtonsoft.Json.Linq;
using CallaZo.Shared.Comms.Models;
using CallaZo.Shared.Comms.Attributes;

namespace CallaZo.Shared.Comms.MCPOperations {
    public interface Impl_IImport {
        [OperationHandler(OperationCollector.ImportStepBase64)]
        OperationResult ImportStepBase64(JObject args);
    }
}
