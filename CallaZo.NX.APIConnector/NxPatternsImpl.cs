using System;
using System.Collections.Generic;
using System.Globalization;
using CallaZo.Shared.Comms;
using CallaZo.Shared.Comms.MCPOperations;
using CallaZo.Shared.Comms.Models;
using CallaZo.Shared.Tools;
using CallaZo.NX.APIConnector.Helpers;
using CallaZo.NX.APIConnector.Session;
using Newtonsoft.Json.Linq;
using NXOpen;
using NXOpen.Features;
using NXOpen.GeometricUtilities;

namespace CallaZo.NX.APIConnector
{
    /// <summary>
    /// Geometric-pattern features: rectangular, circular and a mirror.
    ///
    /// Every build runs inside an undo mark, so a failed one is undone and
    /// leaves no half-built feature behind.
    /// </summary>
    public class NxPatternsImpl : Impl_IPatterns
    {
        /// <summary>
        /// Caps each direction's count and also the x_count by y_count product.
        /// </summary>
        private const int MaxInstances = 2000;

        /// <summary>
        /// Static, so every instance shares it. It stays null until a datum plane is first built
        /// with the requested normal, then records which matrix arrangement produced that normal.
        /// </summary>
        private static bool? _normalFirst;

        private readonly NXOpen.Session _session;
        private readonly UIThreadDispatcher _ui;

        public NxPatternsImpl()
        {
            _session = NxAppContext.Session;
            _ui = NxAppContext.Dispatcher;
        }

        public OperationResult CreateRectangularPattern(JObject args)
        {
            return Run("CreateRectangularPattern", work =>
            {
                string failure;
                Feature[] seeds = Seeds(work, args, out failure);
                if (seeds == null) return OperationResult.Error(failure);

                double[] xDirection = AxisVector(args, "x_direction", "X", out failure);
                if (xDirection == null) return OperationResult.Error(failure);

                int xCount = Count(args, "x_count", out failure);
                // Zero is the failure signal, because Count never returns 0 for a valid input.
                if (xCount == 0) return OperationResult.Error(failure);
                // y_count skips Count's checks, so a zero or negative value only fails at the
                // product check below.
                int yCount = args?["y_count"]?.Value<int>() ?? 1;

                // y_direction is read only for more than one row, so an unusable y_direction is
                // ignored when y_count is 1.
                double[] yDirection = null;
                if (yCount > 1)
                {
                    yDirection = AxisVector(args, "y_direction", "Y", out failure);
                    if (yDirection == null) return OperationResult.Error(failure);
                }

                // Multiplied as long because y_count is unbounded, and an int product could
                // overflow past the cap. For example, x_count 1 with y_count 1 gives 1 instance
                // and is refused, while 3 by 4 gives 12.
                long instances = (long)xCount * yCount;
                if (instances < 2L || instances > MaxInstances)
                    return OperationResult.Error("x_count by y_count is " + instances
                        + " instances; a pattern takes between 2 and " + MaxInstances + ".");

                // Spacings arrive in millimetres and are converted to the part's units with this
                // factor.
                double factor = NxSketchHelpers.MmToPart(work);
                // Counted before the commit so Created can tell a pattern that changed no geometry
                // from one that did.
                int facesBefore = FaceCount(work);

                // Destroyed in the finally block, including on the early return when selection
                // fails.
                var builder = work.Features.CreatePatternFeatureBuilder(null);
                try
                {
                    if (!Select(builder.FeatureList, seeds, out failure))
                        return OperationResult.Error(failure);

                    builder.PatternService.PatternType = PatternDefinition.PatternEnum.Linear;
                    RectangularPattern rectangle = builder.PatternService.RectangularDefinition;
                    rectangle.XDirection = Direction(work, xDirection);
                    // A missing x_spacing_mm throws from Required, and Run turns that into a
                    // rolled-back error.
                    Spacing(rectangle.XSpacing, xCount,
                            NxFeatureHelpers.Millimetres(Required(args, "x_spacing_mm"), factor));

                    // Set explicitly either way, so a single row never takes a Y direction from
                    // the builder's defaults.
                    rectangle.UseYDirectionToggle = yCount > 1;
                    if (yCount > 1)
                    {
                        rectangle.YDirection = Direction(work, yDirection);
                        Spacing(rectangle.YSpacing, yCount,
                                NxFeatureHelpers.Millimetres(Required(args, "y_spacing_mm"), factor));
                    }

                    Feature pattern = builder.CommitFeature();
                    return Created(pattern,
                                   string.Format("Rectangular pattern of {0} feature(s), ", seeds.Length)
                                   + string.Format("{0} x {1}", xCount, yCount),
                                   facesBefore, FaceCount(work));
                }
                finally { builder.Destroy(); }
            });
        }

