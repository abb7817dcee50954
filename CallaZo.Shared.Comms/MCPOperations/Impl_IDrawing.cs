/*
 * Declares seven drawing operations: creating a drawing, adding base, projected, section and
 * detail views, adding dimensions, and listing views. Each takes a JObject of arguments, returns
 * an OperationResult, and is bound by its OperationHandler attribute to the api_drawing_* constant
 * of the same order in OperationCollector.
 */
using Newtonsoft.Json.Linq;
using CallaZo.Shared.Comms.Models;
using CallaZo.Shared.Comms.Attributes;

namespace CallaZo.Shared.Comms.MCPOperations {
    public interface Impl_IDrawing {
        [OperationHandler(OperationCollector.DrawingCreate)]
        OperationResult CreateDrawingFromModel(JObject args);

        [OperationHandler(OperationCollector.DrawingAddBaseView)]
        OperationResult AddBaseView(JObject args);

        [OperationHandler(OperationCollector.DrawingAddProjectedView)]
        OperationResult AddProjectedView(JObject args);

        [OperationHandler(OperationCollector.DrawingAddSectionView)]
        OperationResult AddSectionView(JObject args);

        [OperationHandler(OperationCollector.DrawingAddDetailView)]
        OperationResult AddDetailView(JObject args);

        [OperationHandler(OperationCollector.DrawingAddDimensions)]
        OperationResult AddDimensions(JObject args);

        [OperationHandler(OperationCollector.DrawingListViews)]
        OperationResult ListDrawingViews(JObject args);
    }
}
