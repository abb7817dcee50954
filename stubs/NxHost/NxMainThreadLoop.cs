// Stand-in for NX's main thread: the message loop that NX runs and add-ins post work to.
using System;
using System.Collections.Concurrent;
using System.Reflection;
using System.Threading;

namespace NxHost
{
    /// <summary>
    /// A synchronization context whose work runs on the thread that calls <see cref="Run"/>, as NX's main
    /// thread runs its message loop.
    /// </summary>
    public sealed class NxMainThreadLoop : SynchronizationContext
    {
        private readonly BlockingCollection<(SendOrPostCallback Callback, object State)> _queue =
            new BlockingCollection<(SendOrPostCallback, object)>();
        private Thread _thread;

        public override void Post(SendOrPostCallback d, object state)
        {
            _queue.Add((d, state));
        }

        public override void Send(SendOrPostCallback d, object state)
        {
            if (Thread.CurrentThread == _thread)
            {
                d(state);
                return;
            }
            Exception error = null;
            using (var done = new ManualResetEventSlim())
            {
                Post(s => { try { d(s); } catch (Exception ex) { error = ex; } finally { done.Set(); } }, state);
                done.Wait();
            }
            if (error != null)
            {
                throw new TargetInvocationException(error);
            }
        }

        /// <summary>Runs posted work on the calling thread until <see cref="Complete"/>.</summary>
        public void Run()
        {
            _thread = Thread.CurrentThread;
            SetSynchronizationContext(this);
            foreach (var item in _queue.GetConsumingEnumerable())
            {
                try
                {
                    item.Callback(item.State);
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine("[NX] unhandled exception on the main thread: " + ex);
                }
            }
        }

        public void Complete()
        {
            _queue.CompleteAdding();
        }
    }
}
