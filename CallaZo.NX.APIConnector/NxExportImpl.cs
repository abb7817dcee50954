using System;
using System.Collections.Generic;
using System.IO;
using CallaZo.NX.APIConnector.Helpers;
using CallaZo.NX.APIConnector.Session;
using CallaZo.Shared.Comms.MCPOperations;
using CallaZo.Shared.Comms.Models;
using CallaZo.Shared.Tools;
using Newtonsoft.Json.Linq;
using NXOpen;

namespace CallaZo.NX.APIConnector
{
    /// <summary>
    /// NX (NXOpen managed API) implementation of the export / screenshot
    /// heavy-ops contract.
    ///
    /// Each method runs its file/view work on the NX UI thread through
    /// <see cref="UIThreadDispatcher"/>
    ///
    /// Exports use the displayed part, or the work part when nothing is displayed.
    /// </summary>
    public class NxExportImpl : Impl_IExport
    {
        private readonly NXOpen.Session _session;
        private readonly UIThreadDispatcher _ui;

        /// <summary>
        /// The session and dispatcher are read once, so this instance keeps whatever NxAppContext
        /// held when it was constructed.
        /// </summary>
        public NxExportImpl()
        {
            _session = NxAppContext.Session;
            _ui = NxAppContext.Dispatcher;
        }

        public OperationResult ExportFile(JObject args)
        {
            return Run("ExportFile", delegate
            {
                string outputPath = (string)args?["output_path"];
                if (string.IsNullOrWhiteSpace(outputPath))
                    return OperationResult.Error("'output_path' argument is required.");

                // A null from FormatToExtension means the format is unsupported; the listed names
                // in the message are written by hand.
                string format = (string)args?["format"] ?? "STEP";
                if (NxExportFormats.FormatToExtension(format) == null)
                    return OperationResult.Error(
                        $"Format '{format}' is not supported."
                        + " Supported: STEP, IGES, STL, SAT.");

                BasePart part = ExportSource();
                if (part == null)
                    return OperationResult.Error("No part is open in NX.");

                // Force the spec's extension so the export always lands where reported, whatever the caller typed.
                outputPath = NxExportFormats.EnsureFormatExtension(outputPath, format);
                NxExportHelpers.ExportSingle(_session, part, outputPath, format,
                    ChordTolerance(args));

                string message = $"Exported '{NxDocumentHelpers.DisplayName(part)}'"
                    + $" -> '{outputPath}' as {format}.";
                LogFileWriter.Write($"[Brarevel MCP] {message}");
                return OperationResult.Ok(message,
                    JToken.FromObject(new { file_path = outputPath, format, source = NxDocumentHelpers.DisplayName(part) }));
            });
        }

        public OperationResult BatchExportConfigurations(JObject args)
        {
            return Run("BatchExportConfigurations", delegate
            {
                string outputDir = (string)args?["output_dir"];
                if (string.IsNullOrWhiteSpace(outputDir))
                    return OperationResult.Error("'output_dir' argument is required.");
                string format = (string)args?["format"] ?? "STEP";
                string extension = NxExportFormats.FormatToExtension(format);
                if (extension == null)
                    return OperationResult.Error(
                        $"Format '{format}' is not supported."
                        + " Supported: STEP, IGES, STL, SAT.");

                // There are no configurations to iterate.
                JArray configurationNames = args?["configuration_names"] as JArray;
                // An empty configuration_names array is treated the same as an absent one; only a
                // non-empty list is refused.
                if (configurationNames != null && configurationNames.Count > 0)
                    return OperationResult.Error(
                        "NX has no configurations. Drive the part with expressions"
                        + " (api_parameters_set) and export once per state.");

                BasePart part = ExportSource();
                if (part == null)
                    return OperationResult.Error("No part is open in NX.");

                // The file name comes from the part's display name with its extension stripped.
                // For example, "bracket.prt" becomes "bracket" plus the extension for the format.
                string baseName = Path.GetFileNameWithoutExtension(NxDocumentHelpers.DisplayName(part));
                string filePath = Path.Combine(outputDir, baseName + extension);
                NxExportHelpers.ExportSingle(_session, part, filePath, format,
                    ChordTolerance(args));

                // Exactly one file is written, so count is always 1.
                List<String> exported = new List<String> { filePath };
                string msg = $"Batch export: {exported.Count} file(s) written to '{outputDir}'.";
                LogFileWriter.Write($"[Brarevel MCP] {msg}");
                return OperationResult.Ok(msg, JToken.FromObject(new { count = exported.Count, files = exported }));
            });
        }

