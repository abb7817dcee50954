/*
 * Declares three export operations. BatchExportConfigurations carries the ExportBatch name and
 * CaptureViewImage carries ExportScreenshot, so method and operation names differ.
 */
using Newtonsoft.Json.Linq;
using CallaZo.Shared.Comms.Models;
using CallaZo.Shared.Comms.Attributes;

namespace CallaZo.Shared.Comms.MCPOperations {
    public interface Impl_IExport {
        [OperationHandler(OperationCollector.ExportFile)]
        OperationResult ExportFile(JObject args);

        [OperationHandler(OperationCollector.ExportBatch)]
        OperationResult BatchExportConfigurations(JObject args);

        [OperationHandler(OperationCollector.ExportScreenshot)]
        OperationResult CaptureViewImage(JObject args);
    }
}