        public OperationResult CreateCircularPattern(JObject args)
        {
            return Run("CreateCircularPattern", work =>
            {
                string failure;
                Feature[] seeds = Seeds(work, args, out failure);
                if (seeds == null) return OperationResult.Error(failure);

                double[] axis = AxisVector(args, "axis", "Z", out failure);
                if (axis == null) return OperationResult.Error(failure);

                int count = Count(args, "count", out failure);
                if (count == 0) return OperationResult.Error(failure);
                // Count accepts 1, but a circular pattern needs at least 2. That also keeps count
                // - 1 below from being zero.
                if (count < 2)
                    return OperationResult.Error("A pattern of one instance would leave the model as it "
                                                 + "is; raise count.");

                double angle = args?["angle_deg"]?.Value<double>() ?? 360.0;
                bool fit = args?["fit_within_angle"]?.Value<bool>() ?? true;
                // Fitted to a full turn the last instance stops a pitch short of the first; within a smaller
                // angle the first and last instances sit at its two ends.
                double pitch = fit ? angle / (Math.Abs(angle) >= 360.0 ? count : count - 1) : angle;

                int facesBefore = FaceCount(work);
                var builder = work.Features.CreatePatternFeatureBuilder(null);
                try
                {
                    if (!Select(builder.FeatureList, seeds, out failure))
                        return OperationResult.Error(failure);

                    builder.PatternService.PatternType = PatternDefinition.PatternEnum.Circular;
                    CircularPattern circle = builder.PatternService.CircularDefinition;
                    // The rotation axis always passes through the global origin.
                    circle.RotationAxis = NxFeatureHelpers.SmartAxis(
                        work, new Point3d(0, 0, 0), new Vector3d(axis[0], axis[1], axis[2]));
                    // Selects the angle option so the pitch written by Spacing is read as an
                    // angle.
                    circle.AngularSpacing.UsePitchOption = AngularPatternSpacing.UsePitchOptions.Angle;
                    Spacing(circle.AngularSpacing, count,
                            pitch.ToString(CultureInfo.InvariantCulture));

                    Feature pattern = builder.CommitFeature();
                    return Created(pattern,
                                   string.Format("Circular pattern of {0} feature(s), ", seeds.Length)
                                   + string.Format("{0} instances over {1}°", count, angle),
                                   facesBefore, FaceCount(work));
                }
                finally { builder.Destroy(); }
            });
        }

        /// <summary>
        /// Copies the named features across a plane. When any of the named
        /// features is a pattern or an earlier mirror, the mirror is built
        /// instead as a mirror body over the bodies those features produced.
        /// </summary>
        public OperationResult CreateMirrorFeature(JObject args)
        {
            return Run("CreateMirrorFeature", work =>
            {
                string failure;
                Feature[] seeds = Seeds(work, args, out failure);
                if (seeds == null) return OperationResult.Error(failure);

                double[] normal;
                DatumPlane named;
                if (!MirrorPlane(work, args, out normal, out named, out failure))
                    return OperationResult.Error(failure);

                int facesBefore = FaceCount(work);

                Feature mirror;
                string done;
                // Features that are patterns or mirrors themselves are copied as bodies instead.
                if (CopiesBodies(seeds))
                {
                    int mirrored;
                    mirror = MirrorAsGeometry(work, seeds, normal, named, out mirrored, out failure);
                    done = string.Format("Mirror of {0} body(s)", mirrored);
                }
                else
                {
                    mirror = Mirror(work, seeds, normal, named, out failure);
                    done = string.Format("Mirror of {0} feature(s)", seeds.Length);
                }

                if (mirror == null) return OperationResult.Error(failure);
                return Created(mirror, done, facesBefore, FaceCount(work));
            });
        }

