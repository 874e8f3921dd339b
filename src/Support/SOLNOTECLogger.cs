/*
 * Debug message pump: Log stamps each message with the local time and queues it, and a single
 * worker thread hands the messages to displayMessage in order. Nothing is logged unless Start
 * has been called; Stop delivers what is queued and then ends the worker.
 */
using System;
using System.Globalization;
using System.Threading;

namespace SOLNOTEC.Support
{
    public class SOLNOTECLogger
    {
        public Action<string> displayMessage;

        private readonly object sync = new object();
        private volatile PCQueue<string> queue;

        public SOLNOTECLogger()
        {
        }

        public void Start()
        {
            lock (sync)
            {
                if (queue != null)
                    return;
                queue = new PCQueue<string>("SOLNOTECLogger", ThreadPriority.Normal, 1000);
                queue.onDequeued = message => displayMessage?.Invoke(message);
            }
        }

        public void Log(string message)
        {
            PCQueue<string> current = queue;
            if (current == null)
                return;
            current.TryEnqueue(DateTime.Now.ToString("HH:mm:ss.fff ", CultureInfo.InvariantCulture) + message);
        }

        public void Stop()
        {
            PCQueue<string> current;
            lock (sync)
            {
                current = queue;
                queue = null;
            }
            current?.Stop(true);
        }
    }
}
