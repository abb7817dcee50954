/*
 * Exposes assembly operations on the open NX work part to callers that pass JSON arguments, and
 * each operation returns an OperationResult. Every public operation goes through Run. Run marshals
 * the body onto the UI thread via the dispatcher, fetches the work part and checks that an
 * assembly exists where one is required. For mutating calls it also sets an invisible undo mark
 * and rolls back to it when the body returns a failed result or throws. Bodies resolve occurrences
 * by name through Resolve, convert millimetre arguments with the factor from MmToPart, and hand
 * constraint work to Solve or Ground, each of which builds, solves and clears a positioner
 * network. Exceptions from a body are caught, logged and turned into error results.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using CallaZo.NX.APIConnector.Helpers;
using CallaZo.NX.APIConnector.Session;
using CallaZo.Shared.Comms;
using CallaZo.Shared.Comms.Models;
using CallaZo.Shared.Comms.MCPOperations;
using CallaZo.Shared.Tools;
using Newtonsoft.Json.Linq;
using NXOpen;
using NXOpen.Assemblies;
using NXOpen.Positioning;
using NXOpen.UF;

namespace CallaZo.NX.APIConnector
{
    /// <summary>
    /// Assembly operations on the open NX work part: adding, moving, constraining, suppressing and
    /// colouring component occurrences. Components are resolved by name through the open assembly.
    ///
    /// Mutations run inside a named undo mark and roll back to it when they fail.
    /// </summary>
    public class NxAssemblyImpl : Impl_IAssembly
    {
        // Colour model and match metric for NX's closest-colour lookup.
        private const int RgbModel        = 0;
        /// <summary>
        /// Both constants are passed to AskClosestColor in AssemblySetOccurrenceColor, together
        /// with red, green and blue values that Channel has already clamped to [0, 1].
        /// </summary>
        private const int EuclideanDistance = 1;

        /// <summary>
        /// Used for the work part, undo marks and the NX log file; it is read once from the shared
        /// app context at construction, so it is fixed for the life of this object.
        /// </summary>
        private readonly NXOpen.Session _session;
        /// <summary>
        /// Every public operation runs its body through this dispatcher's Invoke, so all NX calls
        /// happen on the thread the dispatcher targets.
        /// </summary>
        private readonly UIThreadDispatcher _ui;

        public NxAssemblyImpl()
        {
            _session = NxAppContext.Session;
            _ui = NxAppContext.Dispatcher;
        }

        /// <summary>
        /// Adds the part file at file_path as a new occurrence, named by component_name or else by
        /// the file name, and grounds it when grounded is true. requiresAssembly is false so a part
        /// with no components yet can receive its first one. The call still mutates, so a failure
        /// rolls back to the undo mark.
        /// </summary>
        public OperationResult AddComponentToAssembly(JObject args) => Run("AddComponentToAssembly", work =>
        {
            var filePath = args?["file_path"]?.Value<string>();
            if (string.IsNullOrWhiteSpace(filePath)) return OperationResult.Error("'file_path' argument is required.");
            // The path is checked before NX is called, so a bad path yields a plain message rather
            // than an NX exception.
            if (!File.Exists(filePath)) return OperationResult.Error($"No file at '{filePath}'.");

            double scale = NxSketchHelpers.MmToPart(work);
            // Placement fails only when a transform is given but cannot be read; with neither a
            // transform nor coordinates, the component goes to the origin with identity
            // orientation.
            if (!Placement(args, scale, out var origin, out var orientation, out var err)) return OperationResult.Error(err);

            var name = args?["component_name"]?.Value<string>();
            // Example: a file named bracket.prt with no component_name gives the name bracket.
            if (string.IsNullOrWhiteSpace(name)) name = Path.GetFileNameWithoutExtension(filePath);

            var component = work.ComponentAssembly.AddComponent(
                filePath, "Entire Part", name, origin, orientation, -1, out var status);
            // Unloaded runs before the null check so the load status is disposed even when NX
            // returns no component. Its text, when non-empty, starts with a space so it reads as a
            // trailing sentence of the success message.
            var unloaded = Unloaded(status);
            if (component == null) return OperationResult.Error($"NX added no component for '{filePath}'.");

            // Grounding runs in its own positioner session after the add; a missing or false
            // grounded leaves the component free.
            if (args?["grounded"]?.Value<bool>() ?? false) Ground(work, component);

            var msg = $"Component '{component.Name}' added from '{Path.GetFileName(filePath)}'.{unloaded}";
            LogFileWriter.Write($"[Brarevel MCP] {msg}");
            return OperationResult.Ok(msg, JToken.FromObject(new { component = component.Name, display_name = component.DisplayName }));
        }, requiresAssembly: false);

        /// <summary>
        /// Moves an occurrence rigidly by an offset given in millimetres.
        /// </summary>
        public OperationResult MoveComponent(JObject args) => Run("MoveComponent", work =>
        {
            var component = Occurrence(work, args, out var error);
            if (component == null) return OperationResult.Error(error);

            // Each offset is scaled from millimetres by the MmToPart factor, and a missing axis
            // counts as zero. Example: dx_mm 10 and dz_mm -5 with a factor of 1 give the
            // translation (10, 0, -5).
            double scale = NxSketchHelpers.MmToPart(work);
            var translation = new Vector3d(
                Optional(args, "dx_mm") * scale,
                Optional(args, "dy_mm") * scale,
                Optional(args, "dz_mm") * scale);
            // The test runs after scaling, so only a result that is exactly zero on all three axes
            // is refused. Run then rolls back to the mark even though nothing changed.
            if (translation.X == 0 && translation.Y == 0 && translation.Z == 0)
                return OperationResult.Error("The move is zero in every axis, so nothing would change.");

            // A network holding only the moved component, dragged by the translation.
            var positioner = work.ComponentAssembly.Positioner;
            // The network is cleared before use so nothing left from an earlier session is dragged
            // along. It is cleared again in finally so nothing leaks into the next call.
            positioner.ClearNetwork();
            positioner.BeginMoveComponent();
            try
            {
                var network = positioner.EstablishNetwork();
                network.AddMovableObject(component);
                // The drag is bracketed by BeginDrag and EndDrag; Solve and then ApplyToModel
                // commit it to the model.
                network.BeginDrag();
                network.DragByTranslation(translation);
                network.EndDrag();
                network.Solve();
                network.ApplyToModel();
            }
            finally
            {
                // EndMoveComponent pairs with BeginMoveComponent and runs even when a step throws;
                // the exception then reaches Run, which rolls back.
                positioner.EndMoveComponent();
                positioner.ClearNetwork();
            }

            var msg = $"Component '{component.Name}' moved.";
            LogFileWriter.Write($"[Brarevel MCP] {msg}");
            return OperationResult.Ok(msg, null);
        });

        /// <summary>
        /// Adds one constraint of the named type between occurrence1 and occurrence2, or grounds
        /// occurrence1 for ground or fixed. offset_mm turns mate and flush into distance
        /// constraints and is the value for distance; angle_deg is the value for angle.
        /// </summary>
        public OperationResult AddConstraint(JObject args) => Run("AddConstraint", work =>
        {
            // The name is trimmed and lower-cased, so " Mate " and "MATE" both match mate. A
            // missing type becomes an empty string and fails the lookup.
            var typeName = (args?["type"]?.Value<string>() ?? string.Empty).Trim().ToLowerInvariant();
            double offsetMm = Optional(args, "offset_mm");

            if (!ConstraintTypeOf(typeName, offsetMm, out var type, out var alignment, out var cylindrical))
                return OperationResult.Error(
                    $"Constraint type '{typeName}' is not supported on NX. Use ground, fixed, mate, flush, " +
                    "coincident, concentric, insert, distance, parallel, perpendicular, angle or tangent.");
            // ConstraintTypeOf accepts symmetric so that it gets this explanation instead of the
            // unsupported-type message.
            if (type == Constraint.Type.Center12)
                return OperationResult.Error(
                    "'symmetric' is not supported by the NX add-in: NX centres a component between two others, which takes three references, and this operation carries two.");

            var first = Occurrence(work, args, "occurrence1", out var error);
            if (first == null) return OperationResult.Error(error);

            // Ground needs no second part; every other constraint needs two.
            if (type == Constraint.Type.Fix)
            {
                // occurrence2 is never read for ground or fixed, so a caller may omit it.
                Ground(work, first);
                var grounded = $"Component '{first.Name}' grounded.";
                LogFileWriter.Write($"[Brarevel MCP] {grounded}");
                return OperationResult.Ok(grounded);
            }

            var second = Occurrence(work, args, "occurrence2", out error);
            if (second == null) return OperationResult.Error(error);

            // Each side acts through its first planar face, or a cylindrical one for axis constraints.
            var firstGeometry = GeometryFor(first, cylindrical, out var geometryError);
            if (firstGeometry == null) return OperationResult.Error(geometryError);
            var secondGeometry = GeometryFor(second, cylindrical, out geometryError);
            if (secondGeometry == null) return OperationResult.Error(geometryError);

            double scale = NxSketchHelpers.MmToPart(work);
            string expression = null;
            // Only distance and angle carry a value. Example: mate with offset_mm 5 maps to
            // Distance with contra alignment and gets the expression from Millimetres(5, scale).
            // Mate with offset_mm 0 maps to Touch and sends no expression.
            if (type == Constraint.Type.Distance)
                expression = NxFeatureHelpers.Millimetres(offsetMm, scale);
            else if (type == Constraint.Type.Angle)
                expression = Optional(args, "angle_deg").ToString(CultureInfo.InvariantCulture);

            // Solve reports through error instead of throwing. A non-null error becomes an error
            // result, which makes Run roll back to the undo mark.
            Solve(work, type, alignment, first, firstGeometry, second, secondGeometry, expression, out error);
            if (error != null) return OperationResult.Error(error);

            // The message echoes the lower-cased name the caller used, not the NX type it mapped
            // to, so a mate with an offset still reads as mate.
            var done = $"{typeName} constraint added between '{first.Name}' and '{second.Name}'.";
            LogFileWriter.Write($"[Brarevel MCP] {done}");
            return OperationResult.Ok(done);
        });

        /// <summary>
        /// Lists the work part's displayed constraints with their NX type name, participant names
        /// and suppression state, optionally only those involving occurrence_name. It requires an
        /// assembly and sets no undo mark because it changes nothing.
        /// </summary>
        public OperationResult ListConstraints(JObject args) => Run("ListConstraints", work =>
        {
            var occurrence = args?["occurrence_name"]?.Value<string>();
            var found = new List<object>();
            // ToArray takes a snapshot of the displayed constraints before iterating.
            foreach (var displayed in work.DisplayedConstraints.ToArray())
            {
                Constraint constraint;
                // A displayed constraint whose underlying constraint cannot be fetched, or is
                // null, is skipped rather than failing the whole listing.
                try { constraint = displayed.GetConstraint(); }
                catch { continue; }
                if (constraint == null) continue;

                var participants = NxAssemblyHelpers.ParticipantsOf(constraint);
                // A blank or missing occurrence_name keeps every constraint; otherwise Involves
                // matches participant names case-insensitively.
                if (!string.IsNullOrWhiteSpace(occurrence) && !Involves(participants, occurrence)) continue;

                found.Add(new
                {
                    type       = constraint.ConstraintType.ToString(),
                    components = participants.ToArray(),
                    suppressed = Suppressed(constraint),
                });
            }
            // found may be empty, which gives "0 constraint(s)." and an empty array as data.
            return OperationResult.Ok($"{found.Count} constraint(s).", JToken.FromObject(found));
        }, requiresAssembly: true, mutates: false);

        /// <summary>
        /// Suppresses an occurrence; UnsuppressOccurrence restores it.
        /// </summary>
        public OperationResult SuppressOccurrence(JObject args) => Run("SuppressOccurrence", work =>
        {
            var component = Occurrence(work, args, out var error);
            if (component == null) return OperationResult.Error(error);
            // The state is checked first so that a repeated suppress is reported as such instead
            // of being sent to NX.
            if (component.IsSuppressed)
                return OperationResult.Error($"Component '{component.Name}' is already suppressed.");

            // SuppressComponents returns an ErrorList, and Failure turns its first entry into a
            // message and disposes the list. A null return means NX reported no error.
            string failed = Failure(work.ComponentAssembly.SuppressComponents(new[] { component }), $"suppress '{component.Name}'");
            if (failed != null) return OperationResult.Error(failed);

            var msg = $"Component '{component.Name}' suppressed.";
            LogFileWriter.Write($"[Brarevel MCP] {msg}");
            return OperationResult.Ok(msg);
        });

        /// <summary>
        /// Mirror of SuppressOccurrence: it refuses an occurrence that is not suppressed and
        /// reports NX's first error from UnsuppressComponents.
        /// </summary>
        public OperationResult UnsuppressOccurrence(JObject args) => Run("UnsuppressOccurrence", work =>
        {
            var component = Occurrence(work, args, out var error);
            if (component == null) return OperationResult.Error(error);
            if (!component.IsSuppressed)
                return OperationResult.Error($"Component '{component.Name}' is not suppressed.");

            string failed = Failure(work.ComponentAssembly.UnsuppressComponents(new[] { component }), $"restore '{component.Name}'");
            if (failed != null) return OperationResult.Error(failed);

            var msg = $"Component '{component.Name}' restored.";
            LogFileWriter.Write($"[Brarevel MCP] {msg}");
            return OperationResult.Ok(msg);
        });

        /// <summary>
        /// Adds an IR constraint. args: kind, refs[] (occurrence names or "occurrence@faces|edges@selector"
        /// references), and for a distance kind its value in millimetres as param.
        /// </summary>
        public OperationResult AddIrConstraint(JObject args) => Run("AddIrConstraint", work =>
        {
            // The kind keeps its original case for messages; IrConstraintTypeOf and Place compare
            // it lower-cased.
            var kindName = (args?["kind"]?.Value<string>() ?? string.Empty).Trim();
            if (!IrConstraintTypeOf(kindName, out var type, out var cylindrical))
                return OperationResult.Error(
                    $"IR constraint kind '{kindName}' is not supported on NX. Use Fixed, Axis, Plane, Point, " +
                    "PointInPlane, PointOnLine, FixedAxis, FixedPoint or FixedRotation.");

            // refs must be a JSON array; a string or an object here counts as missing.
            var refs = args?["refs"] as JArray;
            if (refs == null || refs.Count == 0)
                return OperationResult.Error("'refs' needs at least one occurrence reference.");

            // The first reference is resolved together with its geometry even for fixed kinds, so
            // a bad selector on it fails those kinds too.
            var first = Referenced(work, refs[0].Value<string>(), cylindrical, out var firstGeometry, out var error);
            if (first == null) return OperationResult.Error(error);

            // The fixed kinds need no second reference; Place poses or grounds the component.
            if (type == Constraint.Type.Fix)
            {
                var posed = Place(work, kindName, first, args, out error);
                if (posed == null) return OperationResult.Error(error);
                LogFileWriter.Write($"[Brarevel MCP] {posed}");
                return OperationResult.Ok(posed);
            }

            // Non-fixed kinds read only refs[0] and refs[1]; any further entries are ignored.
            if (refs.Count < 2)
                return OperationResult.Error($"IR constraint '{kindName}' needs two references.");

            var second = Referenced(work, refs[1].Value<string>(), cylindrical, out var secondGeometry, out error);
            if (second == null) return OperationResult.Error(error);

            string expression = null;
            if (type == Constraint.Type.Distance)
            {
                // param is used as a distance only when it is a JSON number; a missing, string or
                // array param gives 0 mm. Example: plane with param 2.5 sends Millimetres(2.5,
                // factor) as the Distance value.
                double distance = args?["param"]?.Type == JTokenType.Float || args?["param"]?.Type == JTokenType.Integer
                    ? args["param"].Value<double>() : 0.0;
                expression = NxFeatureHelpers.Millimetres(distance, NxSketchHelpers.MmToPart(work));
            }

            // The alignment passed here is InferAlign; no argument chooses co- or contra-alignment
            // for IR constraints.
            Solve(work, type, Constraint.Alignment.InferAlign, first, firstGeometry, second, secondGeometry, expression, out error);
            if (error != null) return OperationResult.Error(error);

            var done = $"IR constraint '{kindName}' applied between '{first.Name}' and '{second.Name}'.";
            LogFileWriter.Write($"[Brarevel MCP] {done}");
            return OperationResult.Ok(done);
        });

        /// <summary>
        /// Poses or grounds a component for a fixed IR kind. FixedPoint places the component's origin at
        /// param = [x, y, z] in millimetres; FixedRotation orients it by param = [x, y, z] ZYX Euler angles
        /// in degrees. Fixed and FixedAxis ground the component.
        /// </summary>
        private string Place(Part work, string kindName, Component component, JObject args, out string error)
        {
            // Returns the success message, or null with error set. IrConstraintTypeOf has already
            // limited the kind to the four fixed names, so anything other than fixedpoint and
            // fixedrotation here is fixed or fixedaxis.
            error = null;
            string kind = kindName.ToLowerInvariant();

            if (kind == "fixedpoint" || kind == "fixedrotation")
            {
                // Vector needs an array of at least three numbers; any extra elements are ignored.
                var param = Vector(args, "param");
                if (param == null)
                {
                    error = $"IR constraint '{kindName}' needs 'param' as [x, y, z]."; return null;
                }
                // These two kinds reposition the component without grounding it, so it stays free
                // for later constraints.
                if (!Reposition(work, component, kind == "fixedpoint", param, out error)) return null;
                return kind == "fixedpoint"
                    ? $"FixedPoint: '{component.Name}' positioned at " +
                      $"({param[0]}, {param[1]}, {param[2]}) mm."
                    : $"FixedRotation: '{component.Name}' oriented to " +
                      $"({param[0]}°, {param[1]}°, {param[2]}°) ZYX Euler, position unchanged.";
            }

            // Fixed and FixedAxis both ground the component; for FixedAxis, param is read only to
            // echo it in the message.
            Ground(work, component);

            if (kind != "fixedaxis") return $"Fixed: '{component.Name}' grounded.";

            var axis = Vector(args, "param");
            return axis == null
                ? $"FixedAxis: '{component.Name}' grounded."
                : $"FixedAxis: '{component.Name}' grounded (axis [{axis[0]}, {axis[1]}, {axis[2]}] " +
                  $"was already solved into the placement).";
        }

        /// <summary>
        /// Places an occurrence relative to its parent. positioning=true treats param as the new origin in
        /// millimetres and keeps the orientation; positioning=false treats param as ZYX Euler angles and
        /// keeps the position.
        /// </summary>
        private bool Reposition(Part work, Component component, bool positioning, double[] param, out string error)
        {
            error = null;
            var uf = UFSession.GetUFSession();

            Tag instance;
            // AskInstOfPartOcc maps the occurrence to the instance that RepositionInstance works
            // on; an exception or a null tag stops the repositioning here.
            try { instance = uf.Assem.AskInstOfPartOcc(component.Tag); }
            catch (Exception e)
            {
                error = $"NX would not give the instance behind '{component.Name}': {e.Message}"; return false;
            }
            if (instance == Tag.Null)
            {
                error = $"'{component.Name}' has no instance to reposition; it may be the root component."; return false;
            }

            // NX requires the component's immediate parent to be the open assembly's own root.
            var root = work.ComponentAssembly.RootComponent;
            // The check is skipped when either the parent or the root is null.
            if (component.Parent != null && root != null && component.Parent.Tag != root.Tag)
            {
                error = $"'{component.Name}' sits inside a subassembly; NX can only place a component that " +
                    "belongs to the assembly you have open.";
                return false;
            }

            // The current pose supplies whichever half is kept: positioning keeps the orientation,
            // and rotating keeps the origin.
            component.GetPosition(out var point, out var orientation);
            double scale = NxSketchHelpers.MmToPart(work);

            // Only a new origin is scaled from millimetres; the kept origin is already in part
            // units. Example: param [10, 0, 5] with factor 1 gives origin [10, 0, 5] together with
            // the current axes.
            var origin = positioning
                ? new[] { param[0] * scale, param[1] * scale, param[2] * scale }
                : new[] { point.X, point.Y, point.Z };
            // Angles are passed in degrees as given, and EulerZyxToAxes builds the nine-element
            // axes array from them.
            var axes = positioning
                ? Axes(orientation)
                : NxOrientation.EulerZyxToAxes(param[0], param[1], param[2]);

            // The origin goes in as three doubles and the axes as nine, in the row order that Axes
            // produces.
            try { uf.Assem.RepositionInstance(instance, origin, axes); }
            catch (Exception e)
            {
                error = $"NX could not reposition '{component.Name}': {e.Message}"; return false;
            }
            return true;
        }

        /// <summary>
        /// Flattens the matrix row by row, X row first; the identity gives [1,0,0, 0,1,0, 0,0,1].
        /// </summary>
        private static double[] Axes(Matrix3x3 m) =>
            new[] { m.Xx, m.Xy, m.Xz, m.Yx, m.Yy, m.Yz, m.Zx, m.Zy, m.Zz };

        private static double[] Vector(JObject args, string name)
        {
            // Returns null unless the argument is an array of at least three elements.
            if (!(args?[name] is JArray a) || a.Count < 3) return null;
            return new[] { a[0].Value<double>(), a[1].Value<double>(), a[2].Value<double>() };
        }

        /// <summary>
        /// Colours an occurrence with the NX palette colour closest to the given RGB channels.
        /// </summary>
        public OperationResult AssemblySetOccurrenceColor(JObject args) => Run("AssemblySetOccurrenceColor", work =>
        {
            var component = Occurrence(work, args, out var error);
            // A missing occurrence also goes through ColourSkipped, so it is logged with the
            // colour prefix as well as returned.
            if (component == null) return ColourSkipped(error);

            // Each channel is clamped to [0, 1] with 0 as its default, so {r: 1.4, g: -0.2} with
            // no b becomes (1, 0, 0).
            double red = Channel(args, "r", 0);
            double green = Channel(args, "g", 0);
            double blue = Channel(args, "b", 0);

            int colour;
            try
            {
                // AskClosestColor fills colour with the palette index nearest the RGB triple. That
                // index is assigned to the component, and the work view is regenerated. An
                // exception from any of these steps becomes an error result, which rolls back the
                // undo mark.
                UFSession.GetUFSession().Disp.AskClosestColor(RgbModel, new[] { red, green, blue }, EuclideanDistance, out colour);
                component.Color = colour;
                work.ModelingViews.WorkView.Regenerate();
            }
            catch (Exception e)
            {
                return ColourSkipped(e.Message);
            }

            // A component's colour is an index into NX's colour table, so transparency is only reported.
            double alpha = Channel(args, "a", 1.0);
            string skipped = alpha < 1.0 ? $" Alpha {alpha} was not applied: a component in NX carries a colour index, not an appearance." : string.Empty;

            var msg = $"Component '{component.Name}' coloured with NX colour {colour}.{skipped}";
            LogFileWriter.Write($"[Brarevel MCP] {msg}");
            return OperationResult.Ok(msg);
        });

        /// <summary>
        /// Logs and returns the failure in one place for each colour path that cannot complete.
        /// </summary>
        private static OperationResult ColourSkipped(string reason)
        {
            string msg = $"Occurrence colour not applied: {reason}";
            LogFileWriter.Write($"[Brarevel MCP] {msg}");
            return OperationResult.Error(msg);
        }

        /// <summary>
        /// Describes the parts NX could not load and disposes the load status on every path.
        /// </summary>
        private static string Unloaded(PartLoadStatus status)
        {
            // Returns an empty string when there is nothing to report, including when reading the
            // status throws.
            if (status == null) return string.Empty;
            try
            {
                if (status.NumberUnloadedParts == 0) return string.Empty;
                var names = new List<string>();
                // Each entry is the quoted part name followed by NX's description in parentheses;
                // entries are joined with commas, and the leading space lets callers append the
                // text after a full stop.
                for (int i = 0; i < status.NumberUnloadedParts; i++)
                    names.Add($"'{status.GetPartName(i)}' ({status.GetStatusDescription(i)})");
                return $" NX could not load {string.Join(", ", names.ToArray())}.";
            }
            catch
            {
                return string.Empty;
            }
            finally
            {
                // Disposal is guarded so that an exception there cannot replace the returned text.
                try { status.Dispose(); } catch { }
            }
        }

        private static bool Involves(List<string> participants, string occurrence)
        {
            // The occurrence argument is trimmed for each comparison, so " bracket " matches
            // Bracket; an empty participant list yields false.
            foreach (var p in participants)
                if (string.Equals(p, occurrence.Trim(), StringComparison.OrdinalIgnoreCase))
                    return true;
            return false;
        }

        /// <summary>
        /// A colour channel from the arguments, clamped to [0, 1]; a missing channel takes the given default.
        /// </summary>
        private static double Channel(JObject args, string name, double missing)
        {
            // Only an absent key falls back to the default; a present value is converted with
            // Value<double>.
            double value = args?[name]?.Value<double>() ?? missing;
            // Examples: -0.3 becomes 0, 1.7 becomes 1, and 0.4 stays 0.4.
            return value < 0 ? 0 : value > 1 ? 1 : value;
        }

        /// <summary>
        /// The placement of a new component from x_mm, y_mm and z_mm, or from 'transform', a 4x4 row-major
        /// matrix, when it is given.
        /// </summary>
        /// <remarks>
        /// Returns false with the reason when the transform cannot be read as a 4x4 matrix.
        /// </remarks>
        private static bool Placement(JObject args, double scale, out Point3d origin, out Matrix3x3 orientation, out string error)
        {
            error = null;
            // Identity orientation and the scaled x_mm, y_mm, z_mm origin are the result when no
            // transform is given; each missing coordinate counts as 0.
            orientation = Identity();

            double x = args?["x_mm"]?.Value<double>() ?? 0.0;
            double y = args?["y_mm"]?.Value<double>() ?? 0.0;
            double z = args?["z_mm"]?.Value<double>() ?? 0.0;
            origin = new Point3d(x * scale, y * scale, z * scale);

            // A transform that is present but not an array is ignored, like a missing one.
            if (!(args?["transform"] is JArray rows)) return true;

            // Rows that are not arrays stay null in matrix, and rows may have any length; a null
            // from either conversion below is reported as a malformed matrix.
            var matrix = new double[rows.Count][];
            for (int r = 0; r < rows.Count; r++)
                if (rows[r] is JArray row)
                {
                    matrix[r] = new double[row.Count];
                    for (int c = 0; c < row.Count; c++) matrix[r][c] = row[c].Value<double>();
                }

            var axes = NxOrientation.TransformToAxes(matrix);
            var translation = NxOrientation.TransformToOrigin(matrix);
            if (axes == null || translation == null)
            {
                error = "'transform' must be a 4x4 row-major matrix, its rows four numbers each.";
                return false;
            }
            // The nine values fill the matrix row by row, the inverse of Axes.
            orientation = new Matrix3x3 { Xx = axes[0], Xy = axes[1], Xz = axes[2], Yx = axes[3], Yy = axes[4], Yz = axes[5], Zx = axes[6], Zy = axes[7], Zz = axes[8] };

            // When a transform is given, its translation replaces x_mm, y_mm and z_mm entirely and
            // is scaled by the same factor.
            origin = new Point3d(translation[0] * scale, translation[1] * scale, translation[2] * scale);
            return true;
        }

        private static Matrix3x3 Identity() => new Matrix3x3
        {
            Xx = 1, Xy = 0, Xz = 0, Yx = 0, Yy = 1, Yz = 0, Zx = 0, Zy = 0, Zz = 1,
        };

        /// <summary>
        /// Maps a constraint type name to NX's constraint type and alignment. A mate or flush with an
        /// offset becomes a distance constraint; mate and flush differ only in their alignment.
        /// </summary>
        private static bool ConstraintTypeOf(string typeName, double offset, out Constraint.Type kind, out Constraint.Alignment alignment, out bool cylindrical)
        {
            cylindrical = false;
            alignment = Constraint.Alignment.InferAlign;
            // An offset within 1e-9 of zero counts as none, so 0.0 or a rounding residue keeps
            // mate and flush as Touch, while 0.5 makes them Distance.
            bool hasOffset = Math.Abs(offset) > 1e-9;

            // typeName is expected lower-cased; AddConstraint lower-cases it before calling.
            switch (typeName)
            {
                case "ground":
                case "fixed":
                    kind = Constraint.Type.Fix; return true;
                case "mate":
                    alignment = Constraint.Alignment.ContraAlign;
                    kind = hasOffset ? Constraint.Type.Distance : Constraint.Type.Touch;
                    return true;
                case "flush":
                    alignment = Constraint.Alignment.CoAlign;
                    kind = hasOffset ? Constraint.Type.Distance : Constraint.Type.Touch;
                    return true;
                case "coincident":
                case "tangent":
                    kind = Constraint.Type.Touch; return true;
                case "insert":
                case "concentric":
                    // Only these axis kinds set cylindrical, which makes GeometryFor pick
                    // cylindrical faces.
                    kind = Constraint.Type.Concentric; cylindrical = true; return true;
                case "distance":
                    kind = Constraint.Type.Distance; return true;
                case "parallel":
                    kind = Constraint.Type.Parallel; return true;
                case "perpendicular":
                    kind = Constraint.Type.Perpendicular; return true;
                case "angle":
                    kind = Constraint.Type.Angle; return true;
                case "symmetric":
                    kind = Constraint.Type.Center12; return true;
                default:
                    // Callers read kind only when true is returned.
                    kind = Constraint.Type.Undefined; return false;
            }
        }

        /// <summary>
        /// The constraint type an IR <c>kind</c> argument stands for; all fixed kinds map to Fix.
        /// </summary>
        private static bool IrConstraintTypeOf(string kindName, out Constraint.Type kind, out bool cylindrical)
        {
            cylindrical = false;
            // Example: PointOnLine lower-cases to pointonline and maps to Concentric on
            // cylindrical faces; Plane maps to Distance on planar faces.
            switch (kindName.ToLowerInvariant())
            {
                case "fixed":
                case "fixedaxis":
                case "fixedpoint":
                case "fixedrotation": kind = Constraint.Type.Fix; return true;
                case "axis":
                case "pointonline":   kind = Constraint.Type.Concentric; cylindrical = true; return true;
                case "plane":         kind = Constraint.Type.Distance; return true;
                case "point":
                case "pointinplane":  kind = Constraint.Type.Touch; return true;
                default:              kind = Constraint.Type.Undefined; return false;
            }
        }

        /// <summary>
        /// Resolves a reference, "occurrence" or "occurrence@faces|edges@selector", to its occurrence and
        /// the geometry a constraint acts on.
        /// </summary>
        private static Component Referenced(Part work, string reference, bool cylindrical, out NXObject geometry, out string error)
        {
            geometry = null;
            // A null reference becomes empty, and Split returns at least one element, so parts[0]
            // exists; an empty name then fails in Resolve.
            var parts = (reference ?? string.Empty).Split('@');
            string name = parts[0].Trim();

            // Without a kind and a selector the default geometry of the occurrence is used.
            Component component = Resolve(work, name, out error);
            if (component == null) return null;
            // Only a reference with at least three parts uses a selector. Bracket@faces falls back
            // to the default geometry, and anything past the third part is ignored.
            if (parts.Length < 3)
            {
                geometry = GeometryFor(component, cylindrical, out error);
                return geometry == null ? null : component;
            }

            string selector = parts[2].Trim();
            string kind = parts[1].Trim().ToLowerInvariant();
            // Any kind other than edges, including faces or a misspelling, is treated as a face
            // selector. Example: Bracket@faces@>Z picks the face chosen by >Z.
            geometry = kind == "edges" ? Edge(component, selector, out error) : Face(component, selector, out error);
            return geometry == null ? null : component;
        }

        /// <summary>
        /// Picks one face of a component by a selector such as ">Z" or "&lt;Z".
        /// </summary>
        private static NXObject Face(Component component, string selector, out string error)
        {
            error = null;
            int axis;
            bool wantMax;
            if (!NxFaceSelector.TryParse(selector, out axis, out wantMax))
            {
                error = $"Geometry selector '{selector}' on '{component.Name}' is not recognised. Use \">Z\" or \"<Z\" for a face.";
                return null;
            }

            var uf = UFSession.GetUFSession();
            // Each face's centre comes from its bounding box. Pick chooses among those centres
            // along the parsed axis, towards the maximum or the minimum as wantMax says, and a
            // negative index means no match.
            var faces = NxAssemblyHelpers.FacesOf(component);
            var centres = new double[faces.Length][];
            for (int i = 0; i < faces.Length; i++)
                centres[i] = NxFaceSelector.CentreOf(BoundingBox(uf, faces[i].Tag));

            int idx = NxFaceSelector.Pick(centres, axis, wantMax);
            if (idx < 0)
            {
                error = $"No face on '{component.Name}' matched the selector '{selector}'.";
                return null;
            }
            return faces[idx];
        }

        /// <summary>
        /// Picks one edge of a component's solid bodies by a selector such as ">Z", "&lt;Z" or "|Z".
        /// </summary>
        private static NXObject Edge(Component component, string selector, out string error)
        {
            error = null;
            NxEdgeSelector.Kind kind;
            int axis;
            bool wantMax;
            if (!NxEdgeSelector.TryParse(selector, out kind, out axis, out wantMax))
            {
                error = $"Edge selector '{selector}' on '{component.Name}' is not recognised. Use \">Z\", \"<Z\" or \"|Z\".";
                return null;
            }

            var uf = UFSession.GetUFSession();
            var edges = new List<Edge>();
            // Edges are gathered across the component's solid bodies in body order, so the first
            // match in the parallel search depends on that order.
            foreach (var body in NxAssemblyHelpers.SolidBodiesOf(component)) edges.AddRange(body.GetEdges());

            if (kind == NxEdgeSelector.Kind.ParallelToAxis)
            {
                // The first edge whose bounding box passes IsParallelTo with tolerance 1e-6 is
                // returned.
                foreach (var edge in edges)
                    if (NxEdgeSelector.IsParallelTo(BoundingBox(uf, edge.Tag), axis, 1e-6))
                        return edge;
                error = $"No edge on '{component.Name}' runs along the selector '{selector}'.";
                return null;
            }

            // The maximum and minimum kinds reuse the face selector's centre and pick logic on
            // edge bounding boxes.
            var centres = new double[edges.Count][];
            for (int i = 0; i < edges.Count; i++) centres[i] = NxFaceSelector.CentreOf(BoundingBox(uf, edges[i].Tag));
            int idx = NxFaceSelector.Pick(centres, axis, wantMax);
            if (idx < 0)
            {
                error = $"No edge on '{component.Name}' matched the selector '{selector}'.";
                return null;
            }
            return edges[idx];
        }

        /// <summary>
        /// Returns the six values AskBoundingBox fills, or null when NX throws for that tag;
        /// callers pass the result on as is.
        /// </summary>
        private static double[] BoundingBox(UFSession uf, Tag tag)
        {
            try
            {
                var box = new double[6];
                uf.Modl.AskBoundingBox(tag, box);
                return box;
            }
            catch
            {
                return null;
            }
        }

        private static Component Resolve(Part work, string name, out string error)
        {
            error = null;
            // On a miss, the error lists the known occurrences so the caller can correct the name.
            var component = NxAssemblyHelpers.Find(work, name);
            if (component == null)
                error = $"No component occurrence named '{name}'. Occurrences: {NxAssemblyHelpers.KnownOccurrences(work)}.";
            return component;
        }

        /// <summary>
        /// The geometry a constraint acts on when no selector is given: the first planar face, or for an
        /// axis constraint the first cylindrical face. A component with neither is reported.
        /// </summary>
        private static NXObject GeometryFor(Component component, bool cylindrical, out string error)
        {
            error = null;
            var face = cylindrical ? NxAssemblyHelpers.FirstCylindricalFace(component) : NxAssemblyHelpers.FirstPlanarFace(component);
            if (face == null)
                error = cylindrical
                    ? $"Component '{component.Name}' has no cylindrical face to align on."
                    : $"Component '{component.Name}' has no face to constrain.";
            return face;
        }

        /// <summary>
        /// Grounds an occurrence with a Fix constraint on the whole component.
        /// </summary>
        private void Ground(Part work, Component component)
        {
            // Unlike Solve, this adds no movable object and does not check the solver status; the
            // component serves as both the referenced object and its geometry.
            var positioner = work.ComponentAssembly.Positioner;
            positioner.ClearNetwork();
            // BeginAssemblyConstraints pairs with EndAssemblyConstraints in finally, which also
            // clears the network, so a thrown exception leaves no half-built network behind.
            positioner.BeginAssemblyConstraints();
            try
            {
                var network = positioner.EstablishNetwork();
                var constraint = positioner.CreateConstraint(true);
                constraint.ConstraintType = Constraint.Type.Fix;
                constraint.CreateConstraintReference(component, component, false, false, false);
                network.AddConstraint(constraint);
                network.Solve();
                network.ApplyToModel();
            }
            finally
            {
                positioner.EndAssemblyConstraints();
                positioner.ClearNetwork();
            }
        }

        private void Solve(Part work, Constraint.Type type, Constraint.Alignment alignment,
                           Component first, NXObject firstGeometry, Component second, NXObject secondGeometry,
                           string value, out string error)
        {
            // error stays null on success; the constraint is applied only when the solver status
            // is not one of the three rejected states.
            error = null;
            var positioner = work.ComponentAssembly.Positioner;
            positioner.ClearNetwork();
            positioner.BeginAssemblyConstraints();
            try
            {
                var network = positioner.EstablishNetwork();
                // The second component is the one that moves; the first is the stationary reference.
                network.AddMovableObject(second);

                var constraint = positioner.CreateConstraint(true);
                constraint.ConstraintType = type;
                constraint.ConstraintAlignment = alignment;
                // References are added first then second. For Distance or Angle the expression
                // string becomes the constraint's value; value is null for the other types.
                constraint.CreateConstraintReference(first, firstGeometry, false, false, false);
                constraint.CreateConstraintReference(second, secondGeometry, false, false, false);
                if (value != null) constraint.SetExpression(value);

                network.AddConstraint(constraint);
                network.Solve();

                // A constraint the solver could not satisfy is reported rather than applied.
                var status = constraint.GetConstraintStatus();
                // OverConstrained, Unsolvable and ZeroDof return before ApplyToModel, so the
                // solved result is not applied. The finally still ends the constraint session and
                // clears the network, and the caller's error result makes Run roll back.
                if (status == Constraint.SolverStatus.OverConstrained ||
                    status == Constraint.SolverStatus.Unsolvable ||
                    status == Constraint.SolverStatus.ZeroDof)
                {
                    error = $"NX could not satisfy the constraint between '{first.Name}' and " +
                            $"'{second.Name}' ({status}).";
                    return;
                }
                network.ApplyToModel();
            }
            catch (Exception e)
            {
                // An exception is converted to its message so the caller sees an ordinary failure
                // through error.
                error = e.Message;
            }
            finally
            {
                positioner.EndAssemblyConstraints();
                positioner.ClearNetwork();
            }
        }

        private static bool Suppressed(Constraint constraint)
        {
            // Suppression is read defensively so that one unreadable constraint does not break
            // ListConstraints; an exception reads as not suppressed.
            try { return constraint.Suppressed; }
            catch { return false; }
        }

        /// <summary>
        /// The first message of an ErrorList when NX reports one, or null; the list is disposed.
        /// </summary>
        private static string Failure(ErrorList errors, string what)
        {
            // A null list counts as no failure. Example: a list of length 0 gives null, and a list
            // of length 2 gives a message built from the first entry only.
            if (errors == null) return null;
            try
            {
                return errors.Length == 0 ? null : $"NX could not {what}: {errors.GetErrorInfo(0).Description}";
            }
            catch
            {
                // An exception while reading the list is also treated as no failure.
                return null;
            }
            finally
            {
                try { errors.Dispose(); } catch { }
            }
        }

        /// <summary>
        /// The occurrence a tool names, or an error naming the ones that exist.
        /// </summary>
        private static Component Occurrence(Part work, JObject args, out string error)
        {
            return Occurrence(work, args, "occurrence_name", out error);
        }

        private static Component Occurrence(Part work, JObject args, string key, out string error)
        {
            error = null;
            var name = args?[key]?.Value<string>();
            // A missing, empty or whitespace name is rejected before any lookup, with the key in
            // the message, for example 'occurrence2' argument is required.
            if (string.IsNullOrWhiteSpace(name))
            {
                error = $"'{key}' argument is required.";
                return null;
            }
            return Resolve(work, name, out error);
        }

        /// <summary>
        /// Missing numeric arguments default to 0.0. MoveComponent relies on this for absent axes,
        /// and AddConstraint relies on it for an absent offset or angle.
        /// </summary>
        private static double Optional(JObject args, string name) => args?[name]?.Value<double>() ?? 0.0;

        private Part WorkPart()
        {
            // Any exception while reading the work part is treated as no part being open.
            try { return _session.Parts.Work; } catch { return null; }
        }

        private OperationResult Run(string operation, Func<Part, OperationResult> body,
                                    bool requiresAssembly = true, bool mutates = true)
        {
            // All NX access in the body happens inside this dispatched delegate.
            return _ui.Invoke(() =>
            {
                var part = WorkPart();
                if (part == null) return OperationResult.Error("No part is open in NX.");
                // A null ComponentAssembly also fails this check through the null-conditional
                // operator.
                if (requiresAssembly && part.ComponentAssembly?.RootComponent == null)
                    return OperationResult.Error("The open part holds no components, so there is no assembly to work on.");

                var mark = $"Brarevel: {operation}";
                // Non-mutating calls set no mark and pass a default id, which is never used
                // because Rollback runs only when mutates is true.
                NXOpen.Session.UndoMarkId undo = mutates ? _session.SetUndoMark(NXOpen.Session.MarkVisibility.Invisible, mark) : default(NXOpen.Session.UndoMarkId);
                try
                {
                    var result = body(part);
                    // A failed result also rolls back, so changes made before an error return are
                    // undone; a successful result keeps its changes.
                    if (mutates && !result.Success) Rollback(undo, mark);
                    return result;
                }
                catch (Exception ex)
                {
                    if (mutates) Rollback(undo, mark);
                    // The full exception goes to the NX log file, while only its message goes to
                    // the shared log and the result.
                    _session.LogFile.WriteLine($"[Brarevel MCP] {operation} failed: {ex}");
                    LogFileWriter.Write($"[Brarevel MCP] {operation} error: {ex.Message}");
                    return OperationResult.Error(ex.Message);
                }
            });
        }

        private void Rollback(NXOpen.Session.UndoMarkId undo, string mark)
        {
            // Undoes to the mark by id and name; a failing undo is logged and swallowed so it does
            // not replace the result being returned.
            try { _session.UndoToMark(undo, mark); }
            catch (Exception e) { LogFileWriter.Write($"[Brarevel MCP] rollback of '{mark}' failed: {e.Message}"); }
        }
    }
}
