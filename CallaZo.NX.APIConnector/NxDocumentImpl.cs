/*
 * Carries out document operations on a live NX session: it reports on and switches the work part,
 * opens, closes, creates and saves parts, steps NX's undo and redo marks, and tallies assembly
 * components. Each public operation wraps its body in Run, which executes it through the
 * dispatcher captured at construction and turns any exception into an error result. Arguments
 * arrive as a JObject read with null-tolerant access and are validated before NX is touched. Name
 * and path lookups go through NxDocumentHelpers.Resolve, and switching parts goes through
 * MakeActive, which sets the display part first and the work part second.
 */
using CallaZo.NX.APIConnector.Helpers;
using CallaZo.NX.APIConnector.Session;
using CallaZo.Shared.Comms.MCPOperations;
using CallaZo.Shared.Comms.Models;
using CallaZo.Shared.Tools;
using CallaZo.Shared.Tools.Basic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NXOpen;
using NXOpen.Assemblies;
using NXOpen.UF;
using System;
using System.Collections.Generic;
using System.IO;

namespace CallaZo.NX.APIConnector
{
    /// <summary>
    /// NX implementation of the document MCP operations. Every call runs on the NX
    /// main thread through the UIThreadDispatcher.
    ///
    /// Document lookup goes through NxDocumentHelpers.Resolve.
    /// </summary>
    public class NxDocumentImpl : Impl_IDocument
    {
        /// <summary>
        /// Read once from NxAppContext in the constructor. Every NX call in this class goes through
        /// this instance.
        /// </summary>
        private readonly NXOpen.Session _session;
        /// <summary>
        /// Used only by Run, which routes each operation body through it.
        /// </summary>
        private readonly UIThreadDispatcher _ui;

        /// <summary>
        /// Both fields are copied from NxAppContext when the object is built, so a later change to
        /// NxAppContext is not seen by an existing instance.
        /// </summary>
        public NxDocumentImpl()
        {
            _session = NxAppContext.Session;
            _ui = NxAppContext.Dispatcher;
        }

        // ------------------------------------------------------------------ Queries

        public OperationResult GetDocumentInfo(JObject args)
        {
            return Run(nameof(GetDocumentInfo), () =>
            {
                // ActivePart prefers the work part and falls back to the display part. It yields
                // null when neither is set or when the lookup throws.
                BasePart active = ActivePart();
                if (active == null)
                {
                    return OperationResult.Error("No part is open in NX.");
                }

                return OperationResult.Ok("Document info retrieved.",
                    JToken.FromObject(NxDocumentHelpers.InfoPayload(active)));
            });
        }

        public OperationResult ListOpenDocuments(JObject args)
        {
            return Run(nameof(ListOpenDocuments), () =>
            {
                // The active part is fetched once before the loop so that each open part is
                // compared against the same value.
                BasePart work = ActivePart();
                List<object> parts = new List<object>();
                foreach (BasePart part in NxDocumentHelpers.OpenParts(_session))
                {
                    // The comparison is by Tag. When no part is active, work is null and no entry
                    // is flagged as the work part.
                    bool isWork = work != null && part.Tag == work.Tag;
                    parts.Add(NxDocumentHelpers.InfoPayload(part, isWork));
                }

                return OperationResult.Ok(
                    string.Format("{0} open part(s).", parts.Count),
                    JToken.FromObject(parts));
            });
        }

