using System;
using System.Threading;
using System.Threading.Tasks;
using static System.Collections.Specialized.BitVector32;


namespace Proxy.Mono.Utility.Threading {

    internal static partial class TaskExtensions {

        /// <summary>
        /// Adds a timeout to a Task.
        /// </summary>
        /// <param name="task">The task that must complete within the given timeout.</param>
        /// <param name="timeout">The amount of time to wait for the task to complete.</param>
        /// <exception cref="TimeoutException">The task did not complete in the given period of tiem.</exception>
        public static Task TimeoutAfter(this Task task, TimeSpan timeout) {
            // Short-circuit #1: infinite timeout or task already completed.
            if (task.IsCompleted || timeout == TimeSpan.MaxValue) {
                // Either the task has already completed or timeout will never occur.
                //  No proxy necessary.
                return task;
            }

            // tcs.Task will be returned as a proxy to the caller.
            TaskCompletionSource<VoidTypeStruct> tcs = new TaskCompletionSource<VoidTypeStruct>();

            // Short-circuit #2: zero timeout.
            if (timeout == TimeSpan.Zero) {
                // We've already timed out.
                tcs.SetException(new TimeoutException());
                // The source task keeps running here; whatever it later does never reaches the
                // returned task, which is already faulted with a TimeoutException.
                return tcs.Task;
            }

            // Set up a timer to complete after the specified timeout period.
            Timer timer = new Timer(state => {
                // Recover your state information.
                // Discrete cast, will only be called once.
                TaskCompletionSource<VoidTypeStruct> myTcs = (TaskCompletionSource<VoidTypeStruct>)state;

                // Fault our proxy with a TimeoutException.
                myTcs.TrySetException(new TimeoutException());
            }, tcs, (int)timeout.TotalMilliseconds, System.Threading.Timeout.Infinite);

            // Wire up the logic for what happens when source task completes.
            task.ContinueWith((antecedent, state) => {
                // Timer and proxy travel as continuation state. The continuation disposes the
                // timer so it cannot fire once the source is done. If the timer fires first
                // anyway, the Try* calls let only the first outcome stick.
                var tuple = (Tuple<Timer, TaskCompletionSource<VoidTypeStruct>>)state;

                // Recover our state data.
                // Very careful casting.
#pragma warning disable IDE0290 // Use primary constructor
                Timer myTimer = tuple.Item1;
                TaskCompletionSource<VoidTypeStruct> myTcs = tuple.Item2;
#pragma warning restore IDE0290 // Use primary constructor

                // Cancel the Timer
                myTimer.Dispose();

                // Marshal results to proxy
                MarshalTaskResults(antecedent, myTcs);
            }, Tuple.Create(timer, tcs), CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);

            // Return the proxy to the input Task.
            return tcs.Task;
        }

        /// <summary>
        /// Adds a timeout to a <see cref="Task{TResult}"/>.
        /// </summary>
        /// <typeparam name="TResult">The type of the <see cref="Task{TResult}"/>.</typeparam>
        /// <param name="task">The task that must complete within the given timeout.</param>
        /// <param name="timeout">The amount of time to wait for the task to complete.</param>
        /// <returns>A <see cref="Task{TResult}"/> representing the asynchronous result of a successful operation before the specified timeout.</returns>
        public static Task<TResult> TimeoutAfter<TResult>(this Task<TResult> task, TimeSpan timeout) {
            // Short-circuit #1: infinite timeout or task already completed.
            if (task.IsCompleted || timeout == TimeSpan.MaxValue) {
                // Either the task has already completed or timeout will never occur.
                //  No proxy necessary.
                return task;
            }

            // tcs.Task will be returned as a proxy to the caller.
            TaskCompletionSource<TResult> tcs = new TaskCompletionSource<TResult>();

            // Short-circuit #2: zero timeout.
            if (timeout == TimeSpan.Zero) {
                // We've already timed out.
                tcs.SetException(new TimeoutException());
                // The source task keeps running; its later result or fault is never copied onto
                // the already faulted proxy.
                return tcs.Task;
            }

            // Set up a timer to complete after the specified timeout period.
            Timer timer = new Timer(state => {
                // Recover your state information.
                // Discrete cast, will only be called once.
                TaskCompletionSource<TResult> myTcs = (TaskCompletionSource<TResult>)state;

                // Fault our proxy with a TimeoutException.
                myTcs.TrySetException(new TimeoutException());
            }, tcs, (int)timeout.TotalMilliseconds, System.Threading.Timeout.Infinite);

            // Wire up the logic for what happens when source task completes.
            task.ContinueWith((antecedent, state) => {
                // Disposing the timer here stops a late TimeoutException. If the timer has already
                // won the race, MarshalTaskResults finds the proxy completed and its Try* calls do
                // nothing.
                var tuple = (Tuple<Timer, TaskCompletionSource<TResult>>)state;
                // Recover our state data.
                // Very careful casting.
#pragma warning disable IDE0290 // Use primary constructor
                Timer myTimer = tuple.Item1;
                TaskCompletionSource<TResult> myTcs = tuple.Item2;
#pragma warning restore IDE0290 // Use primary constructor

                // Cancel the Timer
                myTimer.Dispose();

                // Marshal results to proxy
                MarshalTaskResults(antecedent, myTcs);
            }, Tuple.Create(timer, tcs), CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);

            // Return the proxy to the input Task.
            return tcs.Task;
        }