        /// <summary>
        /// True when any feature is a pattern or a mirror, so copying across
        /// a plane must happen on the geometry.
        /// </summary>
        private static bool CopiesBodies(Feature[] features)
        {
            foreach (Feature feature in features)
            {
                // A null type counts as neither. Any type name containing PATTERN or MIRROR
                // matches, in any case.
                string type = (NxFeatureHelpers.SafeType(feature) ?? string.Empty).ToUpperInvariant();
                if (type.Contains("PATTERN") || type.Contains("MIRROR")) return true;
            }
            return false;
        }

        /// <summary>
        /// Builds an associative mirror body over the solid bodies the named
        /// features produced, mirrored about a datum plane.
        /// </summary>
        /// <param name="features">The named features; their resulting bodies
        /// are what is copied.</param>
        /// <param name="normal">Unit normal of the mirror plane, used when it
        /// has to be created outright.</param>
        /// <param name="named">The mirror plane when one was named and found;
        /// null to use <paramref name="normal"/>.</param>
        /// <param name="mirrored">Out: how many bodies were copied.</param>
        /// <param name="error">Out: why no feature came back; null when one did.</param>
        private NXOpen.Features.Feature MirrorAsGeometry(
            NXOpen.Part work, NXOpen.Features.Feature[] features,
            double[] normal, DatumPlane named, out int mirrored, out string error)
        {
            error = null;
            mirrored = 0;

            // A named datum plane is used as given; only the normal path searches for or builds
            // one.
            DatumPlane plane = named;
            if (plane == null)
            {
                plane = Datum(work, normal, out error);
                if (plane == null) return null;
            }

            NXOpen.Body[] bodies = BodiesOf(features);
            if (bodies.Length == 0)
            {
                error = "No solid in this part was built by the named features, so there is nothing to "
                        + "copy across the plane.";
                return null;
            }
            // Set only once there is at least one body, so a failure reports 0.
            mirrored = bodies.Length;

            var builder = work.Features.CreateMirrorBodyBuilder(null);
            try
            {
                builder.Associative = true;
                // A fixed list of the bodies gathered here.
                builder.MirrorBodyCollector.ReplaceRules(
                    new SelectionIntentRule[] { work.ScRuleFactory.CreateRuleBodyDumb(bodies) }, false);
                builder.Plane.Value = plane;
                return builder.CommitFeature();
            }
            finally { builder.Destroy(); }
        }

        /// <summary>The distinct solid bodies the named features produced.</summary>
        private static NXOpen.Body[] BodiesOf(NXOpen.Features.Feature[] features)
        {
            var bodies = new List<NXOpen.Body>();
            var seen = new List<NXOpen.Tag>();
            foreach (NXOpen.Features.Feature feature in features)
            {
                // Pattern features report their bodies through GetAssociatedBodies; other features
                // use GetBodies.
                PatternFeature pattern = feature as PatternFeature;
                foreach (NXOpen.Body body in pattern != null
                    ? pattern.GetAssociatedBodies()
                    : feature.GetBodies())
                {
                    // Sheet bodies are skipped. A body shared by several features is kept once, by
                    // Tag.
                    if (body.IsSolidBody && !seen.Contains(body.Tag))
                    {
                        seen.Add(body.Tag);
                        bodies.Add(body);
                    }
                }
            }
            return bodies.ToArray();
        }