        /// <summary>
        /// Renders the active view to an image on disk and, when the re-encoded image fits the byte budget,
        /// returns it inline (base64 + media type). Oversized renders are returned by path only.
        /// </summary>
        public OperationResult CaptureViewImage(JObject args)
        {
            return Run("CaptureViewImage", delegate
            {
                string outputPath = (string)args?["output_path"];
                if (string.IsNullOrWhiteSpace(outputPath))
                    return OperationResult.Error("'output_path' argument is required.");

                // A relative output_path resolves under the temp Screenshots folder instead of the working directory.
                if (!Path.IsPathRooted(outputPath))
                    outputPath = Path.Combine(Path.GetTempPath(), "CallaZo", "Screenshots", outputPath);

                // The view name is trimmed and lower-cased, and defaults to "home".
                string view = ((string)args?["view"] ?? "home").Trim().ToLowerInvariant();
                // A missing max_dim_px uses DefaultMaxDimPx. A value that is not an integer
                // throws, and Run returns that as an error.
                int maxDimensionPx = args?["max_dim_px"]?.Value<int>() ?? NxExportHelpers.DefaultMaxDimPx;

                // Unlike the exports, a capture needs the displayed part with no work-part
                // fallback, because the view being rendered belongs to it.
                BasePart part = _session.Parts.Display;
                if (part == null)
                    return OperationResult.Error("No part is displayed in NX.");

                // Orientation is applied before the capture, so the frame shows the requested
                // view.
                NxExportHelpers.ApplyViewOrientation(part, view);
                // Capture the graphics window, then re-encode it so the returned bytes and media type
                // both describe the resized frame.
                string capturedPath = NxExportHelpers.CaptureGraphicsWindow();
                int width;
                int height;
                string mediaType;
                byte[] imageBytes;
                try
                {
                    imageBytes = NxExportHelpers.EncodeCapture(
                        capturedPath, outputPath, maxDimensionPx, out mediaType, out width, out height);
                }
                finally
                {
                    // The raw capture is deleted whether or not encoding succeeds. A failed delete
                    // is ignored so it cannot replace the encode result or its exception.
                    try { File.Delete(capturedPath); } catch { /* best-effort */ }
                }

                JObject payload = JObject.FromObject(new { output_path = outputPath, width, height });
                // null bytes mean the re-encode exceeded the byte budget. The call still succeeds,
                // with the path and size but no inline image.
                if (imageBytes != null)
                {
                    payload["screenshot_base64"] = Convert.ToBase64String(imageBytes);
                    payload["screenshot_media_type"] = mediaType;
                }
                else
                {
                    LogFileWriter.Write(
                        "[Brarevel MCP] CaptureViewImage re-encode exceeded byte budget; returning output_path only.");
                }

                string message = $"Screenshot captured ({width}x{height}, view={view}).";
                LogFileWriter.Write($"[Brarevel MCP] {message}");
                return OperationResult.Ok(message, payload);
            });
        }

        /// <summary>
        /// The part to export: the displayed part, falling back to the work part.
        /// </summary>
        private BasePart ExportSource()
        {
            // An exception from either lookup yields null, so callers report "No part is open"
            // rather than an error.
            try { return _session.Parts.Display ?? _session.Parts.Work; }
            catch { return null; }
        }

        /// <summary>
        /// Runs <paramref name="body"/> on the NX UI thread, mapping any failure to
        /// an <see cref="OperationResult.Error"/> result so the op never throws into the dispatcher.
        /// </summary>
        private OperationResult Run(string operation, Func<OperationResult> body)
        {
            // The try/catch sits inside the dispatched delegate, so the dispatcher only ever
            // receives a result. The full exception goes to the NX log and only the message goes
            // to the caller.
            return _ui.Invoke(delegate
            {
                try
                {
                    return body();
                }
                catch (Exception ex)
                {
                    _session.LogFile.WriteLine($"[Brarevel MCP] {operation} failed: {ex}");
                    LogFileWriter.Write($"[Brarevel MCP] {operation} error: {ex.Message}");
                    return OperationResult.Error(ex.Message);
                }
            });
        }

        /// <summary>The STL chord tolerance from <c>options.chord_tolerance</c>, or null for the export default.</summary>
        private static double? ChordTolerance(JObject args)
        {
            JObject options = args?["options"] as JObject;
            JToken chord = options?["chord_tolerance"];
            return chord == null ? (double?)null : chord.Value<double>();
        }
    }
}