        /// <summary>
        /// Adds a timeout to a Task that will not except of timeout occurs. 
        /// Good in scenarios such as 'if it takes more than a second for the client to
        /// download X, the we'll abort immediately so we can do something else.
        /// </summary>
        /// <param name="task">The task that must complete within the given timeout.</param>
        /// <param name="timeout">The amount of time to wait for the task to complete.</param>
        /// <exception cref="ArgumentException">Timeout must not be zero or infinite.</exception>
        /// <returns>A task that will complete when either <paramref name="task"/> task completes (returning true), or when the timeout has expired (returning false).</returns>
        public static Task<bool> TimeoutAfterDontTrow(this Task task, TimeSpan timeout) {
            // Unlike TimeoutAfter, zero and TimeSpan.MaxValue are rejected here instead of being
            // handled as short-circuits.
            if (timeout == TimeSpan.Zero || timeout == TimeSpan.MaxValue) {
                throw new ArgumentException("There is no reason to have zero or infinite timeouts when you can just see if result is available or wait for it.");
            }

            // tcs.Task will be returned as a proxy to the caller.
            TaskCompletionSource<bool> tcs = new TaskCompletionSource<bool>();

            // Short-circuit
            if (task.IsCompleted) {
                // Any completed state yields true here, whether the task ran to completion,
                // faulted or was canceled.
                tcs.TrySetResult(true);
                return tcs.Task;
            }

            // Set up a timer to complete after the specified timeout period.
            Timer timer = new Timer(state => {
                // Recover your state information.
                // Discrete cast, will only be called once.
                TaskCompletionSource<bool> myTcs = (TaskCompletionSource<bool>)state;

                // We can't end the task. But still unblock whatis waiting for it.
                myTcs.TrySetResult(false);
            }, tcs, (int)timeout.TotalMilliseconds, System.Threading.Timeout.Infinite);

            // Wire up the logic for what happens when source task completes.
            task.ContinueWith((antecedent, state) => {
                var tuple = (Tuple<Timer, TaskCompletionSource<bool>>)state;

                // Recover our state data.
                // Very careful casting.
#pragma warning disable IDE0290 // Use primary constructor
                Timer myTimer = tuple.Item1;
                TaskCompletionSource<bool> myTcs = tuple.Item2;
#pragma warning restore IDE0290 // Use primary constructor

                // Cancel the Timer
                myTimer.Dispose();

                // Marshal results to proxy
                MarshalTaskResultsToBoolean(antecedent, myTcs);
            }, Tuple.Create(timer, tcs), CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);

            // Return the proxy to the input Task.
            return tcs.Task;
        }

        /// <summary>
        /// Copies the final state of source onto proxy. It runs only from a continuation, so source
        /// is always in a final state. Try* is used because the timer may already have completed
        /// the proxy.
        /// </summary>
        internal static void MarshalTaskResults<TResult>(Task source, TaskCompletionSource<TResult> proxy) {
            switch (source.Status) {
                case TaskStatus.Faulted:
                    // InnerExceptions unwraps the AggregateException, as in AsApm.
                    proxy.TrySetException(source.Exception.InnerExceptions);
                    break;

                case TaskStatus.Canceled:
                    proxy.TrySetCanceled();
                    break;

                // Canceled and faulted sources have no result, so only this branch reads one.
                case TaskStatus.RanToCompletion:
                    // Results are (possibly) available, so marshal them over.
                    Task<TResult>? sourceAsTaskOfTResult = source as Task<TResult>;
                    // A non-generic source, such as the one behind the VoidTypeStruct proxy, has
                    // no result, so default is set. Result does not block because the source has
                    // already finished.
                    proxy.TrySetResult(sourceAsTaskOfTResult != null ? sourceAsTaskOfTResult.Result : default(TResult));
                    break;
            }
        }