        /// <summary>
        /// An existing datum plane through the origin with the requested
        /// normal, else a new fixed one, blanked. The built plane is checked
        /// against the requested normal; the orientation that matched is
        /// remembered and tried first next time.
        /// </summary>
        private NXOpen.DatumPlane Datum(NXOpen.Part work, double[] normal, out string error)
        {
            error = null;

            // Reuses any datum parallel to the normal, in either sense, that passes through the
            // origin.
            foreach (DisplayableObject displayable in work.Datums.ToArray())
            {
                DatumPlane existing = displayable as DatumPlane;
                if (existing != null && Faces(existing, normal) && Through(existing)) return existing;
            }

            Point3d origin = new Point3d(0, 0, 0);
            // The first attempt puts the normal in the last row.
            bool normalFirst = _normalFirst ?? false;
            DatumPlane plane = work.Datums.CreateFixedDatumPlane(origin, Orientation(normal, normalFirst));
            if (Faces(plane, normal))
            {
                _normalFirst = normalFirst;
                return Hidden(plane);
            }

            // Removed before the second attempt so the wrong plane does not linger as a datum.
            Discard(plane);
            plane = work.Datums.CreateFixedDatumPlane(origin, Orientation(normal, !normalFirst));
            if (Faces(plane, normal))
            {
                _normalFirst = !normalFirst;
                return Hidden(plane);
            }

            // This error fails the operation, and Run's rollback undoes the second plane.
            error = string.Format("NX built the mirror plane facing ({0:0.###}, {1:0.###}, ",
                                  plane.Normal.X, plane.Normal.Y)
                    + string.Format("{0:0.###}) instead of ({1}, {2}, {3}).",
                                    plane.Normal.Z, normal[0], normal[1], normal[2]);
            return null;
        }

        /// <summary>
        /// Blanks a datum plane so it does not show in front of the user;
        /// a failure to blank is ignored.
        /// </summary>
        private static DatumPlane Hidden(DatumPlane plane)
        {
            try { plane.Blank(); }
            catch { }
            return plane;
        }

        private static bool Faces(DatumPlane plane, double[] normal)
        {
            NXOpen.Vector3d n = plane.Normal;
            // For unit vectors this means parallel within about 2.6 degrees, in either sense.
            return Math.Abs(n.X * normal[0] + n.Y * normal[1] + n.Z * normal[2]) > 0.999;
        }

        private static bool Through(DatumPlane plane)
        {
            NXOpen.Point3d o = plane.Origin;
            NXOpen.Vector3d n = plane.Normal;
            // For a unit normal, |o·n| is the plane's distance from the origin in part units.
            return Math.Abs(o.X * n.X + o.Y * n.Y + o.Z * n.Z) < 1e-6;
        }

        /// <summary>
        /// Removes a datum plane that should not have been built, so a wrong
        /// orientation does not survive into later features as a stray datum.
        /// </summary>
        private void Discard(DatumPlane plane)
        {
            try
            {
                _session.UpdateManager.AddToDeleteList(plane);
                _session.UpdateManager.DoUpdate(_session.SetUndoMark(NXOpen.Session.MarkVisibility.Visible, "Brarevel: drop plane"));
            }
            catch { }
        }