        public OperationResult ActivateDocument(JObject args)
        {
            return Run(nameof(ActivateDocument), () =>
            {
                // A null args or a missing key makes the ?. chain yield null, which the whitespace
                // check turns into an error.
                string query = args?["name_or_path"]?.Value<string>();
                if (string.IsNullOrWhiteSpace(query))
                {
                    return OperationResult.Error("'name_or_path' argument is required.");
                }

                // When the lookup fails, its ErrorMessage is passed back to the caller unchanged.
                NxDocumentHelpers.DocumentResolution hit = NxDocumentHelpers.Resolve(_session, query);
                if (!hit.IsResolved)
                {
                    return OperationResult.Error(hit.ErrorMessage);
                }

                // The previous path is captured before MakeActive so the log line can show both
                // the old and the new work part.
                string previous = NxDocumentHelpers.SafeFullPath(ActivePart());
                MakeActive(hit.Part);
                LogFileWriter.LogInfo(string.Format(
                    "[Brarevel MCP] ActivateDocument: work part CHANGED | from='{0}' | to='{1}' | query='{2}' | pass={3}",
                    previous, NxDocumentHelpers.SafeFullPath(hit.Part), query, hit.Match.Pass));

                return OperationResult.Ok(
                    string.Format("Part '{0}' is now the work part.",
                        NxDocumentHelpers.DisplayName(hit.Part)),
                    JToken.FromObject(NxDocumentHelpers.ActivatePayload(hit.Part)));
            });
        }

        public OperationResult OpenDocument(JObject args)
        {
            return Run(nameof(OpenDocument), () =>
            {
                string filePath = args?["file_path"]?.Value<string>();
                if (string.IsNullOrWhiteSpace(filePath))
                {
                    return OperationResult.Error("'file_path' argument is required.");
                }

                // The resolved path is used for both the session lookup and the disk check. Error
                // messages still quote the caller's original file_path.
                string resolved = NxDocumentHelpers.ResolveExistingDocumentPath(filePath);

                // A part already in the session is activated instead of being opened again.
                NxDocumentHelpers.DocumentResolution hit = NxDocumentHelpers.Resolve(_session, resolved);
                // Only an ambiguous match is rejected here. Any other unresolved outcome falls
                // through and the file is opened from disk.
                if (hit.Match != null && hit.Match.Outcome == DocumentMatchOutcome.Ambiguous)
                {
                    return OperationResult.Error(hit.ErrorMessage);
                }

                if (hit.IsResolved)
                {
                    // An already-loaded part goes through MakeActive, which sets the display part
                    // and then the work part, instead of being loaded a second time.
                    MakeActive(hit.Part);
                    return OperationResult.Ok(
                        string.Format("Part '{0}' was already open and is now the work part.",
                            NxDocumentHelpers.DisplayName(hit.Part)),
                        JToken.FromObject(NxDocumentHelpers.ActivatePayload(hit.Part)));
                }

                if (!File.Exists(resolved))
                {
                    return OperationResult.Error(string.Format("File not found: '{0}'.", filePath));
                }

                string previousPath = NxDocumentHelpers.SafeFullPath(ActivePart());
                // The load status is consumed straight after the call, before the null check, so
                // it is read even when NX returns no part.
                BasePart opened = _session.Parts.OpenDisplay(resolved, out PartLoadStatus loadStatus);
                int unloaded = NxDocumentHelpers.ConsumeUnloadedCount(loadStatus);

                if (opened == null)
                {
                    return OperationResult.Error(string.Format("NX returned no part opening '{0}'.", resolved));
                }

                // OpenDisplay makes the new part the display part; SetWork makes it the work part too.
                _session.Parts.SetWork(opened);

                LogFileWriter.LogWarning(string.Format(
                    "[Brarevel MCP] OpenDocument: opened from disk and RETARGETED the work part | from='{0}' | to='{1}'",
                    previousPath, NxDocumentHelpers.SafeFullPath(opened)));

                string message = string.Format("Part '{0}' opened and made the work part.",
                    NxDocumentHelpers.DisplayName(opened));
                // For example, with 2 unloaded parts the message gains "NX left 2 referenced
                // part(s) unloaded, so they are missing from the assembly...".
                if (unloaded > 0)
                {
                    message += string.Format(" NX left {0} referenced part(s) unloaded, so they are ", unloaded)
                             + "missing from the assembly and would be missing from an export too.";
                    LogFileWriter.LogWarning(string.Format(
                        "[Brarevel MCP] OpenDocument: {0} referenced part(s) unloaded", unloaded));
                }

                JObject payload = JObject.FromObject(NxDocumentHelpers.ActivatePayload(opened));
                // The count is always written, including 0, so callers can read the key without
                // checking whether it exists.
                payload["unloaded_part_count"] = unloaded;
                return OperationResult.Ok(message, payload);
            });
        }

