using System.Threading;
using System.Threading.Tasks;

namespace GeocodeAddin.Utility
{
    /// <summary>
    /// Lets one side pause work that another side awaits at safe points, the way a
    /// CancellationTokenSource lets it cancel.
    /// </summary>
    public class PauseTokenSource
    {
        private static readonly Task _completedTask = Task.FromResult(true);
        private volatile TaskCompletionSource<bool> _paused;

        public PauseToken Token
        {
            get { return new PauseToken(this); }
        }

        /// <summary>
        /// Setting false releases every waiter at once.
        /// </summary>
        public bool IsPaused
        {
            get { return _paused != null; }
            set
            {
                if (value)
                {
                    Interlocked.CompareExchange(ref _paused, new TaskCompletionSource<bool>(), null);
                }
                else
                {
                    var paused = Interlocked.Exchange(ref _paused, null);
                    paused?.SetResult(true);
                }
            }
        }

        internal Task WaitWhilePausedAsync()
        {
            return _paused?.Task ?? _completedTask;
        }
    }

    /// <summary>
    /// The waiting side of a PauseTokenSource.
    /// </summary>
    public struct PauseToken
    {
        private readonly PauseTokenSource _source;

        internal PauseToken(PauseTokenSource source)
        {
            _source = source;
        }

        /// <summary>
        /// Completes at once when not paused, otherwise when the source is resumed.
        /// </summary>
        public Task WaitWhilePausedAsync()
        {
            return _source.WaitWhilePausedAsync();
        }
    }
}