        /// <summary>
        /// A right-handed orthonormal basis with <paramref name="normal"/> as
        /// one axis: the first row when <paramref name="normalFirst"/> is set,
        /// else the last.
        ///
        /// In both arrangements the first free axis is built from a fixed
        /// candidate and the second is the normal crossed with it.
        /// </summary>
        private static NXOpen.Matrix3x3 Orientation(double[] normal, bool normalFirst)
        {
            // The candidate axis is the one the normal leans on least, so the cross product stays
            // well away from zero. Ties keep the lower index.
            int weakest = 0;
            for (int i = 1; i < 3; i++)
                if (Math.Abs(normal[i]) < Math.Abs(normal[weakest])) weakest = i;
            double[] candidate = new double[3];
            candidate[weakest] = 1.0;
            // Falls back to the candidate itself when Normalize gives null.
            double[] firstAxis = NxVector.Normalize(NxVector.Cross(candidate, normal)) ?? candidate;
            double[] secondAxis = NxVector.Cross(normal, firstAxis);

            // For normal (0,0,1), the rows are (0,-1,0), (1,0,0), (0,0,1) with the normal last, or
            // (0,0,1), (0,-1,0), (1,0,0) with it first. Both are right-handed.
            return normalFirst
                ? new Matrix3x3 { Xx = normal[0],    Xy = normal[1],    Xz = normal[2],
                                  Yx = firstAxis[0], Yy = firstAxis[1], Yz = firstAxis[2],
                                  Zx = secondAxis[0], Zy = secondAxis[1], Zz = secondAxis[2] }
                : new Matrix3x3 { Xx = firstAxis[0], Xy = firstAxis[1], Xz = firstAxis[2],
                                  Yx = secondAxis[0], Yy = secondAxis[1], Yz = secondAxis[2],
                                  Zx = normal[0],    Zy = normal[1],    Zz = normal[2] };
        }

        /// <summary>
        /// XY, XZ or YZ when it names a global plane, else the named datum
        /// plane resolved; an unresolved name is an error rather than a
        /// quietly different mirror.
        /// </summary>
        private static bool MirrorPlane(NXOpen.Part work, JObject args,
                                        out double[] normal, out DatumPlane named, out string error)
        {
            error = null;
            named = null;

            // Defaults to XY. Global plane names match in any case after trimming.
            string plane = (args?["mirror_plane"]?.Value<string>() ?? "XY").Trim();
            normal = PlaneNormal(plane);
            if (normal != null) return true;

            // Only a datum-plane feature counts here; another feature of that name falls through
            // to the error.
            named = (NxFeatureHelpers.Find(work, plane) as DatumPlaneFeature)?.DatumPlane;
            if (named != null) return true;

            error = "mirror_plane '" + plane + "' is neither XY, XZ, YZ nor a named datum plane. "
                    + "Features: " + NxFeatureHelpers.KnownFeatureNames(work) + ".";
            return false;
        }

        private static NXOpen.Features.Feature Mirror(
            NXOpen.Part work, NXOpen.Features.Feature[] features,
            double[] normal, DatumPlane named, out string error)
        {
            var builder = work.Features.CreateMirrorFeatureBuilder(null);
            try
            {
                if (!Select(builder.FeatureSet, features, out error)) return null;
                if (named != null)
                {
                    builder.PlaneOption = MirrorFeatureBuilder.PlaneOptions.Existing;
                    builder.Plane.Value = named;
                }
                else
                {
                    builder.PlaneOption = MirrorFeatureBuilder.PlaneOptions.New;
                    // A new plane through the origin with the given normal.
                    builder.PlaneConstructor = work.Planes.CreatePlane(
                        new Point3d(0, 0, 0), new Vector3d(normal[0], normal[1], normal[2]),
                        SmartObject.UpdateOption.WithinModeling);
                }

                return builder.CommitFeature();
            }
            finally { builder.Destroy(); }
        }

        /// <summary>
        /// The features a transform is built over, resolved from
        /// <c>feature_names</c>. A name the part does not have is named in
        /// <paramref name="error"/> with what the part actually holds, so a
        /// wrong one can be corrected rather than retried blindly.
        /// </summary>
        private static NXOpen.Features.Feature[] Seeds(
            NXOpen.Part work, JObject args, out string error)
        {
            error = null;

            JArray names = args?["feature_names"] as JArray;
            if (names == null || names.Count == 0)
            {
                error = "'feature_names' argument is required.";
                return null;
            }

            var found = new List<NXOpen.Features.Feature>();
            var seen = new List<Tag>();
            var missing = new List<string>();
            foreach (JToken token in names)
            {
                // Every missing name is collected before failing, so one error lists them all. A
                // feature named twice is taken once, by Tag.
                string name = token.Value<string>();
                NXOpen.Features.Feature feature = NxFeatureHelpers.Find(work, name);
                if (feature == null) { missing.Add(name); continue; }
                if (seen.Contains(feature.Tag)) continue;
                seen.Add(feature.Tag);
                found.Add(feature);
            }

            if (missing.Count > 0)
            {
                error = "No feature named " + string.Join(", ", missing.ToArray())
                        + ". Features: " + NxFeatureHelpers.KnownFeatureNames(work) + ".";
                return null;
            }
            return found.ToArray();
        }