        public OperationResult CloseDocument(JObject args)
        {
            return Run(nameof(CloseDocument), () =>
            {
                string query = args?["name_or_path"]?.Value<string>();
                if (string.IsNullOrWhiteSpace(query))
                {
                    return OperationResult.Error("'name_or_path' argument is required.");
                }

                // Defaults to false when the key is absent, which means the part is closed without
                // saving.
                bool saveChanges = args?["save_changes"]?.Value<bool>() ?? false;

                NxDocumentHelpers.DocumentResolution hit = NxDocumentHelpers.Resolve(_session, query);
                if (!hit.IsResolved)
                {
                    return OperationResult.Error(hit.ErrorMessage);
                }

                BasePart part = hit.Part;
                // Name and path are captured before Close, because the part is closed afterwards
                // and these values are still needed for the log and the result.
                string name = NxDocumentHelpers.DisplayName(part);
                string resolvedPath = NxDocumentHelpers.SafeFullPath(part);

                LogFileWriter.LogWarning(string.Format(
                    "[Brarevel MCP] CloseDocument: closing resolved part | query='{0}' | resolved='{1}' | pass={2} | saveChanges={3}",
                    query, resolvedPath, hit.Match.Pass, saveChanges));

                if (saveChanges)
                {
                    // A part without a rooted path is refused before anything is saved or closed,
                    // so it stays open.
                    if (!Path.IsPathRooted(resolvedPath))
                    {
                        return OperationResult.Error(string.Format(
                            "Part '{0}' has never been saved to disk. Call api_document_save_as first, or close with save_changes=false.",
                            name));
                    }
                    // If the save throws, Run converts the exception into an error and the Close
                    // below is skipped, which leaves the part open.
                    NxDocumentHelpers.SaveOrThrow(part, string.Format("closing '{0}'", name));
                }

                // CloseWholeTree.False closes only this part, not its component tree.
                // CloseModified.CloseModified closes it even when it is modified, so unsaved
                // changes are dropped when saveChanges is false.
                part.Close(BasePart.CloseWholeTree.False, BasePart.CloseModified.CloseModified, null);

                return OperationResult.Ok(string.Format("Part '{0}' closed.", name));
            });
        }

        /// <summary>
        /// Creates a new part in the session and makes it the work part.
        /// The part is given a unique path under LocalAppData\CallaZo\NxParts.
        /// </summary>
        public OperationResult NewPartDocument(JObject args)
        {
            // CreatePart picks the first free name for the prefix. In a fresh session with an
            // empty folder this gives brarevel_part1.prt.
            return Run(nameof(NewPartDocument), () => CreatePart("brarevel_part", "part"));
        }

        /// <summary>
        /// Creates a new assembly in the session and makes it the work part.
        ///
        /// An NX assembly is an ordinary NXOpen.Part to which components are added,
        /// so a new assembly is a new part created under its own name prefix.
        /// </summary>
        public OperationResult NewAssemblyDocument(JObject args)
        {
            return Run(nameof(NewAssemblyDocument), () => CreatePart("brarevel_asm", "assembly"));
        }

