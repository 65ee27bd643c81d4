// Stand-in for Windows.UI.Core: the dispatcher is the UI thread's queue, with its own
// SynchronizationContext so that await comes back to it; each key that Application.Start reads is
// raised as AcceleratorKeyActivated (KeyUp).
using System;
using System.Collections.Concurrent;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.System;

namespace Windows.System
{
    /// <summary>
    /// Only the keys F1 to F10 exist here, with the real enum's values; the real VirtualKey names
    /// every key.
    /// </summary>
    public enum VirtualKey { F1 = 112, F2 = 113, F3 = 114, F4 = 115, F5 = 116, F6 = 117, F7 = 118, F8 = 119, F9 = 120, F10 = 121 }
}

namespace Windows.UI.Core
{
    public enum CoreDispatcherPriority { Idle = -2, Low = -1, Normal = 0, High = 1 }
    public enum CoreAcceleratorKeyEventType { KeyDown = 0, KeyUp = 1, Character = 2, DeadCharacter = 3, SystemKeyDown = 4, SystemKeyUp = 5, SystemCharacter = 6, SystemDeadCharacter = 7, UnicodeCharacter = 8 }
    public delegate void DispatchedHandler();

    public sealed class AcceleratorKeyEventArgs
    {
        internal AcceleratorKeyEventArgs(CoreAcceleratorKeyEventType eventType, VirtualKey virtualKey)
        {
            EventType = eventType;
            VirtualKey = virtualKey;
        }

        public CoreAcceleratorKeyEventType EventType { get; }
        public VirtualKey VirtualKey { get; }
        public bool Handled { get; set; }
    }

    public sealed class CoreDispatcher : SynchronizationContext
    {
        /// <summary>The one UI thread's dispatcher.</summary>
        internal static CoreDispatcher Main { get; } = new CoreDispatcher();

        readonly BlockingCollection<Action> queue = new BlockingCollection<Action>();

        public event TypedEventHandler<CoreDispatcher, AcceleratorKeyEventArgs> AcceleratorKeyActivated;

        public override void Post(SendOrPostCallback d, object state) => queue.Add(() => d(state));

        /// <summary>
        /// The priority is ignored: every callback joins the one queue in posting order, whereas
        /// the real dispatcher runs higher-priority work first.
        /// </summary>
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

        internal void KeyUp(VirtualKey key) => AcceleratorKeyActivated?.Invoke(this, new AcceleratorKeyEventArgs(CoreAcceleratorKeyEventType.KeyUp, key));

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
