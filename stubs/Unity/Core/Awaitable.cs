// Stand-in for UnityEngine.Awaitable: awaits that complete on the shared player loop's frames.
using System;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine
{
    public partial class Awaitable
    {
        readonly Task _task;
        Awaitable(Task task) { _task = task; }
        /// <summary>
        /// Backed by a Task, so it may be awaited more than once, unlike Unity's pooled Awaitable.
        /// </summary>
        public TaskAwaiter GetAwaiter() => _task.GetAwaiter();

        public static Awaitable NextFrameAsync(CancellationToken cancellationToken = default)
        {
            var tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            int frame = Time.frameCount;
            void Check()
            {
                if (cancellationToken.IsCancellationRequested) { tcs.TrySetCanceled(); EngineLoop.PostLateUpdate -= Check; return; }
                if (Time.frameCount > frame) { EngineLoop.PostLateUpdate -= Check; tcs.TrySetResult(true); }
            }
            EngineLoop.PostLateUpdate += Check;
            return new Awaitable(tcs.Task);
        }
    }
}
