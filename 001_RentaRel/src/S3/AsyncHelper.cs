/*
 * Runs an async delegate to completion on a thread-pool thread and blocks the caller, letting
 * synchronous action code call the SDK's async methods.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace S3
{
    internal static class AsyncHelper
    {
        private static readonly TaskFactory _myTaskFactory = new TaskFactory(CancellationToken.None, TaskCreationOptions.None, TaskContinuationOptions.None, TaskScheduler.Default);

        public static TResult RunSync<TResult>(Func<Task<TResult>> func)
        {
            // Unwrap yields the inner task; GetResult rethrows its exception directly instead of
            // wrapping it in AggregateException.
            return _myTaskFactory.StartNew(func).Unwrap().GetAwaiter().GetResult();
        }

        public static void RunSync(Func<Task> func)
        {
            _myTaskFactory.StartNew(func).Unwrap().GetAwaiter().GetResult();
        }
    }
}
