using System;
using System.Threading;

namespace Melmedex.Tools.Common
{
    /// <summary>
    /// Calls an action again when it throws, waiting between attempts; the last failure is
    /// rethrown.
    /// </summary>
    public class FailsafeCaller
    {
        public int MaxAttemptCount { get; set; } = 3;

        public TimeSpan RetryInterval { get; set; } = TimeSpan.FromSeconds(1);

        /// <summary>
        /// When set, each wait is drawn between half and one and a half RetryInterval.
        /// </summary>
        public bool RandomRetryInterval { get; set; }

        public void Do(Action action)
        {
            Do<object>(() =>
            {
                action();
                return null;
            });
        }

        public T Do<T>(Func<T> func)
        {
            for (int attempt = 1; ; attempt++)
            {
                try
                {
                    return func();
                }
                catch when (attempt < MaxAttemptCount)
                {
                    var wait = RandomRetryInterval
                        ? TimeSpan.FromTicks((long)(RetryInterval.Ticks * (0.5 + Random.Shared.NextDouble())))
                        : RetryInterval;
                    Thread.Sleep(wait);
                }
            }
        }
    }
}