        public OperationResult SaveDocumentAs(JObject args)
        {
            return Run(nameof(SaveDocumentAs), () =>
            {
                string filePath = args?["file_path"]?.Value<string>();
                if (string.IsNullOrWhiteSpace(filePath))
                {
                    return OperationResult.Error("'file_path' argument is required.");
                }

                // Defaults to false. In that case the guard below refuses a target file that
                // already exists.
                bool allowOverwrite = args?["allow_overwrite"]?.Value<bool>() ?? false;

                BasePart part = ActivePart();
                if (part == null)
                {
                    return OperationResult.Error("No part is open in NX to save.");
                }

                // Bring the requested path to a valid NX extension before saving.
                string normalized = NxDocumentHelpers.NormalizeSaveAsPath(filePath);
                // The comparison ignores case, so a remap that changes only letter case is not
                // logged.
                if (!string.Equals(filePath, normalized, StringComparison.OrdinalIgnoreCase))
                {
                    LogFileWriter.LogInfo(string.Format(
                        "[Brarevel MCP] SaveDocumentAs: remapped path '{0}' -> '{1}'",
                        filePath, normalized));
                }

                string savingPart = NxDocumentHelpers.SafeFullPath(part);
                // File.Exists and Directory.Exists are passed in as delegates. The guard decides
                // IsAllowed, IsInPlace, TargetExists, DirectoryMissing and TargetDirectory from
                // them without touching the disk itself.
                SaveTargetEvaluation target = SaveTargetGuard.Evaluate(
                    normalized, savingPart, allowOverwrite, File.Exists, Directory.Exists);

                string partName = NxDocumentHelpers.DisplayName(part);

                if (!target.IsAllowed)
                {
                    LogFileWriter.LogError(string.Format(
                        "[Brarevel MCP] SaveDocumentAs: REFUSED overwrite of existing file | target='{0}' "
                        + "| savingPart='{1}' | inPlace={2} | allowOverwrite=false",
                        normalized, savingPart, target.IsInPlace));
                    // The refusal returns both a human-readable message and structured data, built
                    // from the same evaluation.
                    return OperationResult.Error(
                        SaveTargetGuard.RefusalMessage(target, normalized, partName, savingPart),
                        JToken.FromObject(SaveTargetGuard.RefusalData(target, normalized, partName, savingPart)));
                }

                if (target.DirectoryMissing)
                {
                    // The target directory is created before SaveAs, since saving into a missing
                    // folder would otherwise fail.
                    Directory.CreateDirectory(target.TargetDirectory);
                }

                if (target.TargetExists)
                {
                    LogFileWriter.LogWarning(string.Format(
                        "[Brarevel MCP] SaveDocumentAs: OVERWRITING existing file | target='{0}' "
                        + "| savingPart='{1}' | inPlace={2} | allowOverwrite=true",
                        normalized, savingPart, target.IsInPlace));
                }

                // Any failure throws, and Run reports it. The messages below are only reached
                // after a successful save.
                NxDocumentHelpers.SaveAsOrThrow(part, normalized, string.Format("saving as '{0}'", normalized));

                // TargetExists and DirectoryMissing were evaluated before the save, so the message
                // describes the state as it was before writing.
                string message = target.TargetExists
                    ? "Part saved as '" + normalized + "', replacing the file that was already there."
                    : "Part saved as '" + normalized + "'.";
                if (target.DirectoryMissing)
                {
                    message += " Created the directory '" + target.TargetDirectory + "'.";
                }

                LogFileWriter.LogInfo("[Brarevel MCP] " + message);
                // The path is read back from the part after the save instead of echoing the
                // normalized input.
                string resultPath = NxDocumentHelpers.SafeFullPath(part);
                return OperationResult.Ok(message, JToken.FromObject(new
                {
                    file_path = resultPath,
                    overwrote_existing = target.TargetExists,
                    created_directory = target.DirectoryMissing
                }));
            });
        }

