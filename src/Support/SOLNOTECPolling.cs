/*
 * Calls onTimedout every given number of seconds on its own background thread until disposed.
 * The thread runs below normal priority unless lowPriority is cleared before Start.
 */
using System;
using System.Threading;

namespace SOLNOTEC.Support
{
    public class SOLNOTECPolling : IDisposable
    {
        public Action onTimedout;
        public Action<string, Exception> onException;
        public bool lowPriority = true;

        // Never disposed: the polling thread may still be waiting on it, and without a kernel
        // handle (WaitHandle is not used) it holds nothing that needs releasing.
        private readonly ManualResetEventSlim stop = new ManualResetEventSlim(false);

        public SOLNOTECPolling()
        {
        }

        public void Start(int seconds)
        {
            Thread thread = new Thread(() => Run(seconds * 1000));
            thread.Name = "SOLNOTECPolling";
            thread.Priority = lowPriority ? ThreadPriority.BelowNormal : ThreadPriority.Normal;
            thread.IsBackground = true;
            thread.Start();
        }

        public void Dispose()
        {
            stop.Set();
        }

        private void Run(int milliseconds)
        {
            while (!stop.Wait(milliseconds))
            {
                try
                {
                    onTimedout?.Invoke();
                }
                catch (Exception e)
                {
                    onException?.Invoke("SOLNOTECPolling.onTimedout()", e);
                }
            }
        }
    }
}
