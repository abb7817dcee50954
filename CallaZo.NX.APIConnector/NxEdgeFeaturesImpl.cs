/*
 * Adds fillet, chamfer and draft features to the open NX work part from JSON arguments, and
 * returns an OperationResult for each request. Each public operation passes its work to Run, which
 * moves it onto NX's UI thread, sets an invisible undo mark, and rolls back to that mark when the
 * work returns an error or throws. Fillet and chamfer share one path: TargetBody picks a solid
 * body, SelectEdges resolves selectors or a scope to edges, WithoutTangentSeams drops smooth
 * seams, and Collector wraps the edges that remain for the builder. The draft instead takes a
 * named feature's faces, splits them into walls and an anchor with WallFaces, and calls the UF
 * face-taper routine.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using CallaZo.NX.APIConnector.Helpers;
using CallaZo.NX.APIConnector.Session;
using CallaZo.Shared.Comms.MCPOperations;
using CallaZo.Shared.Comms.Models;
using CallaZo.Shared.Tools;
using Newtonsoft.Json.Linq;
using NXOpen;
using NXOpen.Features;
using NXOpen.UF;
using NXOpen.Utilities;

namespace CallaZo.NX.APIConnector
{
    public class NxEdgeFeaturesImpl : Impl_IEdgeFeatures
    {
        /// <summary>
        /// Threshold on |normal·pull| below which a face counts as a wall: 0.5 is cos 60°, so a
        /// face whose normal is more than 60° from the pull is drafted. A side face with normal
        /// (1,0,0) under pull Z gives 0 and is a wall, while a top face with normal (0,0,1) gives 1
        /// and is not.
        /// </summary>
        private const double WallNormalLimit = 0.5;

        /// <summary>
        /// Both fields are read from NxAppContext once, in the constructor, and are used only
        /// inside Run and its helpers.
        /// </summary>
        private readonly NXOpen.Session _session;
        private readonly UIThreadDispatcher _ui;

        public NxEdgeFeaturesImpl()
        {
            _session = NxAppContext.Session;
            _ui = NxAppContext.Dispatcher;
        }

        // Feature operations ------------------------------------------------------------------

        public OperationResult AddFillet(JObject args)
        {
            return Run("AddFillet", work =>
            {
                var body = TargetBody(work, args, out var error);
                if (body == null)
                {
                    return OperationResult.Error(error);
                }

                var edges = SelectEdges(work, body, args, out var skipped, out error);
                if (edges == null)
                {
                    return OperationResult.Error(error);
                }

                edges = WithoutTangentSeams(work, edges, out error);
                if (edges == null)
                {
                    return OperationResult.Error(error);
                }

                // The radius is scaled into part units and then written as an invariant-culture
                // string, so the decimal point does not depend on the machine's locale. For
                // example, if MmToPart returned 0.001, a radius of 2 mm would become "0.002".
                var radius = Required(args, "radius_mm") * NxSketchHelpers.MmToPart(work);

                Feature feature;
                // If CommitFeature throws, the finally block still destroys the builder, and Run's
                // catch then rolls back the undo mark.
                EdgeBlendBuilder builder = work.Features.CreateEdgeBlendBuilder(null);
                try
                {
                    builder.Tolerance = NxFeatureHelpers.DistanceTolerance(work);
                    builder.AddChainset(Collector(work, edges), radius.ToString(CultureInfo.InvariantCulture));

                    feature = builder.CommitFeature();
                }
                finally
                {
                    builder.Destroy();
                }

                return Created(feature, $"Fillet of {edges.Length} edge(s)", Unmatched(skipped));
            });
        }

        public OperationResult AddChamfer(JObject args)
        {
            return Run("AddChamfer", work =>
            {
                var body = TargetBody(work, args, out var error);
                if (body == null)
                {
                    return OperationResult.Error(error);
                }

                var edges = SelectEdges(work, body, args, out var skipped, out error);
                if (edges == null)
                {
                    return OperationResult.Error(error);
                }

                edges = WithoutTangentSeams(work, edges, out error);
                if (edges == null)
                {
                    return OperationResult.Error(error);
                }

                // A missing type falls back to equal_distance. Matching ignores case and
                // surrounding spaces, so " Two_Distance " selects TwoOffsets.
                var type = ((string)args?["type"])?.Trim().ToLowerInvariant() ?? "equal_distance";
                if (!ChamferOptionOf(type, out var option))
                {
                    return OperationResult.Error($"Chamfer type '{type}' is not recognised. Supported: equal_distance, two_distance, distance_angle.");
                }

                var scale = NxSketchHelpers.MmToPart(work);

                Feature feature;
                ChamferBuilder builder = work.Features.CreateChamferBuilder(null);
                try
                {
                    builder.Option = option;
                    builder.Tolerance = NxFeatureHelpers.DistanceTolerance(work);
                    builder.SmartCollector = Collector(work, edges);

                    // Converted rather than left in mm, which would make a 5 mm bevel five
                    // *metres* wide on a part modelled in metres.
                    builder.FirstOffset = NxFeatureHelpers.Millimetres(Required(args, "distance_mm"), scale);
                    // Only the option in use reads its extra argument. A distance_angle request
                    // with no distance2_mm still succeeds, but a two_distance request without it
                    // throws from Required and is rolled back.
                    if (option == ChamferBuilder.ChamferOption.TwoOffsets)
                    {
                        builder.SecondOffset = NxFeatureHelpers.Millimetres(Required(args, "distance2_mm"), scale);
                    }
                    else if (option == ChamferBuilder.ChamferOption.OffsetAndAngle)
                    {
                        // The angle is passed on in degrees as given and is not scaled by the
                        // mm-to-part factor.
                        builder.Angle = Required(args, "angle_deg").ToString(CultureInfo.InvariantCulture);
                    }

                    feature = builder.CommitFeature();
                }
                finally
                {
                    builder.Destroy();
                }

                return Created(feature, $"Chamfer of {edges.Length} edge(s)", Unmatched(skipped));
            });
        }

        // Tapers the side faces of a feature at a single fixed angle about a face that is
        // square to the pull direction.
        public OperationResult AddFaceDraft(JObject args)
        {
            return Run("AddFaceDraft", work =>
            {
                var featureName = (string)args?["feature_name"];
                if (string.IsNullOrWhiteSpace(featureName))
                {
                    return OperationResult.Error("'feature_name' argument is required.");
                }

                var feature = NxFeatureHelpers.Find(work, featureName);
                if (feature == null)
                {
                    return OperationResult.Error($"No feature named '{featureName}'. Features: {NxFeatureHelpers.KnownFeatureNames(work)}.");
                }

                // This goes through PullDirection, so an unrecognised axis name comes back as an
                // error result instead of an exception.
                var pull = PullDirection(args, out var error);
                if (pull == null)
                {
                    return OperationResult.Error(error);
                }

                var faces = feature.GetFaces();
                if (faces == null || faces.Length == 0)
                {
                    return OperationResult.Error($"Feature '{featureName}' has no faces to draft.");
                }

                // Only the faces that actually run *along* the pull direction are drafted.
                var runsAlong = WallFaces(faces, pull, out var anchor);
                if (runsAlong.Length == 0)
                {
                    return OperationResult.Error($"No face on '{featureName}' runs along the pull direction, so there is nothing to draft.");
                }

                if (anchor == null)
                {
                    return OperationResult.Error($"No face on '{featureName}' is square to the pull direction, so the draft has no stationary face to taper about.");
                }

                var tags = new Tag[runsAlong.Length];
                for (var i = 0; i < runsAlong.Length; i++)
                {
                    tags[i] = runsAlong[i].Tag;
                }

                var angle = Required(args, "angle_deg").ToString(CultureInfo.InvariantCulture);
                Tag taper;
                // The anchor here is a face's bounding-box centre used as a point, and the angle
                // is passed as text. The tags array carries every wall face of the feature.
                NXOpen.UF.UFSession.GetUFSession().Modl.CreateFaceTaper(anchor, pull, angle, tags, out taper);
                // If the returned tag does not resolve to a Feature, created is null, so Created
                // reports an error and Run rolls the taper back.
                var created = NXObjectManager.Get(taper) as Feature;

                return Created(created, $"Draft of {runsAlong.Length} face(s)");
            });
        }

        // Selection ---------------------------------------------------------------------------

        private static Body TargetBody(Part work, JObject args, out string error)
        {
            error = null;
            // A named feature takes precedence: its first solid body is used, even when the part
            // holds other solid bodies.
            var featureName = (string)args?["feature_name"];

            if (!string.IsNullOrWhiteSpace(featureName))
            {
                var feature = NxFeatureHelpers.Find(work, featureName);
                if (feature == null)
                {
                    error = $"No feature named '{featureName}'. Features: {NxFeatureHelpers.KnownFeatureNames(work)}.";
                    return null;
                }

                foreach (var body in feature.GetBodies())
                {
                    if (body.IsSolidBody)
                    {
                        return body;
                    }
                }

                error = $"Feature '{featureName}' owns no solid body.";
                return null;
            }

            // Without a name the part must hold exactly one solid body. With none or with several
            // it reports an error instead of guessing.
            var bodies = NxFeatureHelpers.SolidBodies(work);
            if (bodies.Length == 0)
            {
                error = $"The part has {NxFeatureHelpers.DescribeBodies(work)} to work on.";
                return null;
            }

            if (bodies.Length > 1)
            {
                error = $"The part has {NxFeatureHelpers.DescribeBodies(work)}, so which one to work on is ambiguous. Name it with 'feature_name'.";
                return null;
            }

            return bodies[0];
        }

        // Which edges to blend, and which of the ones asked for could not be found.
        private static Edge[] SelectEdges(Part work, Body body, JObject args, out string skipped, out string error)
        {
            error = null;
            skipped = null;
            var edges = body.GetEdges();
            if (edges.Length == 0)
            {
                error = "The body has no edges.";
                return null;
            }

            // Named edge selectors win outright over the edge scope.
            var selectors = args?["edge_selectors"] as JArray;
            if (selectors != null && selectors.Count > 0)
            {
                var chosen = new List<Edge>();
                var missed = new List<string>();
                foreach (var item in selectors)
                {
                    var text = (string)item;
                    if (!NxEdgeSelector.TryParse(text, out var kind, out var axis, out var wantMax))
                    {
                        error = $"Edge selector '{text}' is not recognised. Use \">Z\", \"<Z\" for the edges of a face, or \"|Z\" for edges running along an axis.";
                        return null;
                    }

                    var matched = Matching(work, body, edges, kind, axis, wantMax);
                    if (matched.Count == 0)
                    {
                        missed.Add($"'{text}'");
                    }

                    Merge(chosen, matched);
                }

                if (chosen.Count == 0)
                {
                    error = "No edge matched the supplied selectors.";
                    return null;
                }

                // A selector that matched nothing is dropped rather than failing the whole
                // feature, and the caller is told which ones.
                if (missed.Count > 0)
                {
                    skipped = string.Join(", ", missed);
                }

                return chosen.ToArray();
            }

            // The default scope is "all", which returns every edge of the body unfiltered; tangent
            // seams are removed later by WithoutTangentSeams.
            var scope = ((string)args?["edge_scope"] ?? "all").Trim().ToLowerInvariant();
            List<Edge> result;
            switch (scope)
            {
                case "all":
                    return edges;

                case "side":
                    // "side" means edges parallel to Z (axis index 2). In the ParallelToAxis
                    // branch of Matching, wantMax has no effect.
                    result = Matching(work, body, edges, NxEdgeSelector.Kind.ParallelToAxis, axis: 2, wantMax: true);
                    break;

                case "end":
                    // "end" joins the edges of the faces whose centres sit at maximum Z with those
                    // at minimum Z, so a box aligned to Z yields the loops of both its top and
                    // bottom faces.
                    result = Matching(work, body, edges, NxEdgeSelector.Kind.FaceExtreme, axis: 2, wantMax: true);
                    Merge(result, Matching(work, body, edges, NxEdgeSelector.Kind.FaceExtreme, axis: 2, wantMax: false));
                    break;

                default:
                    error = $"edge_scope '{scope}' is not recognised. Use all, side or end.";
                    return null;
            }

            if (result.Count == 0)
            {
                error = $"No edge on this body matched edge_scope '{scope}'.";
                return null;
            }

            return result.ToArray();
        }

        // Appended to the success message rather than left as a bare note, because a partial
        // match deserves to be seen and a `Created` message is what callers act on.
        private static string Unmatched(string skipped)
        {
            return skipped == null ? string.Empty : $" No edge matched {skipped}.";
        }

        /// <summary>
        /// Appends in order and skips any edge the list already contains, so overlapping selectors
        /// or tied faces do not add an edge twice.
        /// </summary>
        private static void Merge(List<Edge> into, List<Edge> edges)
        {
            foreach (var edge in edges)
            {
                if (!into.Contains(edge))
                {
                    into.Add(edge);
                }
            }
        }

        // The edges a kind of selector resolves to on this body.
        private static List<Edge> Matching(Part work, Body body, Edge[] all, NxEdgeSelector.Kind kind, int axis, bool wantMax)
        {
            var uf = UFSession.GetUFSession();
            var chosen = new List<Edge>();

            if (kind == NxEdgeSelector.Kind.ParallelToAxis)
            {
                foreach (var edge in all)
                {
                    // Each edge is judged only by its axis-aligned bounding box, using a fixed
                    // 1e-06 tolerance rather than the part's distance tolerance. An edge whose box
                    // query fails reaches IsParallelTo as null.
                    var bounds = BoundingBox(uf, edge.Tag);
                    if (NxEdgeSelector.IsParallelTo(bounds, axis, 1e-06))
                    {
                        chosen.Add(edge);
                    }
                }

                return chosen;
            }

            // Each face is classified by its own bounding-box centre.
            var faces = body.GetFaces();
            // A face whose bounding-box query fails can leave a null centre here. The tie loop
            // below skips such entries.
            var centres = new double[faces.Length][];
            for (var i = 0; i < faces.Length; i++)
            {
                centres[i] = NxFaceSelector.CentreOf(BoundingBox(uf, faces[i].Tag));
            }

            // Pick returns an index into centres, or a negative value when no face qualifies, in
            // which case no edges are returned.
            var best = NxFaceSelector.Pick(centres, axis, wantMax);
            if (best < 0)
            {
                return chosen;
            }

            var extreme = centres[best][axis];
            // Faces count as tied when their centre coordinate on the axis lies within the part's
            // distance tolerance of the extreme.
            var tolerance = NxFeatureHelpers.DistanceTolerance(work);
            for (var i = 0; i < faces.Length; i++)
            {
                if (centres[i] == null || Math.Abs(centres[i][axis] - extreme) > tolerance)
                {
                    continue;
                }

                // More than one face can tie for extreme - a plain box has two end faces - so
                // their edges are merged rather than letting whichever came first win.
                Merge(chosen, new List<Edge>(faces[i].GetEdges()));
            }

            return chosen;
        }

        // A selector that resolves to a whole face's loops takes the seams between smooth
        // tangent faces along with the corners, and NX cannot blend or chamfer along those.
        private static Edge[] WithoutTangentSeams(Part work, Edge[] edges, out string error)
        {
            error = null;
            var uf = UFSession.GetUFSession();
            // Angle tolerance in degrees is turned into a cosine limit. For instance, a 1°
            // tolerance gives about 0.99985, so only face pairs whose normals differ by less than
            // 1° count as seams.
            var cosine = Math.Cos(NxFeatureHelpers.AngleTolerance(work) * Math.PI / 180);

            var kept = new List<Edge>();
            foreach (var edge in edges)
            {
                if (!IsTangentSeam(uf, edge, cosine))
                {
                    kept.Add(edge);
                }
            }

            // When filtering leaves nothing, the operation returns an error rather than passing an
            // empty edge list to the builder.
            if (kept.Count == 0)
            {
                error = "Every selected edge is a tangent seam between smooth faces, which NX cannot blend or chamfer.";
                return null;
            }

            return kept.ToArray();
        }

        /// <summary>
        /// Any failure on the way is treated as "not a seam", so the edge is kept and the builder
        /// gets the final say. Edges with one face or more than two faces are also kept.
        /// </summary>
        private static bool IsTangentSeam(UFSession uf, Edge edge, double cosineLimit)
        {
            Face[] faces;
            try
            {
                faces = edge.GetFaces();
            }
            catch
            {
                return false;
            }

            if (faces == null || faces.Length != 2)
            {
                return false;
            }

            var point = new double[3];
            var tangent = new double[3];
            var normal = new double[3];
            var binormal = new double[3];
            try
            {
                // Parameter 0.5 evaluates the edge at the middle of its parameter range. Only the
                // point is used, as the place where both face normals are sampled.
                uf.Modl.AskCurveProps(edge.Tag, 0.5, point, tangent, normal, binormal, out _, out _);
            }
            catch
            {
                return false;
            }

            var first = NormalAt(uf, faces[0], point);
            var second = NormalAt(uf, faces[1], point);
            if (first == null || second == null)
            {
                return false;
            }

            // Compared unsigned, so the orientation of either face does not matter.
            return Math.Abs(NxVector.Dot(first, second)) >= cosineLimit;
        }

        /// <summary>
        /// Returns the unit normal of the face at the surface point whose parameters AskFaceParm
        /// finds for the given location, or null if there is no location or any UF call fails.
        /// </summary>
        private static double[] NormalAt(UFSession uf, Face face, double[] near)
        {
            if (near == null)
            {
                return null;
            }

            try
            {
                var parameter = new double[2];
                var reached = new double[3];
                // The input location need not lie on the face, such as a bounding-box centre of a
                // curved face. AskFaceParm yields the parameters of a point on the face for it,
                // and the normal is taken there.
                uf.Modl.AskFaceParm(face.Tag, near, parameter, reached);

                var point = new double[3];
                var d1u = new double[3];
                var d1v = new double[3];
                var d2u = new double[3];
                var d2v = new double[3];
                var normal = new double[3];
                var radius = new double[2];
                uf.Modl.AskFaceProps(face.Tag, parameter, point, d1u, d1v, d2u, d2v, normal, radius);
                return NxVector.Normalize(normal);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// The faces a draft can be taken down: the ones that run along the pull direction.
        /// Returned alongside the centre of the lowest face that the pull direction is square
        /// to, which the taper pivots about.
        /// </summary>
        private static Face[] WallFaces(Face[] faces, double[] pull, out double[] anchor)
        {
            var uf = UFSession.GetUFSession();
            var walls = new List<Face>();
            // Tracks, among the faces that are not walls, the one whose centre has the smallest
            // projection onto the pull. That face's centre becomes the anchor.
            double[] below = null;
            var lowest = double.PositiveInfinity;

            foreach (var face in faces)
            {
                var near = NxFaceSelector.CentreOf(BoundingBox(uf, face.Tag));
                var normal = NormalAt(uf, face, near);
                // A face whose box or normal cannot be computed is left out of both the walls and
                // the anchor search.
                if (near == null || normal == null)
                {
                    continue;
                }

                // Height is the centre's signed distance along the pull. With pull Z, a face
                // centred at z = 0 beats one at z = 10.
                var height = NxVector.Dot(near, pull);

                if (Math.Abs(NxVector.Dot(normal, pull)) < WallNormalLimit)
                {
                    walls.Add(face);
                    continue;
                }

                if (height < lowest)
                {
                    lowest = height;
                    below = near;
                }
            }

            // Anchor stays null when every face is a wall. AddFaceDraft checks for that case
            // separately from the no-wall case.
            anchor = below;
            return walls.ToArray();
        }

        private static bool ChamferOptionOf(string type, out ChamferBuilder.ChamferOption option)
        {
            switch (type)
            {
                case "equal_distance":
                    option = ChamferBuilder.ChamferOption.SymmetricOffsets;
                    return true;
                case "two_distance":
                    option = ChamferBuilder.ChamferOption.TwoOffsets;
                    return true;
                case "distance_angle":
                    option = ChamferBuilder.ChamferOption.OffsetAndAngle;
                    return true;
                default:
                    // The out value on failure is only a placeholder, because the caller returns
                    // an error when this method returns false.
                    option = ChamferBuilder.ChamferOption.SymmetricOffsets;
                    return false;
            }
        }

        // An axis name rather than a free vector.
        private static double[] PullDirection(JObject args, out string error)
        {
            error = null;
            // Defaults to Z and ignores case. The two-axis names give unit diagonals; for example,
            // XY becomes about (0.7071, 0.7071, 0).
            var text = ((string)args?["pull_direction"] ?? "Z").Trim().ToUpperInvariant();
            switch (text)
            {
                case "X":
                    return new double[] { 1, 0, 0 };
                case "Y":
                    return new double[] { 0, 1, 0 };
                case "Z":
                    return new double[] { 0, 0, 1 };
                case "XY":
                    return NxVector.Normalize(new double[] { 1, 1, 0 });
                case "XZ":
                    return NxVector.Normalize(new double[] { 1, 0, 1 });
                case "YZ":
                    return NxVector.Normalize(new double[] { 0, 1, 1 });
                default:
                    error = $"pull_direction '{text}' is not recognised. Use X, Y, Z, XY, XZ or YZ.";
                    return null;
            }
        }

        /// <summary>
        /// Returns the box as {xmin, ymin, zmin, xmax, ymax, zmax}, as AskBoundingBox fills it, or
        /// null if the query throws, so callers must handle null.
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

        private static ScCollector Collector(Part work, Edge[] edges)
        {
            ScCollector collector = work.ScCollectors.CreateCollector();
            // A dumb edge rule takes exactly these edges, with no chaining to connected edges, so
            // the filtered list is what the builder sees.
            collector.ReplaceRules(new SelectionIntentRule[] { work.ScRuleFactory.CreateRuleEdgeDumb(edges) }, false);
            return collector;
        }

        // Helpers -----------------------------------------------------------------------------

        private OperationResult Created(Feature feature, string label, string note = null)
        {
            // A null feature, such as a face taper whose tag did not resolve to a Feature, becomes
            // an error result, and Run rolls it back.
            if (feature == null)
            {
                return OperationResult.Error($"NX created no feature for the {label.ToLowerInvariant()}.");
            }

            var name = NxFeatureHelpers.DisplayName(feature);
            // Any note is appended directly after the full stop; Unmatched supplies its own
            // leading space.
            var message = $"{label} created as '{name}'.{note}";
            LogFileWriter.Write($"[Brarevel MCP] {message}");
            return OperationResult.Ok(message, JToken.FromObject(NxFeatureHelpers.Payload(feature)));
        }

        private static double Required(JObject args, string name)
        {
            // A missing key or an explicit JSON null throws. A value that cannot convert to double
            // throws from Value<double>. Either exception reaches Run's catch, which rolls back
            // and returns the exception message.
            var token = args?[name];
            if (token == null || token.Type == JTokenType.Null)
            {
                throw new ArgumentException($"'{name}' argument is required.");
            }

            return token.Value<double>();
        }

        private Part WorkPart()
        {
            try
            {
                // An exception here is folded into null, which Run reports as "No part is open".
                return _session.Parts.Work;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Runs one feature operation on NX's UI thread inside its own undo mark, so a feature
        /// that half-builds rolls back completely instead of leaving a failed feature in the tree.
        /// </summary>
        private OperationResult Run(string operation, Func<Part, OperationResult> body)
        {
            return _ui.Invoke(() =>
            {
                var work = WorkPart();
                if (work == null)
                {
                    return OperationResult.Error("No part is open in NX.");
                }

                var mark = $"Brarevel: {operation}";
                // The mark is set before any work runs, so rolling back to it undoes everything
                // the operation created, including collectors and partial features.
                var undo = _session.SetUndoMark(NXOpen.Session.MarkVisibility.Invisible, mark);

                try
                {
                    var result = body(work);
                    // Error results are rolled back too, not just exceptions, so an early
                    // validation failure never leaves objects behind.
                    if (!result.Success)
                    {
                        Rollback(undo, mark);
                    }

                    return result;
                }
                catch (Exception ex)
                {
                    Rollback(undo, mark);
                    // The full exception with its stack goes to NX's own log, while the shared log
                    // file and the caller receive only the message.
                    _session.LogFile.WriteLine($"[Brarevel MCP] {operation} failed: {ex}");
                    LogFileWriter.Write($"[Brarevel MCP] {operation} error: {ex.Message}");
                    return OperationResult.Error(ex.Message);
                }
            });
        }

        /// <summary>
        /// A failure to roll back is logged and swallowed, so the original error result or message
        /// still reaches the caller.
        /// </summary>
        private void Rollback(NXOpen.Session.UndoMarkId undo, string mark)
        {
            try
            {
                _session.UndoToMark(undo, mark);
            }
            catch (Exception ex)
            {
                LogFileWriter.Write($"[Brarevel MCP] rollback of '{mark}' failed: {ex.Message}");
            }
        }
    }
}