        /// <summary>
        /// Undoes NX steps newest-first.
        ///
        /// Session.UndoLastNVisibleMarks performs all the requested steps in a single call
        /// and reports through out-parameters whether NX stopped early (stoppedEarly) or emptied
        /// the list (allUndoMarkWasUndone).
        /// </summary>
        public OperationResult UndoDocument(JObject args)
        {
            return Run(nameof(UndoDocument), () =>
            {
                // Defaults to a single step. Zero and negative counts are rejected.
                int count = args?["count"]?.Value<int>() ?? 1;
                if (count < 1)
                {
                    return OperationResult.Error("'count' must be at least 1.");
                }

                // Asking for one mark name serves as an emptiness check, so an empty undo list is
                // reported before NX is asked to undo anything.
                if (NewestUndoMarkNames(1).Length == 0)
                {
                    return OperationResult.Error("NX has no undo marks to undo.");
                }

                // The visible mark count before the undo is kept so the real step count can be
                // worked out if NX stops early. For example, 5 marks before and 2 after gives
                // steps_applied = 3.
                int marksBefore = _session.GetAllUndoMarks(NXOpen.Session.MarkVisibility.Visible).Length;
                // All requested steps are undone in this one call. The two out flags pick which
                // message is built below.
                _session.UndoLastNVisibleMarks(count, out bool allUndoMarkWasUndone, out bool stoppedEarly);

                string message;
                if (stoppedEarly)
                {
                    message = string.Format(
                        "Undo stopped early: NX locked the undo system before all {0} requested ", count)
                        + "step(s) were undone. The steps that did undo are already applied, so do not retry.";
                }
                else if (allUndoMarkWasUndone)
                {
                    message = string.Format("{0} undo step(s) applied. No undo marks remain.", count);
                }
                else
                {
                    message = string.Format("{0} undo step(s) applied.", count);
                }

                LogFileWriter.Write("[Brarevel MCP] " + message);
                return OperationResult.Ok(message, JToken.FromObject(new
                {
                    steps_applied = stoppedEarly
                        ? marksBefore - _session.GetAllUndoMarks(NXOpen.Session.MarkVisibility.Visible).Length
                        : count,
                    performed_all = !stoppedEarly,
                    all_undo_marks_consumed = allUndoMarkWasUndone
                }));
            });
        }

        /// <summary>
        /// Redoes NX steps, only as far as NX's redo stack can go.
        /// </summary>
        public OperationResult RedoDocument(JObject args)
        {
            return Run(nameof(RedoDocument), () =>
            {
                // Defaults to a single step. Zero and negative counts are rejected.
                int count = args?["count"]?.Value<int>() ?? 1;
                if (count < 1)
                {
                    return OperationResult.Error("'count' must be at least 1.");
                }

                int applied = 0;
                string stopReason = null;
                for (int pass = 0; pass < count; pass++)
                {
                    // The newest visible mark is snapshotted before each redo. An unchanged mark
                    // afterwards means the redo had no effect.
                    NXOpen.Session.UndoMarkId before = NewestVisibleMark();
                    try
                    {
                        _session.Redo();
                    }
                    catch (Exception ex)
                    {
                        // An exception from Redo ends the loop and becomes the stop reason instead
                        // of failing the whole operation through Run.
                        stopReason = ex.Message;
                        break;
                    }

                    if (NewestVisibleMark() == before)
                    {
                        stopReason = "NX had nothing further to redo";
                        break;
                    }
                    applied++;
                }

                // When nothing was redone, the result is an error that carries the reason from the
                // first attempt.
                if (applied == 0)
                {
                    return OperationResult.Error(
                        string.Format("NX has nothing to redo ({0}).", stopReason));
                }

                // For example, with count 3, two successful redos and an unchanged mark on the
                // third, the message reads "2 of 3 redo step(s) applied; NX stopped at: NX had
                // nothing further to redo".
                string message = applied == count
                    ? string.Format("{0} redo step(s) applied.", applied)
                    : string.Format("{0} of {1} redo step(s) applied; NX stopped at: {2}",
                        applied, count, stopReason);

                LogFileWriter.Write("[Brarevel MCP] " + message);
                return OperationResult.Ok(message, JToken.FromObject(new { steps_applied = applied }));
            });
        }

