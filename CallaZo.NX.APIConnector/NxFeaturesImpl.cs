/*
 * Turns JSON argument objects into NX modelling features (extrusions, revolves, sweeps, lofts,
 * shells, holes, threads, rotations) and into deletes, suppression changes, listings and rebuilds
 * of the work part. Each public operation hands a lambda to Run, which moves the call onto the NX
 * UI thread, fetches the work part and sets an undo mark before the lambda reads its arguments.
 * Inside a lambda, names are resolved to sketches, features or bodies, millimetre values are
 * converted with the part's scale, and an NX builder is filled, committed and destroyed in a
 * finally block. Created then turns the committed feature into a success result. Expected misses
 * come back as returned errors that list the known names, while thrown exceptions, such as those
 * from Required, are caught by Run and reported by their message.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

using Newtonsoft.Json.Linq;

using CallaZo.NX.APIConnector.Helpers;
using CallaZo.NX.APIConnector.Session;
using CallaZo.Shared.Comms.MCPOperations;
using CallaZo.Shared.Comms.Models;
using CallaZo.Shared.Tools;

using NXOpen;
using NXOpen.Features;
using NXOpen.GeometricUtilities;
using NXOpen.UF;

namespace CallaZo.NX.APIConnector
{
    /// <summary>
    /// NX side of <see cref="Impl_IFeatures"/>: each operation runs on the NX UI thread under its own
    /// undo mark and is rolled back when it fails.
    /// </summary>
    public class NxFeaturesImpl : Impl_IFeatures
    {
        /// <summary>
        /// NX session used for undo marks, the update manager, the NX log file and access to the
        /// work part.
        /// </summary>
        private readonly NXOpen.Session _session;
        /// <summary>
        /// Dispatcher through which Run marshals every operation onto the NX UI thread.
        /// </summary>
        private readonly UIThreadDispatcher _ui;

        /// <summary>
        /// Both fields are copied from NxAppContext at construction, so that context must already
        /// hold a session and dispatcher when this class is created.
        /// </summary>
        public NxFeaturesImpl()
        {
            _session = NxAppContext.Session;
            _ui = NxAppContext.Dispatcher;
        }

        public OperationResult CreateExtrusion(JObject args)
        {
            // One-direction or symmetric extrude of a whole sketch. The sign of distance_mm picks
            // the side: -10 becomes limits 0 to 10 with the sketch direction reversed.
            return Run("CreateExtrusion", work =>
            {
                Sketch sketch = NxSketchHelpers.Resolve(work, args?["sketch_name"]?.Value<string>());
                if (sketch == null) { return OperationResult.Error(SketchNotFound(work, args)); }

                // Required throws when distance_mm is absent, even for 'next' or 'through_all'
                // extents that ignore the distance. Run turns that exception into an error result.
                double distance = Required(args, "distance_mm");
                string extent = (args?["extent_type"]?.Value<string>() ?? "blind").Trim().ToLowerInvariant();
                bool bothSides = args?["both_sides"]?.Value<bool>() ?? false;
                // Only the blind case checks for zero distance, because the other extents take
                // their end limit from the model rather than from this number.
                if (extent == "blind" && Math.Abs(distance) < 1e-9)
                {
                    return OperationResult.Error("A blind extrude needs a non-zero 'distance_mm'.");
                }

                double taper = Optional(args, "taper_angle_deg", 0.0);
                // The same taper goes to both the front and back draft angles. Extrude applies
                // draft only when the taper is non-zero.
                Feature feature = Extrude(work, sketch, 0.0, Math.Abs(distance), distance < 0.0, bothSides, extent,
                    taper, taper, args?["operation"]?.Value<string>());
                return Created(feature, "Extrude");
            });
        }

        public OperationResult CreateExtrusionAdvanced(JObject args)
        {
            return Run("CreateExtrusionAdvanced", work =>
            {
                Sketch sketch = NxSketchHelpers.Resolve(work, args?["sketch_name"]?.Value<string>());
                if (sketch == null) { return OperationResult.Error(SketchNotFound(work, args)); }

                // Two-sided extrude from -distance2_mm to +distance_mm along the sketch direction.
                // For example, distance 20 and distance2 5 give limits -5 and 20. The direction is
                // never reversed, the result is never symmetric, and the extent is always a blind
                // value.
                Feature feature = Extrude(work, sketch,
                    -Required(args, "distance2_mm"),
                    Required(args, "distance_mm"),
                    false, false, "blind",
                    Optional(args, "taper_angle_deg", 0.0),
                    Optional(args, "taper_angle2_deg", 0.0),
                    args?["operation"]?.Value<string>());
                return Created(feature, "Extrude");
            });
        }

        public OperationResult CreateRevolve(JObject args)
        {
            return Run("CreateRevolve", work =>
            {
                Sketch sketch = NxSketchHelpers.Resolve(work, args?["sketch_name"]?.Value<string>());
                if (sketch == null) { return OperationResult.Error(SketchNotFound(work, args)); }

                // Factor from millimetres to part units. AxisDirection uses it to scale
                // axis_start.
                double scale = NxSketchHelpers.MmToPart(work);
                double[] anchor;
                string error;
                // Returns null with a message when no axis can be formed. Otherwise the direction
                // is unscaled and anchor is in part units.
                double[] direction = AxisDirection(args, sketch, scale, out anchor, out error);
                if (direction == null) { return OperationResult.Error(error); }

                // With no angle_deg the revolve is a full 360-degree turn.
                double angle = Optional(args, "angle_deg", 360.0);
                bool negative = string.Equals(args?["direction"]?.Value<string>(), "negative", StringComparison.OrdinalIgnoreCase);
                Point3d origin = new Point3d(anchor[0], anchor[1], anchor[2]);

                Feature feature;
                RevolveBuilder builder = work.Features.CreateRevolveBuilder(null);
                try
                {
                    builder.Tolerance = NxFeatureHelpers.DistanceTolerance(work);
                    builder.Limits.StartExtend.TrimType = Extend.ExtendType.Value;
                    builder.Limits.EndExtend.TrimType = Extend.ExtendType.Value;
                    // Angles are written unscaled as degrees. A positive sweep runs from 0 to
                    // angle, and a negative one from -angle to 0. For example, 90 with direction
                    // 'negative' gives limits -90 and 0.
                    builder.Limits.StartExtend.Value.RightHandSide = negative ? (-angle).ToString(CultureInfo.InvariantCulture) : "0";
                    builder.Limits.EndExtend.Value.RightHandSide = negative ? "0" : angle.ToString(CultureInfo.InvariantCulture);
                    builder.Section = NxFeatureHelpers.SectionOf(work, sketch);
                    builder.Axis = NxFeatureHelpers.SmartAxis(work, origin, new Vector3d(direction[0], direction[1], direction[2]));
                    // The sketch origin is passed as the reference point for the boolean, and a
                    // null or empty operation is left to ApplyBoolean.
                    NxFeatureHelpers.ApplyBoolean(work, builder.BooleanOperation, args?["operation"]?.Value<string>(), sketch.Origin);
                    feature = builder.CommitFeature();
                }
                finally
                {
                    // Destroy runs even when CommitFeature throws, so no builder is left open. The
                    // exception still reaches Run, which rolls back.
                    builder.Destroy();
                }

                return Created(feature, "Revolve");
            });
        }

        public OperationResult CreateSweep(JObject args)
        {
            return Run("CreateSweep", work =>
            {
                // Profile and path sketches are looked up by their own keys. This is why the
                // missing-name messages here do not use SketchNotFound, which reads only
                // 'sketch_name'.
                Sketch profile = NxSketchHelpers.Resolve(work, args?["profile_sketch_name"]?.Value<string>());
                if (profile == null)
                {
                    return OperationResult.Error("No sketch named '" + args?["profile_sketch_name"]?.Value<string>() + "'.");
                }

                Sketch path = NxSketchHelpers.Resolve(work, args?["path_sketch_name"]?.Value<string>());
                if (path == null)
                {
                    return OperationResult.Error("No sketch named '" + args?["path_sketch_name"]?.Value<string>() + "'.");
                }

                Feature feature;
                SweepAlongGuideBuilder builder = work.Features.CreateSweepAlongGuideBuilder(null);
                try
                {
                    // The profile sketch fills the section and the path sketch fills the guide
                    // curve.
                    NxFeatureHelpers.FillSection(work, builder.Section, profile);
                    NxFeatureHelpers.FillSection(work, builder.Guide, path);
                    // The profile origin, not the path origin, is the boolean reference point.
                    NxFeatureHelpers.ApplyBoolean(work, builder.BooleanOperation, args?["operation"]?.Value<string>(), profile.Origin);
                    feature = builder.CommitFeature();
                }
                finally
                {
                    builder.Destroy();
                }

                return Created(feature, "Sweep");
            });
        }

        public OperationResult CreateLoft(JObject args)
        {
            return Run("CreateLoft", work =>
            {
                JArray sectionNames = args?["section_sketch_names"] as JArray;
                // A loft needs at least two section names. A missing key, or a value that is not a
                // JSON array, fails the same way.
                if (sectionNames == null || sectionNames.Count < 2)
                {
                    return OperationResult.Error("'section_sketch_names' needs at least 2 sketch names.");
                }

                string operation = args?["operation"]?.Value<string>();
                // Any non-blank operation is refused before any sketch is resolved, because this
                // loft always makes a new body.
                if (!string.IsNullOrWhiteSpace(operation))
                {
                    return OperationResult.Error("A loft cannot '" + operation + "' on NX: through-curves always creates a new body. Loft first, then cut with a separate operation.");
                }

                JArray rails = args?["rail_sketch_names"] as JArray;
                if (rails != null && rails.Count > 0)
                {
                    return OperationResult.Error("'rail_sketch_names' is not supported on NX: guide rails need Through Curve Mesh, which this operation does not use.");
                }

                bool ruled = args?["ruled"]?.Value<bool>() ?? false;
                // A ruled surface joins exactly one pair, so 'ruled' with three or more sections
                // is rejected rather than silently using only the first two.
                if (ruled && sectionNames.Count != 2)
                {
                    return OperationResult.Error(string.Format("'ruled' spans one pair of sections on NX and {0} were given. ", sectionNames.Count)
                        + "Drop 'ruled' to blend smoothly through them all, or loft two at a time.");
                }

                // Sections are built in the order the names are listed, and that order sets the
                // loft order. On the first unknown name the error result makes Run roll back the
                // sections already created.
                List<Section> sections = new List<Section>();
                foreach (JToken token in sectionNames)
                {
                    string name = token.Value<string>();
                    Sketch sketch = NxSketchHelpers.Resolve(work, name);
                    if (sketch == null) { return OperationResult.Error("No sketch named '" + name + "'."); }
                    sections.Add(NxFeatureHelpers.SectionOf(work, sketch));
                }

                // Ruled takes sections[0] and sections[1] only. ThroughCurves uses the whole list.
                return Created(ruled ? Ruled(work, sections) : ThroughCurves(work, sections), "Loft");
            });
        }

        public OperationResult CreateShell(JObject args)
        {
            return Run("CreateShell", work =>
            {
                // Only the first solid body that SolidBodies returns is shelled, even when the
                // part holds several.
                Body[] bodies = NxFeatureHelpers.SolidBodies(work);
                if (bodies.Length == 0) { return OperationResult.Error("The part has no solid body to shell."); }

                double scale = NxSketchHelpers.MmToPart(work);
                string error;
                // Null means a selector or index was bad. An empty array is valid and means no
                // face is removed.
                Face[] faces = FacesToRemove(bodies[0], args, out error);
                if (faces == null) { return OperationResult.Error(error); }

                Feature feature;
                ShellBuilder builder = work.Features.CreateShellBuilder(null);
                try
                {
                    builder.Tolerance = NxFeatureHelpers.DistanceTolerance(work);
                    builder.Body = bodies[0];
                    // The thickness expression is checked before use, so a missing one aborts with
                    // a clear message instead of a null dereference.
                    if (builder.DefaultThickness == null)
                    {
                        throw new InvalidOperationException("NX gave the shell builder no thickness expression.");
                    }
                    // thickness_mm is converted to part units. If it is missing, Required throws
                    // here, after the builder exists, and finally destroys the builder.
                    builder.DefaultThickness.RightHandSide = NxFeatureHelpers.Millimetres(Required(args, "thickness_mm"), scale);
                    // A removed-faces collector is built only when at least one face was picked.
                    // Otherwise the builder's own default is left in place.
                    if (faces.Length != 0)
                    {
                        ScCollector collector = work.ScCollectors.CreateCollector();
                        collector.ReplaceRules(new SelectionIntentRule[] { work.ScRuleFactory.CreateRuleFaceDumb(faces) }, false);
                        builder.RemovedFacesCollector = collector;
                    }
                    feature = builder.CommitFeature();
                }
                finally
                {
                    builder.Destroy();
                }

                return Created(feature, "Shell");
            });
        }

        public OperationResult CreateHole(JObject args)
        {
            return Run("CreateHole", work =>
            {
                Sketch sketch = NxSketchHelpers.Resolve(work, args?["sketch_name"]?.Value<string>());
                if (sketch == null) { return OperationResult.Error(SketchNotFound(work, args)); }

                // hole_type defaults to 'simple' and is normalised. Every other value is refused
                // before any geometry is touched.
                string holeType = (args?["hole_type"]?.Value<string>() ?? "simple").Trim().ToLowerInvariant();
                if (holeType != "simple")
                {
                    return OperationResult.Error("hole_type '" + holeType + "' is not supported by the NX add-in yet; only 'simple' is.");
                }

                string error;
                // Picks the sketch point by 1-based point_index, which defaults to the first
                // point.
                Point point = HolePoint(work, sketch, args, out error);
                if (point == null) { return OperationResult.Error(error); }

                double scale = NxSketchHelpers.MmToPart(work);
                Feature feature;
                HolePackageBuilder builder = work.Features.CreateHolePackageBuilder(null);
                try
                {
                    builder.Tolerance = NxFeatureHelpers.DistanceTolerance(work);
                    builder.TypeOfHole = HolePackageBuilder.TypesOfHole.GeneralHole;
                    builder.SizeOfHole = HolePackageBuilder.SizesOfHole.General;
                    // Diameter and depth are millimetre inputs converted to part units. The depth
                    // limit is a fixed value rather than through-all.
                    builder.GeneralSimpleHoleDiameter.RightHandSide = NxFeatureHelpers.Millimetres(Required(args, "diameter_mm"), scale);
                    builder.HoleDepthLimitOption = HolePackageBuilder.HoleDepthLimitOptions.Value;
                    builder.GeneralSimpleHoleDepth.RightHandSide = NxFeatureHelpers.Millimetres(Required(args, "depth_mm"), scale);
                    bool flat = string.Equals(args?["drill_point"]?.Value<string>(), "flat", StringComparison.OrdinalIgnoreCase);
                    // Tip angle is 118 degrees unless drill_point is 'flat', in which case it is
                    // 0. Any other drill_point value also gives 118.
                    builder.GeneralTipAngle.RightHandSide = flat ? "0" : "118";
                    NxFeatureHelpers.ApplyTolerances(work, builder.HolePosition);
                    // The single sketch point is added as the hole position through a curve rule
                    // built from that point.
                    builder.HolePosition.AddToSection(
                        new SelectionIntentRule[] { work.ScRuleFactory.CreateRuleCurveDumbFromPoints(new Point[] { point }) },
                        point, null, null, new Point3d(0.0, 0.0, 0.0), Section.Mode.Create, false);
                    // The hole cuts the solid nearest to the point. When none is found, the
                    // exception carries a description of the part's bodies for diagnosis.
                    Body target = NxFeatureHelpers.NearestSolid(work, point.Coordinates)
                        ?? throw new InvalidOperationException("No solid body could be resolved for the hole: the part has " + NxFeatureHelpers.DescribeBodies(work) + ".");
                    // The boolean is always Subtract against that one body, so the hole removes
                    // material only from it.
                    builder.BooleanOperation.Type = NXOpen.GeometricUtilities.BooleanOperation.BooleanType.Subtract;
                    builder.BooleanOperation.SetTargetBodies(new Body[] { target });
                    feature = builder.CommitFeature();
                }
                finally
                {
                    builder.Destroy();
                }

                return Created(feature, "Hole");
            });
        }

        public OperationResult CreateThread(JObject args)
        {
            return Run("CreateThread", work =>
            {
                // The thread goes on the first cylindrical face that the named feature reports.
                Feature target = NxFeatureHelpers.Find(work, args?["feature_name"]?.Value<string>());
                if (target == null) { return OperationResult.Error(FeatureNotFound(work, args)); }

                Face face = FirstCylindricalFace(target);
                if (face == null)
                {
                    return OperationResult.Error("Feature '" + NxFeatureHelpers.DisplayName(target) + "' has no cylindrical face to thread.");
                }

                string designation = args?["thread_designation"]?.Value<string>();
                // The designation is passed unchanged as the symbolic thread size, so it must
                // match a size NX recognises.
                if (string.IsNullOrWhiteSpace(designation))
                {
                    return OperationResult.Error("'thread_designation' argument is required.");
                }

                Feature feature;
                ThreadBuilder builder = work.Features.CreateThreadBuilder(null);
                try
                {
                    builder.ThreadType = ThreadBuilder.Type.Symbolic;
                    builder.ThreadSize = designation;
                    // full_depth defaults to true, so length_mm is required only when it is
                    // explicitly false.
                    bool fullDepth = args?["full_depth"]?.Value<bool>() ?? true;
                    builder.ThreadLimit = fullDepth ? ThreadBuilder.LimitOption.Full : ThreadBuilder.LimitOption.Length;
                    if (!fullDepth)
                    {
                        builder.ThreadLength.RightHandSide = NxFeatureHelpers.Millimetres(Required(args, "length_mm"), NxSketchHelpers.MmToPart(work));
                    }
                    // IsInternalThread is read after the face is assigned. When is_internal is
                    // given and disagrees with it, the operation aborts instead of forcing the
                    // other kind.
                    builder.CylindricalFace.Value = face;
                    bool? isInternal = args?["is_internal"]?.Value<bool>();
                    if (isInternal.HasValue && builder.IsInternalThread != isInternal.Value)
                    {
                        throw new InvalidOperationException("The cylindrical face of '" + NxFeatureHelpers.DisplayName(target) + "' threads as "
                            + (builder.IsInternalThread ? "internal" : "external") + ", but 'is_internal' asked for "
                            + (isInternal.Value ? "internal" : "external") + ".");
                    }
                    feature = builder.CommitFeature();
                }
                finally
                {
                    builder.Destroy();
                }

                return Created(feature, "Thread");
            });
        }

        public OperationResult DeleteFeature(JObject args)
        {
            return Run("DeleteFeature", work =>
            {
                Feature feature = NxFeatureHelpers.Find(work, args?["feature_name"]?.Value<string>());
                if (feature == null) { return OperationResult.Error(FeatureNotFound(work, args)); }

                string name = NxFeatureHelpers.DisplayName(feature);
                // The feature is queued for deletion, and DoUpdate applies the queue under an
                // extra visible mark nested inside Run's mark.
                _session.UpdateManager.AddToDeleteList(feature);
                int errors = _session.UpdateManager.DoUpdate(_session.SetUndoMark(NXOpen.Session.MarkVisibility.Visible, "Brarevel: delete " + name));
                // A positive error count returns an error, and Run then undoes back to its own
                // outer mark, restoring the feature.
                if (errors > 0)
                {
                    return OperationResult.Error(string.Format("NX reported {0} update error(s) deleting '{1}'.", errors, name));
                }

                return OperationResult.Ok("Deleted feature '" + name + "'.", null);
            });
        }

        public OperationResult ListFeatures(JObject args)
        {
            return Run("ListFeatures", work =>
            {
                List<object> payloads = new List<object>();
                // Every feature in the part is listed in the order NX returns them. An empty part
                // yields "0 feature(s)." and an empty array. Run still sets an undo mark here even
                // though nothing changes.
                foreach (Feature feature in work.Features.ToArray())
                {
                    payloads.Add(NxFeatureHelpers.Payload(feature));
                }

                return OperationResult.Ok(string.Format("{0} feature(s).", payloads.Count), JToken.FromObject(payloads));
            });
        }

        /// <summary>
        /// Suppress and unsuppress share SetSuppressed, which differs only by the flag and the
        /// undo-mark label.
        /// </summary>
        public OperationResult SuppressFeature(JObject args)
        {
            return SetSuppressed(args, "SuppressFeature", true);
        }

        public OperationResult UnsuppressFeature(JObject args)
        {
            return SetSuppressed(args, "UnsuppressFeature", false);
        }

        public OperationResult TransformRotate(JObject args)
        {
            return Run("TransformRotate", work =>
            {
                // Both vectors must be JSON arrays of at least three numbers. Vector ignores any
                // extra elements.
                double[] start = Vector(args, "axis_start");
                double[] direction = Vector(args, "axis_direction");
                if (start == null || direction == null)
                {
                    return OperationResult.Error("'axis_start' and 'axis_direction' are both required as [x, y, z].");
                }

                double scale = NxSketchHelpers.MmToPart(work);
                string error;
                // Rotates the first solid body of feature_name, or the part's first solid body
                // when no name is given.
                Body body = RotateTarget(work, args, out error);
                if (body == null) { return OperationResult.Error(error); }

                Feature feature;
                MoveBodyBuilder builder = work.Features.CreateMoveBodyBuilder(null);
                try
                {
                    builder.BodyToMove.ReplaceRules(new SelectionIntentRule[] { work.ScRuleFactory.CreateRuleBodyDumb(new Body[] { body }) }, false);
                    builder.Motion.Option = ModlMotion.Options.Angle;
                    // Only the axis start point is scaled to part units. The direction needs no
                    // scaling because only its orientation matters.
                    builder.Motion.AngularAxis = NxFeatureHelpers.SmartAxis(work,
                        new Point3d(start[0] * scale, start[1] * scale, start[2] * scale),
                        new Vector3d(direction[0], direction[1], direction[2]));
                    // angle_deg is written unscaled in degrees and is required.
                    builder.Motion.Angle.RightHandSide = Required(args, "angle_deg").ToString(CultureInfo.InvariantCulture);
                    feature = builder.CommitFeature();
                }
                finally
                {
                    builder.Destroy();
                }

                return Created(feature, "Rotate");
            });
        }

        public OperationResult RebuildDocument(JObject args)
        {
            return Run("RebuildDocument", work =>
            {
                // Forces a full model update under its own mark. Any reported error makes Run roll
                // back to the mark set before the update.
                int errors = _session.UpdateManager.DoUpdate(_session.SetUndoMark(NXOpen.Session.MarkVisibility.Visible, "Brarevel: rebuild"));
                if (errors > 0)
                {
                    return OperationResult.Error(string.Format("NX rebuilt the model with {0} update error(s); the feature tree has failures to resolve.", errors));
                }

                return OperationResult.Ok("Model rebuilt with no update errors.", null);
            });
        }

        /// <summary>
        /// Lofts through every section in list order and asks for a solid body.
        /// </summary>
        private static Feature ThroughCurves(Part work, List<Section> sections)
        {
            ThroughCurvesBuilder builder = work.Features.CreateThroughCurvesBuilder(null);
            try
            {
                builder.SectionsList.SetContents(sections.ToArray());
                builder.BodyPreference = ThroughCurvesBuilder.BodyPreferenceTypes.Solid;
                return builder.CommitFeature();
            }
            finally
            {
                builder.Destroy();
            }
        }

        /// <summary>
        /// The caller guarantees exactly two sections, so indexes 0 and 1 are always present.
        /// </summary>
        private static Feature Ruled(Part work, List<Section> sections)
        {
            RuledBuilder builder = work.Features.CreateRuledBuilder(null);
            try
            {
                builder.FirstSection = sections[0];
                builder.SecondSection = sections[1];
                builder.BodyPreference.BodyType = FeatureOptions.BodyStyle.Solid;
                return builder.CommitFeature();
            }
            finally
            {
                builder.Destroy();
            }
        }

        /// <summary>
        /// startMm and endMm are signed millimetre offsets along the sketch direction, converted to
        /// part units here. 'reversed' flips that direction itself.
        /// </summary>
        private Feature Extrude(Part work, Sketch sketch, double startMm, double endMm, bool reversed, bool bothSides,
            string extent, double taper, double taper2, string operation)
        {
            double scale = NxSketchHelpers.MmToPart(work);
            ExtrudeBuilder builder = work.Features.CreateExtrudeBuilder(null);
            try
            {
                builder.Section = NxFeatureHelpers.SectionOf(work, sketch);
                // The extrude direction is derived from the sketch, with Sense.Reverse used for
                // negative distances.
                builder.Direction = work.Directions.CreateDirection(sketch, reversed ? Sense.Reverse : Sense.Forward, SmartObject.UpdateOption.WithinModeling);
                builder.Limits.StartExtend.TrimType = Extend.ExtendType.Value;
                builder.Limits.StartExtend.Value.RightHandSide = NxFeatureHelpers.Millimetres(startMm, scale);

                // 'last' and 'through_all' both map to ThroughAll. Any extent not listed,
                // including 'blind', takes the default branch and uses endMm as a value.
                switch (extent)
                {
                    case "next":
                        builder.Limits.EndExtend.TrimType = Extend.ExtendType.UntilNext;
                        break;
                    case "last":
                    case "through_all":
                        builder.Limits.EndExtend.TrimType = Extend.ExtendType.ThroughAll;
                        break;
                    default:
                        builder.Limits.EndExtend.TrimType = Extend.ExtendType.Value;
                        builder.Limits.EndExtend.Value.RightHandSide = NxFeatureHelpers.Millimetres(endMm, scale);
                        break;
                }

                // The symmetric option makes NX apply the limits to both sides of the sketch
                // plane.
                builder.Limits.SymmetricOption = bothSides;
                // Draft is configured only when either angle exceeds 1e-9 in magnitude. Otherwise
                // the builder's draft settings are left untouched.
                if (Math.Abs(taper) > 1e-9 || Math.Abs(taper2) > 1e-9)
                {
                    builder.Draft.DraftOption = SimpleDraft.SimpleDraftType.SimpleFromStart;
                    builder.Draft.FrontDraftAngle.RightHandSide = taper.ToString(CultureInfo.InvariantCulture);
                    builder.Draft.BackDraftAngle.RightHandSide = taper2.ToString(CultureInfo.InvariantCulture);
                }

                // This helper carries out the boolean for both extrude entry points, using the
                // sketch origin as the reference point.
                NxFeatureHelpers.ApplyBoolean(work, builder.BooleanOperation, operation, sketch.Origin);
                return builder.CommitFeature();
            }
            finally
            {
                builder.Destroy();
            }
        }

        /// <summary>
        /// After the request, the feature's suppression state is read back. A mismatch is returned
        /// as an error, so Run rolls back.
        /// </summary>
        private OperationResult SetSuppressed(JObject args, string operation, bool suppress)
        {
            return Run(operation, work =>
            {
                Feature feature = NxFeatureHelpers.Find(work, args?["feature_name"]?.Value<string>());
                if (feature == null) { return OperationResult.Error(FeatureNotFound(work, args)); }

                string name = NxFeatureHelpers.DisplayName(feature);
                if (suppress)
                {
                    work.Features.SuppressFeatures(new Feature[] { feature });
                }
                else
                {
                    work.Features.UnsuppressFeatures(new Feature[] { feature });
                }

                bool suppressed = NxFeatureHelpers.IsSuppressed(feature);
                if (suppressed != suppress)
                {
                    return OperationResult.Error("NX left feature '" + name + "' " + (suppressed ? "suppressed" : "unsuppressed") + " after the request.");
                }

                return OperationResult.Ok("Feature '" + name + "' is now " + (suppress ? "suppressed" : "unsuppressed") + ".",
                    JToken.FromObject(NxFeatureHelpers.Payload(feature)));
            });
        }

        /// <summary>
        /// Sources are tried in this order: axis_direction, then axis as X, Y or Z, then axis as
        /// "L:n". A given axis_start, scaled by 'scale', becomes the anchor in every case.
        /// </summary>
        private static double[] AxisDirection(JObject args, Sketch sketch, double scale, out double[] anchor, out string error)
        {
            error = null;
            anchor = null;

            double[] start = Vector(args, "axis_start");
            if (start != null)
            {
                // The anchor is in part units, while the returned direction is never scaled.
                anchor = new double[] { start[0] * scale, start[1] * scale, start[2] * scale };
            }

            double[] direction = Vector(args, "axis_direction");
            // An axis_direction that IsUsableDirection rejects does not fail here. It falls
            // through to the 'axis' argument instead.
            if (direction != null && NxSketchFrame.IsUsableDirection(direction))
            {
                // Without axis_start, a vector or a principal axis is anchored at the part origin
                // (0,0,0).
                anchor = anchor ?? new double[3];
                return direction;
            }

            string axis = (args?["axis"]?.Value<string>() ?? string.Empty).Trim();
            switch (axis.ToUpperInvariant())
            {
                case "X":
                    anchor = anchor ?? new double[3];
                    return new double[] { 1.0, 0.0, 0.0 };
                case "Y":
                    anchor = anchor ?? new double[3];
                    return new double[] { 0.0, 1.0, 0.0 };
                case "Z":
                    anchor = anchor ?? new double[3];
                    return new double[] { 0.0, 0.0, 1.0 };
            }

            if (axis.StartsWith("L:", StringComparison.OrdinalIgnoreCase))
            {
                // The line's coordinates are used as they are, without scaling. Without
                // axis_start, its start point is the anchor and end minus start is the direction.
                // For example, a line from (0,0,0) to (0,10,0) gives direction (0,10,0).
                Line line = NxSketchHelpers.ResolveEntity(sketch, axis, out error) as Line;
                if (line != null)
                {
                    anchor = anchor ?? new double[] { line.StartPoint.X, line.StartPoint.Y, line.StartPoint.Z };
                    return new double[]
                    {
                        line.EndPoint.X - line.StartPoint.X,
                        line.EndPoint.Y - line.StartPoint.Y,
                        line.EndPoint.Z - line.StartPoint.Z
                    };
                }

                // A message set by ResolveEntity is kept. The generic message is used only when it
                // gave none, such as when the entity is not a Line.
                error = error ?? "'" + axis + "' is not a line in sketch '" + sketch.Name + "'.";
                return null;
            }

            error = "A revolve needs 'axis_direction' as [dx, dy, dz], or 'axis' as X, Y, Z or \"L:n\".";
            return null;
        }

        /// <summary>
        /// Collects the faces to remove from 'face_selectors' first and then from 1-based
        /// 'face_indices'. Contains checks keep each face once, even when both lists name it. Any
        /// bad entry returns null with a message, and no input returns an empty array.
        /// </summary>
        private static Face[] FacesToRemove(Body body, JObject args, out string error)
        {
            error = null;
            Face[] all = body.GetFaces();
            List<Face> picked = new List<Face>();

            JArray selectors = args?["face_selectors"] as JArray;
            if (selectors != null && selectors.Count > 0)
            {
                // Centres are computed once for all faces and shared by every selector.
                double[][] centres = FaceCentres(all);
                foreach (JToken token in selectors)
                {
                    string text = token.Value<string>();
                    int axis;
                    bool positive;
                    if (!NxFaceSelector.TryParse(text, out axis, out positive))
                    {
                        error = "Face selector '" + text + "' is not recognised. Use a direction selector such as \">Z\" or \"<X\".";
                        return null;
                    }

                    // Pick returns a negative value when the selector matches no face.
                    int index = NxFaceSelector.Pick(centres, axis, positive);
                    if (index < 0)
                    {
                        error = "Face selector '" + text + "' matched no face on the body.";
                        return null;
                    }

                    if (!picked.Contains(all[index])) { picked.Add(all[index]); }
                }
            }

            JArray indices = args?["face_indices"] as JArray;
            if (indices == null || indices.Count == 0) { return picked.ToArray(); }

            foreach (JToken token in indices)
            {
                int index = token.Value<int>();
                // Indices are 1-based. For a body with 6 faces, 6 maps to all[5], while 0 and 7
                // are rejected.
                if (index < 1 || index > all.Length)
                {
                    error = string.Format("Face index {0} is out of range: the body has {1} face(s). ", index, all.Length)
                        + "Face order is whatever NX reports, so a direction selector such as \">Z\" in 'face_selectors' is the reliable way to name the top face.";
                    return null;
                }

                if (!picked.Contains(all[index - 1])) { picked.Add(all[index - 1]); }
            }

            return picked.ToArray();
        }

        /// <summary>
        /// Gives each face the centre of its axis-aligned bounding box, using the UF modelling API.
        /// The result array lines up with the input by index.
        /// </summary>
        private static double[][] FaceCentres(Face[] faces)
        {
            UFSession uf = UFSession.GetUFSession();
            double[][] centres = new double[faces.Length][];
            for (int i = 0; i < faces.Length; i++)
            {
                try
                {
                    double[] box = new double[6];
                    uf.Modl.AskBoundingBox(faces[i].Tag, box);
                    centres[i] = NxFaceSelector.CentreOf(box);
                }
                catch
                {
                    // If the bounding-box query throws for a face, that face gets a null entry and
                    // the rest of the faces are still processed.
                    centres[i] = null;
                }
            }

            return centres;
        }

        private static Point HolePoint(Part work, Sketch sketch, JObject args, out string error)
        {
            error = null;
            // point_index is 1-based and defaults to 1.
            int index = args?["point_index"]?.Value<int>() ?? 1;

            List<Point> points = new List<Point>();
            // Only Point objects count. They are indexed in the order GetAllGeometry returns them,
            // and other geometry is ignored.
            foreach (NXObject geometry in sketch.GetAllGeometry())
            {
                Point point = geometry as Point;
                if (point != null) { points.Add(point); }
            }

            if (points.Count == 0)
            {
                error = "Sketch '" + sketch.Name + "' has no points to place a hole on.";
                return null;
            }

            if (index < 1 || index > points.Count)
            {
                error = string.Format("point_index {0} is out of range: sketch '{1}' has {2} point(s).", index, sketch.Name, points.Count);
                return null;
            }

            return points[index - 1];
        }

        /// <summary>
        /// Returns the first cylindrical face in GetFaces order. An exception while reading the
        /// faces is swallowed and reported as null, the same as having no such face.
        /// </summary>
        private static Face FirstCylindricalFace(Feature feature)
        {
            try
            {
                foreach (Face face in feature.GetFaces())
                {
                    if (face.SolidFaceType == Face.FaceType.Cylindrical) { return face; }
                }
            }
            catch
            {
            }

            return null;
        }

        /// <summary>
        /// With a feature name, the first solid body owned by that feature is used. Without one,
        /// the part's first solid body is used. Null always comes with an error message.
        /// </summary>
        private static Body RotateTarget(Part work, JObject args, out string error)
        {
            error = null;
            string name = args?["feature_name"]?.Value<string>();

            if (!string.IsNullOrWhiteSpace(name))
            {
                Feature feature = NxFeatureHelpers.Find(work, name);
                if (feature == null)
                {
                    error = "No feature named '" + name + "'. Features: " + NxFeatureHelpers.KnownFeatureNames(work) + ".";
                    return null;
                }

                foreach (Body body in feature.GetBodies())
                {
                    if (body.IsSolidBody) { return body; }
                }

                error = "Feature '" + name + "' owns no solid body to rotate.";
                return null;
            }

            Body[] bodies = NxFeatureHelpers.SolidBodies(work);
            if (bodies.Length == 0)
            {
                error = "The part has no solid body to rotate.";
                return null;
            }

            return bodies[0];
        }

        /// <summary>
        /// A null feature becomes an error that names the operation's label. A created feature is
        /// logged and returned with its payload.
        /// </summary>
        private OperationResult Created(Feature feature, string label)
        {
            if (feature == null)
            {
                return OperationResult.Error("NX created no " + label.ToLowerInvariant() + " feature.");
            }

            string name = NxFeatureHelpers.DisplayName(feature);
            string message = label + " '" + name + "' created.";
            LogFileWriter.Write("[Brarevel MCP] " + message);
            return OperationResult.Ok(message, JToken.FromObject(NxFeatureHelpers.Payload(feature)));
        }

        /// <summary>
        /// Builds the not-found message with every sketch name in the part, or 'none' when there
        /// are no sketches. It always echoes 'sketch_name', so it suits only operations that read
        /// that key.
        /// </summary>
        private static string SketchNotFound(Part work, JObject args)
        {
            List<string> names = new List<string>();
            foreach (Sketch sketch in work.Sketches.ToArray())
            {
                names.Add("'" + sketch.Name + "'");
            }

            string known = names.Count == 0 ? "none" : string.Join(", ", names.ToArray());
            return "No sketch named '" + args?["sketch_name"]?.Value<string>() + "'. Sketches: " + known + ".";
        }

        private static string FeatureNotFound(Part work, JObject args)
        {
            return "No feature named '" + args?["feature_name"]?.Value<string>() + "'. Features: "
                + NxFeatureHelpers.KnownFeatureNames(work) + ".";
        }

        /// <summary>
        /// Throws when the key is missing or set to JSON null. Run turns this into an error result
        /// and rolls back. A token that cannot convert to double also throws from Value.
        /// </summary>
        private static double Required(JObject args, string name)
        {
            JToken token = args?[name];
            if (token == null || token.Type == JTokenType.Null)
            {
                throw new ArgumentException("'" + name + "' argument is required.");
            }

            return token.Value<double>();
        }

        /// <summary>
        /// A missing key or JSON null gives the fallback, so Optional(args, "angle_deg", 360.0)
        /// yields 360 when no angle is sent.
        /// </summary>
        private static double Optional(JObject args, string name, double fallback)
        {
            JToken token = args?[name];
            if (token != null && token.Type != JTokenType.Null)
            {
                return token.Value<double>();
            }

            return fallback;
        }

        /// <summary>
        /// Returns null when the key is missing, is not an array, or has fewer than three items.
        /// Only the first three items are read.
        /// </summary>
        private static double[] Vector(JObject args, string name)
        {
            JArray array = args?[name] as JArray;
            if (array == null || array.Count < 3) { return null; }

            return new double[] { array[0].Value<double>(), array[1].Value<double>(), array[2].Value<double>() };
        }

        /// <summary>
        /// An exception while reading the work part is treated like having no work part, so Run
        /// reports that no part is open.
        /// </summary>
        private Part WorkPart()
        {
            try
            {
                return _session.Parts.Work;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Invoke runs the lambda on the UI thread and returns its result to the caller. The work
        /// part is read there, and the undo mark is set before any change. Both a failed result and
        /// a thrown exception roll back to that mark.
        /// </summary>
        private OperationResult Run(string operation, Func<Part, OperationResult> body)
        {
            return _ui.Invoke<OperationResult>(() =>
            {
                Part work = WorkPart();
                if (work == null) { return OperationResult.Error("No part is open in NX."); }

                string mark = "Brarevel: " + operation;
                NXOpen.Session.UndoMarkId undo = _session.SetUndoMark(NXOpen.Session.MarkVisibility.Visible, mark);
                try
                {
                    OperationResult result = body(work);
                    // A result that is not a success rolls back as well, so changes made before an
                    // expected failure (such as sections created for a loft) do not persist.
                    if (!result.Success) { Rollback(undo, mark); }
                    return result;
                }
                catch (Exception ex)
                {
                    Rollback(undo, mark);
                    // The full exception, with its stack, goes to the NX log. Only the message
                    // goes to the file log and back to the caller.
                    _session.LogFile.WriteLine(string.Format("[Brarevel MCP] {0} failed: {1}", operation, ex));
                    LogFileWriter.Write("[Brarevel MCP] " + operation + " error: " + ex.Message);
                    return OperationResult.Error(ex.Message);
                }
            });
        }

        /// <summary>
        /// A failed undo is only logged, so the caller still gets the operation's original error
        /// rather than the rollback failure.
        /// </summary>
        private void Rollback(NXOpen.Session.UndoMarkId undo, string mark)
        {
            try
            {
                _session.UndoToMark(undo, mark);
            }
            catch (Exception ex)
            {
                LogFileWriter.Write("[Brarevel MCP] rollback of '" + mark + "' failed: " + ex.Message);
            }
        }
    }
}
