/*
 * Exposes the NX work part's expressions through list, get and set operations. Each runs its NX
 * calls inside the dispatcher's Invoke and returns an OperationResult, and exceptions thrown
 * inside those calls become error results. List and get copy each expression's name and right-hand
 * side into JSON. Set validates its arguments and finds the target case-insensitively. It then
 * places a visible undo mark, edits the expression and regenerates the part under a second,
 * invisible mark, and reports the old text, the new text and a numeric value.
 */
using CallaZo.Shared.Comms.MCPOperations;
using CallaZo.Shared.Comms.Models;
using CallaZo.NX.APIConnector.Session;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NXOpen;
using NXOpen.Features;
using System;
using System.Linq;

namespace CallaZo.NX.APIConnector
{
    // Reads and edits the work part's expressions, NX's named parameters.
    public class NxParametersImpl : Impl_IParameters
    {
        private readonly NXOpen.Session _session;
        private readonly UIThreadDispatcher _ui;

        public NxParametersImpl()
        {
            // Session and dispatcher are read once here, so this instance keeps these references
            // even if NxAppContext later holds others.
            _session = NxAppContext.Session;
            _ui = NxAppContext.Dispatcher;
        }

        // Returns each expression verbatim and leaves any parsing to the caller.
        public OperationResult ListParameters(JObject args)
        {
            // All NX calls stay inside this lambda, and Invoke hands back whatever result the
            // lambda returns.
            return _ui.Invoke(() =>
            {
                try
                {
                    Part work = _session.Parts.Work;
                    if (work == null)
                        return OperationResult.Error("No work part is open in NX.");

                    JArray list = new JArray();
                    foreach (Expression e in work.Expressions)
                    {
                        list.Add(new JObject
                        {
                            ["name"] = e.Name,
                            ["expression"] = e.RightHandSide
                        });
                    }
                    // A part with no expressions is not an error: it yields "0 expression(s)." and
                    // an empty array.
                    return OperationResult.Ok(list.Count + " expression(s).", list);
                }
                catch (Exception ex) { return OperationResult.Error(ex.Message); }
            });
        }

        // Returns the raw input expression rather than its evaluated value.
        public OperationResult GetParameter(JObject args)
        {
            return _ui.Invoke(() =>
            {
                try
                {
                    // A missing name throws here, and the catch below turns that into an error
                    // result carrying "'name' is required.".
                    string name = (args["name"])?.ToString();
                    if (name == null) throw new ArgumentException("'name' is required.");

                    Part work = _session.Parts.Work;
                    if (work == null)
                        return OperationResult.Error("No work part is open in NX.");

                    foreach (Expression e in work.Expressions)
                    {
                        // The first case-insensitive match wins, so "length" finds "Length". The
                        // data carries NX's stored spelling, while the message echoes the caller's
                        // spelling.
                        if (string.Equals(e.Name, name, StringComparison.OrdinalIgnoreCase))
                        {
                            return OperationResult.Ok("'" + name + "' = " + e.RightHandSide,
                                new JObject {
                                    ["name"] = e.Name,
                                    ["expression"] = e.RightHandSide
                                });
                        }
                    }
                    return OperationResult.Error("Expression '" + name + "' not found.");
                }
                catch (Exception ex) { return OperationResult.Error(ex.Message); }
            });
        }

        // Writes a new `expression` to an existing parameter.
        public OperationResult SetParameter(JObject args) =>
            _ui.Invoke(() => SetOnMainThread(args));

        private OperationResult SetOnMainThread(JObject args)
        {
            try
            {
                // Resolved before the undo mark so a not-found leaves no empty undo entry.
                Part work = _session.Parts.Work;
                if (work == null)
                    return OperationResult.Error("No work part is open in NX.");

                // The null-conditional on args turns a missing argument object into a plain error.
                // Whitespace-only names and expressions are rejected the same way.
                string name = args?["name"]?.Value<string>();
                if (string.IsNullOrWhiteSpace(name))
                    return OperationResult.Error("'name' argument is required.");
                string expression = args?["expression"]?.Value<string>();
                if (string.IsNullOrWhiteSpace(expression))
                    return OperationResult.Error("'expression' argument is required.");

                Expression target = FindExpression(work, name);
                if (target == null)
                    return OperationResult.Error(
                        "No parameter named '" + name + "' in the work part. api_parameters_list reports the names this part actually has.");

                // The old text is captured before Edit overwrites it, for use in the message and
                // the result.
                string previous = target.RightHandSide;

                // The visible mark is placed only after every check has passed, so this label is
                // the step the user can undo.
                _session.SetUndoMark(NXOpen.Session.MarkVisibility.Visible, "Brarevel: set " + name);

                // Edit sets the value, DoUpdate regenerates everything that references it.
                work.Expressions.Edit(target, expression);
                // DoUpdate runs under its own invisible mark and returns the number of update
                // errors. Zero counts as success.
                int errors = _session.UpdateManager.DoUpdate(
                    _session.SetUndoMark(NXOpen.Session.MarkVisibility.Invisible, "Brarevel: update after " + name));

                // This branch does not roll back the edit. The new expression stays applied, and
                // the visible mark above is how it can be reverted.
                if (errors > 0)
                {
                    return OperationResult.Error(
                        "Set '" + name + "' to " + expression + ", but NX reported " + errors + " update error(s); " +
                        "the feature tree has failures the new value caused.");
                }

                string msg = "Set '" + name + "' to " + expression + " (was " + previous + ").";
                _session.LogFile.WriteLine("[Brarevel MCP] " + msg);
                // The expression text is read back from target after the update. The value is null
                // when the result is not numeric.
                return OperationResult.Ok(msg, JToken.FromObject(new
                {
                    name = name,
                    expression = target.RightHandSide,
                    previous = previous,
                    value = NumericValue(target)
                }));
            }
            catch (Exception ex)
            {
                // The log receives the whole exception, while the caller gets only its message.
                _session.LogFile.WriteLine("[Brarevel MCP] set parameter failed: " + ex);
                return OperationResult.Error(ex.Message);
            }
        }

        // Null when NX refuses to evaluate the expression as a number.
        private static double? NumericValue(Expression expression)
        {
            // Reading Value throws when the expression cannot be evaluated as a number. Any such
            // exception is swallowed here.
            try { return expression.Value; }
            catch { return null; }
        }

        // Case-insensitive on purpose, so a caller need not guess the casing the part was authored in.
        private static Expression FindExpression(Part work, string name)
        {
            // The loop walks an array copy of the collection and returns null when no name
            // matches.
            foreach (Expression e in work.Expressions.ToArray())
            {
                if (string.Equals(e.Name, name, StringComparison.OrdinalIgnoreCase))
                    return e;
            }
            return null;
        }
    }
}
