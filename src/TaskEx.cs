using System;
using System.Threading;
using System.Threading.Tasks;

namespace AmigaWinLauncher
{
    /// <summary>
    /// The Task calls the launcher makes, under the names Microsoft.Bcl.Async gave them on .NET 4.0.
    /// </summary>
    internal static class TaskEx
    {
        public static Task Run(Action action) => Task.Run(action);

        public static Task<T> Run<T>(Func<T> work) => Task.Run(work);

        /// <summary>An async lambda runs to its end: the task returned is the inner one, unwrapped.</summary>
        public static Task Run(Func<Task> work) => Task.Run(work);

        public static Task Delay(int milliseconds) => Task.Delay(milliseconds);

        public static Task Delay(int milliseconds, CancellationToken token) => Task.Delay(milliseconds, token);

        public static Task<T> FromResult<T>(T value) => Task.FromResult(value);
    }
}
