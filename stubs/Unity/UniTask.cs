// Stand-in for UniTask (Cysharp.Threading.Tasks): UniTask and UniTask<T> wrap a Task; the main
// thread is the player loop's, taken when the scene's LifetimeScope wakes.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Cysharp.Threading.Tasks
{
    [AsyncMethodBuilder(typeof(UniTaskMethodBuilder))]
    public readonly struct UniTask
    {
        private readonly Task? _task;

        internal UniTask(Task task)
        {
            _task = task;
        }

        internal Task Task => _task ?? Task.CompletedTask;

        public TaskAwaiter GetAwaiter() => Task.GetAwaiter();

        /// <summary>
        /// Runs the action and leaves it running, as Forget does.
        /// </summary>
        public static void Void(Func<UniTask> asyncAction) => asyncAction().Forget();

        /// <summary>
        /// Goes on at once on the main thread, else on the main thread's next frame.
        /// </summary>
        public static MainThreadAwaitable SwitchToMainThread() => default;

        public readonly struct MainThreadAwaitable : INotifyCompletion
        {
            public MainThreadAwaitable GetAwaiter() => this;

            public bool IsCompleted => PlayerLoop.IsMainThread;

            public void GetResult()
            {
            }

            public void OnCompleted(Action continuation) => PlayerLoop.Post(continuation);
        }
    }

    public readonly struct UniTask<T>
    {
        internal UniTask(Task<T> task)
        {
            Task = task;
        }

        internal Task<T> Task { get; }

        public TaskAwaiter<T> GetAwaiter() => Task.GetAwaiter();
    }

    public struct UniTaskMethodBuilder
    {
        private AsyncTaskMethodBuilder _builder;

        public static UniTaskMethodBuilder Create() => new() { _builder = AsyncTaskMethodBuilder.Create() };

        public UniTask Task => new(_builder.Task);

        public void Start<TStateMachine>(ref TStateMachine stateMachine) where TStateMachine : IAsyncStateMachine
            => _builder.Start(ref stateMachine);

        public void SetStateMachine(IAsyncStateMachine stateMachine) => _builder.SetStateMachine(stateMachine);

        public void SetResult() => _builder.SetResult();

        public void SetException(Exception exception) => _builder.SetException(exception);

        public void AwaitOnCompleted<TAwaiter, TStateMachine>(ref TAwaiter awaiter, ref TStateMachine stateMachine)
            where TAwaiter : INotifyCompletion where TStateMachine : IAsyncStateMachine
            => _builder.AwaitOnCompleted(ref awaiter, ref stateMachine);

        public void AwaitUnsafeOnCompleted<TAwaiter, TStateMachine>(ref TAwaiter awaiter, ref TStateMachine stateMachine)
            where TAwaiter : ICriticalNotifyCompletion where TStateMachine : IAsyncStateMachine
            => _builder.AwaitUnsafeOnCompleted(ref awaiter, ref stateMachine);
    }

    public static class UniTaskExtensions
    {
        public static UniTask AsUniTask(this Task task) => new(task);

        public static UniTask<T> AsUniTask<T>(this Task<T> task) => new(task);

        /// <summary>
        /// Ends with OperationCanceledException once the token is cancelled, even while the task runs on.
        /// </summary>
        public static UniTask AttachExternalCancellation(this UniTask task, CancellationToken cancellationToken)
            => new(task.Task.WaitAsync(cancellationToken));

        public static UniTask<T> AttachExternalCancellation<T>(this UniTask<T> task, CancellationToken cancellationToken)
            => new(task.Task.WaitAsync(cancellationToken));

        /// <summary>
        /// Leaves the task running; a failure other than cancellation is logged.
        /// </summary>
        public static void Forget(this UniTask task)
            => task.Task.ContinueWith(
                done => Debug.LogException(done.Exception!.InnerException!),
                CancellationToken.None,
                TaskContinuationOptions.OnlyOnFaulted | TaskContinuationOptions.ExecuteSynchronously,
                TaskScheduler.Default);

        public static CancellationToken GetCancellationTokenOnDestroy(this MonoBehaviour component)
            => component.DestroyCancellation.Token;
    }

    /// <summary>
    /// The player loop's thread and its context.
    /// </summary>
    internal static class PlayerLoop
    {
        private static SynchronizationContext? _context;
        private static int _threadId;

        public static void Capture()
        {
            _context = SynchronizationContext.Current;
            _threadId = Environment.CurrentManagedThreadId;
        }

        public static bool IsMainThread => _context is null || Environment.CurrentManagedThreadId == _threadId;

        public static void Post(Action continuation)
        {
            if (_context is null)
                continuation();
            else
                _context.Post(_ => continuation(), null);
        }
    }
}
