/*
 * Checks NxAppContext's dispatcher. Invoke runs work on a thread other than the test's, returns
 * its value and rethrows its exception to the caller, and work queued from the owner thread waits
 * until the current work ends.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using CallaZo.NX.APIConnector.Session;
using Xunit;

namespace CallaZo.Tests.Nx
{
    [Collection("NX")]
    public class NxAppContextTests
    {
        [Fact]
        public void Work_runs_on_NX_main_thread_and_queued_work_never_runs_inline()
        {
            UIThreadDispatcher dispatcher = NxAppContext.Dispatcher;

            Assert.False(dispatcher.IsOnOwnerThread);
            int mainThread = dispatcher.Invoke(() => Thread.CurrentThread.ManagedThreadId);
            Assert.NotEqual(Thread.CurrentThread.ManagedThreadId, mainThread);
            Assert.Throws<InvalidOperationException>(() => dispatcher.Invoke(() => throw new InvalidOperationException("no part")));

            var order = new List<string>();
            dispatcher.Invoke(() =>
            {
                // Both queueing calls are made from the owner thread, yet neither runs before
                // "caller" is added.
                dispatcher.BeginInvoke(() => order.Add("queued"));
                dispatcher.InvokeAsync(() => order.Add("queued async"));
                order.Add("caller");
            });
            // A no-op queued after the other two finishes last, so waiting on it means both have
            // run.
            dispatcher.InvokeAsync(() => { }).Wait();
            Assert.Equal(new[] { "caller", "queued", "queued async" }, order);
        }
    }
}