        /// <summary>
        /// Lists the undo history, newest first.
        ///
        /// NXOpen exposes only the undo stack, so the "redo" field is always empty.
        /// </summary>
        public OperationResult GetDocumentHistory(JObject args)
        {
            return Run(nameof(GetDocumentHistory), () =>
            {
                // Defaults to the 10 newest undo names. Values below 1 are rejected.
                int count = args?["count"]?.Value<int>() ?? 10;
                if (count < 1)
                {
                    return OperationResult.Error("'count' must be at least 1.");
                }

                // The value is trimmed and lower-cased before validation, so " Both " is accepted
                // as "both".
                string stack = (args?["stack"]?.Value<string>() ?? "undo").Trim().ToLowerInvariant();
                if (stack != "undo" && stack != "redo" && stack != "both")
                {
                    return OperationResult.Error("'stack' must be \"undo\", \"redo\", or \"both\".");
                }

                Dictionary<string, object> payload = new Dictionary<string, object>();
                List<string> summary = new List<string>();

                // Both "undo" and "both" include the undo list.
                if (stack != "redo")
                {
                    string[] undoNames = NewestUndoMarkNames(count);
                    payload["undo"] = undoNames;
                    summary.Add(string.Format("{0} undo step(s)", undoNames.Length));
                }

                // Both "redo" and "both" include an empty redo list. With stack "both" and 3 undo
                // names, the summary reads "History retrieved: 3 undo step(s), no redo steps
                // (NXOpen does not expose the redo stack).".
                if (stack != "undo")
                {
                    payload["redo"] = new string[0];
                    summary.Add("no redo steps (NXOpen does not expose the redo stack)");
                }

                return OperationResult.Ok(
                    "History retrieved: " + string.Join(", ", summary.ToArray()) + ".",
                    JToken.FromObject(payload));
            });
        }

        /// <summary>
        /// Lists the distinct components of the active part's assembly with how often
        /// each one occurs.
        /// </summary>
        public OperationResult ListAssemblyComponents(JObject args)
        {
            return Run(nameof(ListAssemblyComponents), () =>
            {
                BasePart active = ActivePart();
                if (active == null)
                {
                    return OperationResult.Error("No part is open in NX.");
                }

                // The ?. guards a part without a component assembly. That case, and a root without
                // children, both count as "not an assembly".
                Component root = active.ComponentAssembly?.RootComponent;
                if (root == null || root.GetChildren().Length == 0)
                {
                    return OperationResult.Error(
                        $"Part '{NxDocumentHelpers.DisplayName(active)}' has no components. Open or activate an assembly first.");
                }

                // The key comparison ignores case, so paths that differ only in letter case merge
                // into one entry.
                Dictionary<string, ComponentTally> unique = new Dictionary<string, ComponentTally>(StringComparer.OrdinalIgnoreCase);
                // The return value counts every occurrence at every depth, while the dictionary
                // keeps one entry per prototype. For example, a plate with 4 bolts yields 2 unique
                // entries and 5 total occurrences.
                int totalComponents = CollectComponents(root, unique);

                List<object> list = new List<object>();
                foreach (KeyValuePair<string, ComponentTally> kv in unique)
                {
                    list.Add(new
                    {
                        name = kv.Value.Name,
                        part_number = kv.Value.PartNumber,
                        full_path = kv.Value.FullPath,
                        count = kv.Value.Count
                    });
                }

                return OperationResult.Ok(
                    $"{list.Count} unique component(s) found ({totalComponents} total occurrences).",
                    JToken.FromObject(list));
            });
        }

        /// <summary>
        /// Walks the component tree, tallying each distinct prototype ONCE and returning how
        /// many component occurrences were visited (duplicates included).
        ///
        /// Keyed by the prototype's full path rather than by name, so one part used several
        /// times reads as one entry with its count. A part with no backing file (never
        /// saved) has an empty path and is keyed by name instead.
        /// </summary>
        private static int CollectComponents(Component parent, Dictionary<string, ComponentTally> unique)
        {
            // The walk is depth-first and recursive. Each level returns its own occurrences plus
            // those of its whole subtree.
            int occurrences = 0;
            foreach (Component child in parent.GetChildren())
            {
                if (child == null)
                {
                    // A null child is neither counted nor descended into.
                    continue;
                }

                occurrences++;

                BasePart prototype = child.Prototype as BasePart;
                string fullPath = NxDocumentHelpers.SafeFullPath(prototype);
                string name = SafeComponentName(child);
                // The "#" prefix keeps name-based keys apart from path-based keys.
                string key = fullPath.Length > 0 ? fullPath : "#" + name;

                if (unique.TryGetValue(key, out ComponentTally existing))
                {
                    // ComponentTally is a class, so incrementing the instance returned by
                    // TryGetValue updates the stored entry directly. Name and PartNumber stay as
                    // they were recorded at the first occurrence.
                    existing.Count++;
                }
                else
                {
                    unique[key] = new ComponentTally
                    {
                        Name = name,
                        PartNumber = fullPath.Length > 0 ? Path.GetFileNameWithoutExtension(fullPath) : name,
                        FullPath = fullPath,
                        Count = 1
                    };
                }

                // Grandchildren are counted here, so an assembly nested inside a component
                // contributes its own occurrences as well.
                occurrences += CollectComponents(child, unique);
            }

            return occurrences;
        }