        /// <summary>
        /// False never comes from here; only the timer callback produces false. A faulted or
        /// canceled source is passed through instead of becoming a boolean.
        /// </summary>
        internal static void MarshalTaskResultsToBoolean(Task source, TaskCompletionSource<bool> proxy) {
            switch (source.Status) {
                case TaskStatus.Faulted:
                    proxy.TrySetException(source.Exception.InnerExceptions);
                    break;

                case TaskStatus.Canceled:
                    proxy.TrySetCanceled();
                    break;

                case TaskStatus.RanToCompletion:
                    proxy.TrySetResult(true);
                    break;
            }
        }

        // Old version of TimeoutAfter
        public static async Task TimeoutAfter_NotInUse(this Task task, TimeSpan timeout) {
            // Awaiting a completed task rethrows its fault or cancellation instead of hiding it.
            if (task.IsCompleted || timeout == TimeSpan.MaxValue) {
                await task;  // Handle exceptions.
                return;
            }

            if (timeout == TimeSpan.Zero) {
                throw new TimeoutException();
            }

            // Cancelling the token when the task wins lets Task.Delay release its timer early
            // instead of running for the full timeout.
            using (var timeoutCancellationTokenSource = new CancellationTokenSource()) {
                var delayTask = Task.Delay(timeout, timeoutCancellationTokenSource.Token);
                var resultTask = await Task.WhenAny(task, delayTask);
                // On timeout the source task is left running; only the wait is abandoned.
                if (resultTask == delayTask) {
                    throw new TimeoutException();
                }
                // Cancel before awaiting so the delay is torn down even if the task then throws.
                timeoutCancellationTokenSource.Cancel();
                await task;  // Handle exceptions
            }
        }

        // Old version of TimeoutAfterDontTrow
        public static async Task<bool> TimeoutAfterDontTrow_NotInUse(this Task task, TimeSpan timeout) {
            // A completed task returns true only if awaiting it does not throw; faults and
            // cancellation propagate.
            if (task.IsCompleted || timeout == TimeSpan.MaxValue) {
                await task;  // Handle exceptions.
                return true;
            }

            if (timeout == TimeSpan.Zero) {
                return false;
            }

            // The timeout result is false, never an exception; faults of the task itself still
            // propagate from the await below.
            using (var timeoutCancellationTokenSource = new CancellationTokenSource()) {
                var delayTask = Task.Delay(timeout, timeoutCancellationTokenSource.Token);
                var resultTask = await Task.WhenAny(task, delayTask);
                if (resultTask == delayTask) {
                    return false;
                }
                timeoutCancellationTokenSource.Cancel();
                await task;  // Handle exceptions
                return true;
            }
        }

        public static async Task<TResult> TimeoutAfter_NotInUse<TResult>(this Task<TResult> task, TimeSpan timeout) {
            if (task.IsCompleted || timeout == TimeSpan.MaxValue) {
                await task;  // Handle exceptions.
                // Result does not block because the task has already completed.
                return task.Result;
            }

            if (timeout == TimeSpan.Zero) {
                throw new TimeoutException();
            }

            // The using declaration disposes the token source when the method leaves, on every
            // path.
            using var timeoutCancellationTokenSource = new CancellationTokenSource();
            var delayTask = Task.Delay(timeout, timeoutCancellationTokenSource.Token);
            var resultTask = await Task.WhenAny(task, delayTask);
            if (resultTask == delayTask) {
                throw new TimeoutException();
            }
            timeoutCancellationTokenSource.Cancel();
            await task;  // Handle exceptions

            return task.Result;
        }

