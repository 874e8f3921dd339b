/*
 * Producer/consumer queue with a single worker thread. Items are handed to onDequeued one at a
 * time, in the order they were queued. TryEnqueue refuses items once the queue is full or
 * stopped; Stop ends the worker, either after the queued items or dropping them.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace SOLNOTEC.Support
{
    public class PCQueue<T>
    {
        public Action<T> onDequeued;
        public Action<string> onConsole;
        public Action<string, Exception> onException;

        private readonly Queue<T> items = new Queue<T>();
        private readonly object sync = new object();
        private readonly string name;
        private readonly int capacity;
        private readonly Thread worker;
        private bool stopped;

        public PCQueue(string name, ThreadPriority priority, int capacity)
        {
            this.name = name;
            this.capacity = capacity;
            worker = new Thread(Run);
            worker.Name = name;
            worker.Priority = priority;
            worker.IsBackground = true;
            worker.Start();
        }

        public bool TryEnqueue(T item)
        {
            lock (sync)
            {
                if (stopped || items.Count >= capacity)
                    return false;
                items.Enqueue(item);
                Monitor.Pulse(sync);
                return true;
            }
        }

        public void Stop(bool drain)
        {
            onConsole?.Invoke($"PCQueue({name}).Stop({drain})");
            lock (sync)
            {
                stopped = true;
                if (!drain)
                    items.Clear();
                Monitor.PulseAll(sync);
            }
            // From the worker itself (inside onDequeued) the loop ends once that call returns.
            if (Thread.CurrentThread != worker)
                worker.Join();
        }

        private void Run()
        {
            while (true)
            {
                T item;
                lock (sync)
                {
                    while (items.Count == 0 && !stopped)
                        Monitor.Wait(sync);
                    if (items.Count == 0)
                        return; // stopped and nothing left
                    item = items.Dequeue();
                }
                try
                {
                    onDequeued?.Invoke(item);
                }
                catch (Exception e)
                {
                    onException?.Invoke($"PCQueue({name}).onDequeued()", e);
                }
            }
        }
    }
}