        /// <summary>
        /// An instance's name for reporting.
        /// Prefer the instance's own name; only fall back to the prototype part name when
        /// the instance name is blank.
        /// </summary>
        private static string SafeComponentName(Component component)
        {
            try
            {
                // Reading DisplayName happens inside the try. Both a throw and a blank value lead
                // to the prototype's name below.
                string instanceName = component.DisplayName;
                if (!string.IsNullOrWhiteSpace(instanceName))
                {
                    return instanceName;
                }
            }
            catch
            {
                // fall through to the prototype name
            }

            // The ?. means a null component or a prototype that is not a BasePart passes null on
            // to the helper.
            return NxDocumentHelpers.DisplayName(component?.Prototype as BasePart);
        }

        // ------------------------------------------------------------------ Helpers

        /// <summary>
        /// The newest VISIBLE undo mark, used to detect whether a redo changed anything.
        /// </summary>
        private NXOpen.Session.UndoMarkId NewestVisibleMark()
        {
            try
            {
                // RedoDocument compares successive results of this call to detect whether a redo
                // did anything.
                return _session.GetNewestUndoMark(NXOpen.Session.MarkVisibility.Visible);
            }
            catch
            {
                // When NX throws, id 0 is returned, so two failed reads compare equal and the redo
                // loop treats that as "nothing further to redo".
                return 0;
            }
        }

        /// <summary>
        /// Newest-first names of the most recent undo marks. Reads GetAllUndoMarks once and,
        /// since its ordering is not guaranteed, compares its first entry with the newest
        /// mark to decide in which direction to walk until count names have been collected.
        /// </summary>
        private string[] NewestUndoMarkNames(int count)
        {
            NXOpen.Session.UndoMarkData[] marks = _session.GetAllUndoMarks(NXOpen.Session.MarkVisibility.Visible);
            if (marks == null || marks.Length == 0)
            {
                return new string[0];
            }

            NXOpen.Session.UndoMarkId newest = _session.GetNewestUndoMark(NXOpen.Session.MarkVisibility.Visible);
            // If the first entry is the newest mark, the array is read forwards, otherwise
            // backwards. For example, [m1, m2, m3] with m3 newest is walked from index 2 down to
            // 0.
            bool newestFirst = marks[0].Id == newest;

            List<string> names = new List<string>();
            // The loop stops once count names are collected or the array is exhausted. A mark that
            // fails to name is skipped and the next older one takes its place.
            for (int step = 0; step < marks.Length && names.Count < count; step++)
            {
                NXOpen.Session.UndoMarkData mark = newestFirst ? marks[step] : marks[marks.Length - 1 - step];
                try
                {
                    names.Add(_session.GetUndoMarkName(mark.Id));
                }
                catch
                {
                    // The mark vanished between enumeration and naming; skip it.
                }
            }

            return names.ToArray();
        }

        /// <summary>
        /// Creates a new part of the given kind, makes it the display AND
        /// work part, and logs the result.
        /// </summary>
        private OperationResult CreatePart(string prefix, string kind)
        {
            // The path is chosen before creation so that NX receives a file name that is not
            // already in use.
            string newPath = UniquePartPath(prefix);

            // The new part is created with millimetre units.
            BasePart part = _session.Parts.NewDisplay(newPath, Part.Units.Millimeters);
            if (part == null)
            {
                return OperationResult.Error(string.Format("NX returned no part creating a new {0}.", kind));
            }

            // NewDisplay makes it the display part but not the work part.
            _session.Parts.SetWork(part);

            // The name and path are read from the part NX created, not from newPath.
            var payload = new { name = NxDocumentHelpers.DisplayName(part), path = NxDocumentHelpers.SafeFullPath(part) };
            string message = string.Format("New {0} '{1}' created and made the work part.", kind, payload.name);

            LogFileWriter.Write("[Brarevel MCP] " + message);

            return OperationResult.Ok(message, JToken.FromObject(payload));
        }

