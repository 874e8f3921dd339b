/*
 * One-shot timer: calls the callback once, on a thread-pool thread, after the given number of
 * seconds. Dispose cancels it when it has not fired yet.
 */
using System;
using System.Threading;

namespace SOLNOTEC.Support
{
    public class SOLNOTECTimer : IDisposable
    {
        public Action<string, Exception> onException;

        private const int Pending = 0, Fired = 1, Cancelled = 2;

        private readonly Action callback;
        private readonly Timer timer;
        private int state = Pending;

        public SOLNOTECTimer(Action callback, int seconds)
        {
            this.callback = callback;
            timer = new Timer(Elapsed, null, seconds * 1000, Timeout.Infinite);
        }

        public void Dispose()
        {
            Interlocked.CompareExchange(ref state, Cancelled, Pending);
            timer.Dispose();
        }

        private void Elapsed(object unused)
        {
            // Only the first of Elapsed and Dispose wins, so a cancelled timer never calls back.
            if (Interlocked.CompareExchange(ref state, Fired, Pending) != Pending)
                return;
            try
            {
                callback?.Invoke();
            }
            catch (Exception e)
            {
                onException?.Invoke("SOLNOTECTimer.Elapsed()", e);
            }
        }
    }
}
