// Stand-in for Windows.UI.Core: the dispatcher is the UI thread's queue, with its own
// SynchronizationContext so that await comes back to it.
using System;
using System.Collections.Concurrent;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading;
using System.Threading.Tasks;
using Windows.Foundation;

namespace Windows.UI.Core
{
    public enum CoreDispatcherPriority { Idle = -2, Low = -1, Normal = 0, High = 1 }
    public delegate void DispatchedHandler();

    public sealed class CoreDispatcher : SynchronizationContext
    {
        readonly BlockingCollection<Action> queue = new BlockingCollection<Action>();

        public override void Post(SendOrPostCallback d, object state) => queue.Add(() => d(state));

        public IAsyncAction RunAsync(CoreDispatcherPriority priority, DispatchedHandler agileCallback)
        {
            var done = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            Post(_ =>
            {
                try { agileCallback(); done.SetResult(); }
                catch (Exception e) { done.SetException(e); }
            }, null);
            return AsyncInfo.Run(_ => done.Task);
        }

        /// <summary>Runs the queue on the calling thread, which becomes the UI thread, until Stop.</summary>
        internal void Run()
        {
            SetSynchronizationContext(this);
            foreach (var work in queue.GetConsumingEnumerable())
                work();
        }

        internal void Stop() => queue.Add(() => queue.CompleteAdding());
    }
}