        /// <summary>
        /// Puts the features into a pattern's or mirror's feature list.
        ///
        /// <para>The array the list holds afterwards is compared to what was
        /// asked rather than trusting the <c>Add</c>. A shortfall names which
        /// seeds did not make it.</para>
        /// </summary>
        private static bool Select(
            SelectFeatureList list, NXOpen.Features.Feature[] features, out string error)
        {
            error = null;
            list.Add(features);

            NXOpen.Features.Feature[] accepted = list.GetArray();
            // The seeds are distinct and the builder starts empty, so equal lengths mean every
            // seed was accepted.
            if (accepted.Length == features.Length) return true;

            var kept = new List<Tag>();
            foreach (NXOpen.Features.Feature feature in accepted) kept.Add(feature.Tag);

            var dropped = new List<string>();
            foreach (NXOpen.Features.Feature feature in features)
                if (!kept.Contains(feature.Tag)) dropped.Add("'" + NxFeatureHelpers.DisplayName(feature) + "'");

            error = "NX will not take " + string.Join(", ", dropped.ToArray())
                    + " for this operation.";
            return false;
        }

        /// <summary>
        /// Both spacings of a pattern carry an instance count and a pitch; the
        /// pitch is an angle on a circular pattern, so the two classes are
        /// told apart rather than assumed.
        /// </summary>
        private static void Spacing(PatternSpacing spacing, int count, string pitch)
        {
            spacing.SpaceType = PatternSpacing.SpacingType.Offset;
            spacing.NCopies.RightHandSide = count.ToString(CultureInfo.InvariantCulture);

            DistancePatternSpacing distance = spacing as DistancePatternSpacing;
            // A spacing of any other class gets only its count set.
            if (distance != null) { distance.PitchDistance.RightHandSide = pitch; return; }

            AngularPatternSpacing angular = spacing as AngularPatternSpacing;
            if (angular != null) angular.PitchAngle.RightHandSide = pitch;
        }

        /// <summary>Unit normal of a global plane selector, or null.</summary>
        private static double[] PlaneNormal(string plane)
        {
            switch (plane.ToUpperInvariant())
            {
                case "XY": return new double[] { 0, 0, 1 };
                case "XZ": return new double[] { 0, 1, 0 };
                case "YZ": return new double[] { 1, 0, 0 };
                default:   return null;
            }
        }

        /// <summary>
        /// A global axis named as X, Y or Z. Anything else is refused rather
        /// than defaulted.
        /// </summary>
        private static double[] AxisVector(JObject args, string name, string fallback, out string error)
        {
            error = null;
            // The axis is trimmed and matched in any case, and the error echoes the upper-cased
            // form.
            string token = (args?[name]?.Value<string>() ?? fallback).Trim().ToUpperInvariant();
            switch (token)
            {
                case "X": return new double[] { 1, 0, 0 };
                case "Y": return new double[] { 0, 1, 0 };
                case "Z": return new double[] { 0, 0, 1 };
                default:
                    error = name + " '" + token + "' is not recognised. Use X, Y or Z.";
                    return null;
            }
        }

        /// <summary>A smart direction through the origin.</summary>
        private static NXOpen.Direction Direction(NXOpen.Part work, double[] vector)
        {
            return work.Directions.CreateDirection(
                new Point3d(0, 0, 0),
                new Vector3d(vector[0], vector[1], vector[2]),
                SmartObject.UpdateOption.WithinModeling);
        }

