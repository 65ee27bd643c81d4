// Stand-in for the Windows Runtime's async types (Windows.Foundation) and the .NET helpers that join
// them to tasks. Each operation runs its task on the thread pool, so none resumes on the UI thread.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading;
using System.Threading.Tasks;
using Windows.Foundation;

namespace Windows.Foundation
{
    public enum AsyncStatus { Started = 0, Completed = 1, Canceled = 2, Error = 3 }
    public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);

    public interface IAsyncInfo
    {
        AsyncStatus Status { get; }
        void Cancel();
    }
    /// <summary>
    /// These interfaces carry none of the real ones' members, such as GetResults or Completed, so
    /// results reach callers only through the AsTask and GetAwaiter extensions.
    /// </summary>
    public interface IAsyncAction : IAsyncInfo { }
    public interface IAsyncOperation<TResult> : IAsyncInfo { }
    public interface IAsyncOperationWithProgress<TResult, TProgress> : IAsyncInfo { }
}

namespace System.Runtime.InteropServices.WindowsRuntime
{
    public static class AsyncInfo
    {
        public static IAsyncAction Run(Func<CancellationToken, Task> taskProvider) =>
            new AsyncOperation<bool, bool>(async (ct, _) => { await taskProvider(ct); return true; });
        public static IAsyncOperation<TResult> Run<TResult>(Func<CancellationToken, Task<TResult>> taskProvider) =>
            new AsyncOperation<TResult, bool>((ct, _) => taskProvider(ct));
        public static IAsyncOperationWithProgress<TResult, TProgress> Run<TResult, TProgress>(Func<CancellationToken, IProgress<TProgress>, Task<TResult>> taskProvider) =>
            new AsyncOperation<TResult, TProgress>(taskProvider);

        /// <summary>Stand-ins' own shortcuts: an operation that does its work on the thread pool.</summary>
        internal static IAsyncOperation<TResult> From<TResult>(Func<TResult> work) => Run(_ => Task.FromResult(work()));
        internal static IAsyncAction From(Action work) => Run(_ => { work(); return Task.CompletedTask; });
    }

    /// <summary>One task behind every kind of operation; reports made before AsTask hands a progress on are kept for it.</summary>
    internal sealed class AsyncOperation<TResult, TProgress> : IAsyncAction, IAsyncOperation<TResult>, IAsyncOperationWithProgress<TResult, TProgress>, IProgress<TProgress>
    {
        readonly CancellationTokenSource cts = new CancellationTokenSource();
        readonly List<TProgress> early = new List<TProgress>();
        IProgress<TProgress> progress;
        internal Task<TResult> Task { get; }

        public AsyncOperation(Func<CancellationToken, IProgress<TProgress>, Task<TResult>> run)
        {
            // The provider starts on the thread pool, whereas the .NET AsyncInfo.Run calls it at
            // once on the calling thread.
            Task = System.Threading.Tasks.Task.Run(() => run(cts.Token, this)).WaitAsync(cts.Token);
        }

        public AsyncStatus Status => Task.Status switch
        {
            TaskStatus.RanToCompletion => AsyncStatus.Completed,
            TaskStatus.Canceled => AsyncStatus.Canceled,
            TaskStatus.Faulted => AsyncStatus.Error,
            _ => AsyncStatus.Started,
        };

        public void Cancel() => cts.Cancel();

        public void Report(TProgress value)
        {
            lock (early)
                if (progress == null) { early.Add(value); return; }
            progress.Report(value);
        }

        internal Task<TResult> AsTask(CancellationToken token, IProgress<TProgress> to)
        {
            token.Register(Cancel);
            if (to != null)
                lock (early)
                {
                    progress = to;
                    early.ForEach(to.Report);
                }
            return Task;
        }
    }
}

namespace System
{
    public static class WindowsRuntimeSystemExtensions
    {
        /// <summary>
        /// Only operations made by this AsyncInfo with these exact type arguments pass the cast.
        /// Any other, such as one built with a progress type other than bool, throws
        /// InvalidCastException, whereas the real AsTask accepts any implementation.
        /// </summary>
        static AsyncOperation<TResult, TProgress> Of<TResult, TProgress>(IAsyncInfo info) => (AsyncOperation<TResult, TProgress>)info;

        public static Task AsTask(this IAsyncAction source) => source.AsTask(CancellationToken.None);
        public static Task AsTask(this IAsyncAction source, CancellationToken cancellationToken) => Of<bool, bool>(source).AsTask(cancellationToken, null);
        public static TaskAwaiter GetAwaiter(this IAsyncAction source) => source.AsTask().GetAwaiter();

        public static Task<TResult> AsTask<TResult>(this IAsyncOperation<TResult> source) => source.AsTask(CancellationToken.None);
        public static Task<TResult> AsTask<TResult>(this IAsyncOperation<TResult> source, CancellationToken cancellationToken) => Of<TResult, bool>(source).AsTask(cancellationToken, null);
        public static TaskAwaiter<TResult> GetAwaiter<TResult>(this IAsyncOperation<TResult> source) => source.AsTask().GetAwaiter();

        public static Task<TResult> AsTask<TResult, TProgress>(this IAsyncOperationWithProgress<TResult, TProgress> source, IProgress<TProgress> progress) =>
            source.AsTask(CancellationToken.None, progress);
        public static Task<TResult> AsTask<TResult, TProgress>(this IAsyncOperationWithProgress<TResult, TProgress> source, CancellationToken cancellationToken, IProgress<TProgress> progress) =>
            Of<TResult, TProgress>(source).AsTask(cancellationToken, progress);
        public static TaskAwaiter<TResult> GetAwaiter<TResult, TProgress>(this IAsyncOperationWithProgress<TResult, TProgress> source) =>
            source.AsTask(CancellationToken.None, null).GetAwaiter();
    }
}
