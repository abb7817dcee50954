using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json.Linq;
using CallaZo.Shared.Comms.Attributes;
using CallaZo.Shared.Comms.Models;
using CallaZo.Shared.Tools;

namespace CallaZo.Shared.Comms.Server
{
    /// <summary>
    /// The operations table of one CAD provider: maps each [OperationHandler] name declared on the Impl_I*
    /// interfaces of a registered object to that object's method.
    /// </summary>
    public sealed class CommandDispatcher
    {
        private readonly Dictionary<string, Func<JObject, OperationResult>> _operations =
            new Dictionary<string, Func<JObject, OperationResult>>(StringComparer.Ordinal);

        public CommandDispatcher(string provider)
        {
            Provider = provider;
        }

        public string Provider { get; }

        public IEnumerable<string> RegisteredOperations
        {
            get { lock (_operations) { return _operations.Keys.OrderBy(k => k, StringComparer.Ordinal).ToList(); } }
        }

        /// <summary>Registers every operation that the object's Impl_I* interfaces declare.</summary>
        public void RegisterImplementation(object implementation)
        {
            foreach (Type contract in implementation.GetType().GetInterfaces())
            {
                foreach (MethodInfo method in contract.GetMethods())
                {
                    var attribute = method.GetCustomAttribute<OperationHandlerAttribute>();
                    if (attribute == null)
                    {
                        continue;
                    }
                    var handler = (Func<JObject, OperationResult>)Delegate.CreateDelegate(
                        typeof(Func<JObject, OperationResult>), implementation, method);
                    lock (_operations)
                    {
                        _operations[attribute.OperationName] = handler;
                    }
                }
            }
            LogFileWriter.Write(string.Format("[Brarevel MCP] {0}: registered {1}", Provider, implementation.GetType().Name));
        }

        /// <summary>
        /// Runs the named operation. Returns false when no implementation is registered for it;
        /// an exception thrown by the operation reaches the caller.
        /// </summary>
        public bool TryDispatch(string operation, JObject args, out OperationResult result)
        {
            Func<JObject, OperationResult> handler;
            lock (_operations)
            {
                _operations.TryGetValue(operation ?? string.Empty, out handler);
            }
            result = handler?.Invoke(args ?? new JObject());
            return handler != null;
        }
    }
}