        /// <summary>
        /// The instance count, read as an integer; zero with an error when it
        /// is missing or outside 1 to the maximum.
        /// </summary>
        private static int Count(JObject args, string name, out string error)
        {
            error = null;
            JToken token = args?[name];
            if (token == null || token.Type == JTokenType.Null)
            {
                error = "'" + name + "' argument is required.";
                return 0;
            }
            // A value that cannot be read as an int throws here, and Run reports it and rolls
            // back.
            int count = token.Value<int>();
            if (count < 1 || count > MaxInstances)
            {
                error = string.Format("'{0}' is {1}; a pattern takes between 1 and {2} instances.",
                                      name, count, MaxInstances);
                return 0;
            }
            return count;
        }

        private static double Required(JObject args, string name)
        {
            JToken token = args?[name];
            if (token == null || token.Type == JTokenType.Null)
                throw new ArgumentException("'" + name + "' argument is required.");
            return token.Value<double>();
        }

        private static int FaceCount(NXOpen.Part work)
        {
            int faces = 0;
            foreach (NXOpen.Body body in NxFeatureHelpers.SolidBodies(work)) faces += body.GetFaces().Length;
            return faces;
        }

        private OperationResult Created(NXOpen.Features.Feature feature, string label,
                                        int facesBefore, int facesAfter)
        {
            // An unchanged face count is treated as a no-op. The error result makes Run undo the
            // commit.
            if (facesAfter == facesBefore)
                return OperationResult.Error(label + " left the model unchanged and was rolled back. "
                                             + "Check the direction, spacing and plane arguments.");
            return Created(feature, label);
        }

        private OperationResult Created(NXOpen.Features.Feature feature, string label)
        {
            if (feature == null)
                return OperationResult.Error("NX created no feature for the " + label.ToLowerInvariant() + ".");

            string name = NxFeatureHelpers.DisplayName(feature);
            string message = label + " created as '" + name + "'.";
            LogFileWriter.Write("[Brarevel MCP] " + message);
            return OperationResult.Ok(message, JToken.FromObject(NxFeatureHelpers.Payload(feature)));
        }

        private NXOpen.Part WorkPart()
        {
            // Any failure to reach the work part is treated as no part open.
            try { return _session.Parts.Work; }
            catch { return null; }
        }

        /// <summary>
        /// Every handler's shape: work on the UI thread, set an invisible undo
        /// mark, and roll a failure or a rejected result back rather than
        /// leaving a half-built feature behind.
        /// </summary>
        private OperationResult Run(string operation, System.Func<NXOpen.Part, OperationResult> body)
        {
            return _ui.Invoke(() =>
            {
                NXOpen.Part work = WorkPart();
                if (work == null) return OperationResult.Error("No part is open in NX.");

                string mark = "Brarevel: " + operation;
                // The mark is invisible, so the operation is not shown as its own step in the
                // user's undo list.
                NXOpen.Session.UndoMarkId undo = _session.SetUndoMark(NXOpen.Session.MarkVisibility.Invisible, mark);
                try
                {
                    OperationResult result = body(work);
                    // An error result is rolled back as well, not only an exception.
                    if (!result.Success) Rollback(undo, mark);
                    return result;
                }
                catch (Exception ex)
                {
                    Rollback(undo, mark);
                    _session.LogFile.WriteLine(string.Format("[Brarevel MCP] {0} failed: {1}", operation, ex));
                    LogFileWriter.Write("[Brarevel MCP] " + operation + " error: " + ex.Message);
                    return OperationResult.Error(ex.Message);
                }
            });
        }

        private void Rollback(NXOpen.Session.UndoMarkId undo, string mark)
        {
            // A failed rollback is only logged, and the caller still gets the original result.
            try { _session.UndoToMark(undo, mark); }
            catch (Exception ex)
            { LogFileWriter.Write("[Brarevel MCP] rollback of '" + mark + "' failed: " + ex.Message); }
        }
    }
}