        /// <summary>
        /// Attach a cancellation token to a Task. (This method should be called 
        /// with a timeout itself in case the attached cnacellation token never 
        /// gets cancelled).
        /// </summary>
        /// <param name="task">The task that can be cancelled.</param>
        /// <param name="cancellationToken">The cancellation token that will cancel waiting for a task.</param>
        /// <returns>Awaitable task.</returns>
        /// <exception cref="TaskCanceledException">If cancellationToken is cancelled before a task.</exception>
        public static async Task Attach(this Task task, CancellationToken cancellationToken) {
            // An already cancelled token throws even when the task has already completed
            // successfully.
            if (task.IsCanceled || cancellationToken.IsCancellationRequested) {
                throw new TaskCanceledException();
            }

            var tcs = new TaskCompletionSource<VoidTypeStruct>();
            // The registration is disposed when the block ends, so a later cancellation cannot
            // complete tcs. If the token is cancelled after the check above, Register runs the
            // callback at once.
            using (cancellationToken.Register(() => tcs.SetResult(default(VoidTypeStruct)))) {
                var result = await Task.WhenAny(task, tcs.Task);
                // Cancelling the token only stops the waiting. The task itself keeps running and
                // is never cancelled by this method.
                if (result == task) {
                    // Await the task without trying to re-cancel
                    await task;
                }
                else {
                    // The task's eventual outcome, including a fault, is not observed on this
                    // path.
                    throw new TaskCanceledException();
                }
            }

        }

        /// <summary>
        /// Attach a cancellation token to a Task. (This method should be called 
        /// with a timeout itself in case the attached cnacellation token never 
        /// gets cancelled)
        /// </summary>
        /// <typeparam name="TResult">The result type of the task.</typeparam>
        /// <param name="task">The task that can be cancelled.</param>
        /// <param name="cancellationToken">The cancellation token that will cancel waiting for a task.</param>
        /// <returns>Awaitable task results.</returns>
        /// <exception cref="TaskCanceledException">If cancellationToken is cancelled before a task.</exception>
        public static async Task<TResult> Attach<TResult>(this Task<TResult> task, CancellationToken cancellationToken) {
            if (task.IsCanceled || cancellationToken.IsCancellationRequested) {
                throw new TaskCanceledException();
            }

            var tcs = new TaskCompletionSource<TResult>();
            // default(TResult) only signals cancellation; it is never returned to the caller.
            using (cancellationToken.Register(() => tcs.SetResult(default(TResult)))) {
                var result = await Task.WhenAny(task, tcs.Task);
                if (result == task) {
                    // Await the task without trying to re-cancel
                    await task;
                }
                else {
                    throw new TaskCanceledException();
                }
            }

            // Result does not block because the awaited task has completed.
            return task.Result;
        }

        /// <summary>
        /// Adapts a task to the Begin/End pattern. The returned task carries state as its
        /// AsyncState, and callback receives that task, not the source.
        /// </summary>
        public static IAsyncResult AsApm<T>(this Task<T> task, AsyncCallback callback, object state) {
            if (task == null) {
                throw new ArgumentNullException("task");
            }

            // Passing state to the TaskCompletionSource constructor makes it the AsyncState of the
            // returned task.
            var tcs = new TaskCompletionSource<T>(state);
            // TaskScheduler.Default runs the continuation and callback on the thread pool, not on
            // a captured context.
            task.ContinueWith(t => {
                if (t.IsFaulted) {
                    // InnerExceptions unwraps the AggregateException, so the proxy holds the
                    // original exceptions and not a nested aggregate.
                    tcs.TrySetException(t.Exception.InnerExceptions);
                }
                else if (t.IsCanceled) {
                    tcs.TrySetCanceled();
                }
                else {
                    tcs.TrySetResult(t.Result);
                }

                // The proxy is completed before callback runs, so an End method called from the
                // callback sees a finished task.
                if (callback != null) {
                    callback(tcs.Task);
                }
            }, TaskScheduler.Default);
            return tcs.Task;
        }

        /// <summary>
        /// Same as the generic overload, but success completes the proxy with
        /// default(VoidTypeStruct).
        /// </summary>
        public static IAsyncResult AsApm(this Task task, AsyncCallback callback, object state) {
            if (task == null) {
                throw new ArgumentNullException("task");
            }

            var tcs = new TaskCompletionSource<VoidTypeStruct>(state);
            task.ContinueWith(t => {
                if (t.IsFaulted) {
                    tcs.TrySetException(t.Exception.InnerExceptions);
                }
                else if (t.IsCanceled) {
                    tcs.TrySetCanceled();
                }
                else {
                    tcs.TrySetResult(default(VoidTypeStruct));
                }

                if (callback != null) {
                    callback(tcs.Task);
                }
            }, TaskScheduler.Default);
            return tcs.Task;
        }
    }
}