        /// <summary>
        /// A path under LocalAppData that collides neither with an open part's display
        /// name nor with an existing file.
        /// </summary>
        private string UniquePartPath(string prefix)
        {
            // CreateDirectory does nothing when the folder already exists, so calling it on every
            // creation is harmless.
            string sessionDir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "CallaZo", "NxParts");
            Directory.CreateDirectory(sessionDir);

            HashSet<string> taken = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (BasePart open in NxDocumentHelpers.OpenParts(_session))
            {
                // Open parts are compared by display name with any extension removed, so an open
                // part named brarevel_part1.prt occupies the stem brarevel_part1.
                taken.Add(Path.GetFileNameWithoutExtension(NxDocumentHelpers.DisplayName(open)));
            }

            // Serials are tried from 1 upward until a stem is free both in the session and on
            // disk. For example, if brarevel_part1 is open and brarevel_part2.prt exists on disk,
            // the result is brarevel_part3.prt.
            int serial = 1;
            while (true)
            {
                string stem = prefix + serial;
                string candidate = Path.Combine(sessionDir, stem + ".prt");
                if (!taken.Contains(stem) && !File.Exists(candidate))
                {
                    return candidate;
                }
                serial++;
            }
        }

        /// <summary>
        /// Makes a part the display and work part, logging any referenced parts
        /// NX left unloaded.
        /// </summary>
        private void MakeActive(BasePart part)
        {
            // The load status from switching the display part is checked for referenced parts that
            // NX left unloaded.
            _session.Parts.SetDisplay(part, false, true, out PartLoadStatus status);

            int unloaded = NxDocumentHelpers.ConsumeUnloadedCount(status);
            if (unloaded > 0)
            {
                LogFileWriter.LogWarning(string.Format(
                    "[Brarevel MCP] MakeActive: NX left {0} referenced part(s) unloaded for '{1}'", unloaded,
                    NxDocumentHelpers.SafeFullPath(part)));
            }

            // The work part is set after the display part so that both end up pointing at the
            // requested part.
            _session.Parts.SetWork(part);
        }

        private BasePart ActivePart()
        {
            try
            {
                // Work takes precedence over Display. If NX throws while reading either one, the
                // result is null instead of an exception.
                return _session.Parts.Work ?? _session.Parts.Display;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Runs an operation on the NX main thread, converting any exception into an
        /// error result rather than letting it cross the MCP dispatcher.
        /// </summary>
        private OperationResult Run(string operation, Func<OperationResult> body)
        {
            // The try sits inside the dispatched lambda, so exceptions are caught on the NX
            // thread, and Invoke hands back either the body's result or the error result.
            return _ui.Invoke(() =>
            {
                try
                {
                    return body();
                }
                catch (Exception ex)
                {
                    // The full exception text goes to the NX session log. LogFileWriter and the
                    // caller receive only ex.Message.
                    _session.LogFile.WriteLine(string.Format("[Brarevel MCP] {0} failed: {1}", operation, ex));
                    LogFileWriter.Write("[Brarevel MCP] " + operation + " error: " + ex.Message);
                    return OperationResult.Error(ex.Message);
                }
            });
        }

        /// <summary>
        /// One unique component prototype, accumulated across every occurrence of it.
        /// </summary>
        private sealed class ComponentTally
        {
            /// <summary>
            /// Recorded from the first occurrence seen and never updated afterwards.
            /// </summary>
            public string Name;
            public string PartNumber;
            public string FullPath;
            /// <summary>
            /// Starts at 1 when the entry is created and is incremented once for each further
            /// occurrence of the same key.
            /// </summary>
            public int Count;
        }
    }
}
