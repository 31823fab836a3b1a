// Stand-in for Android's main thread (Looper.getMainLooper): one thread that runs posted work in
// order, with a SynchronizationContext so that an await on it resumes there, as on Android.
// The host and tests wait with WaitIdle until nothing is queued or running.
using System;
using System.Collections.Generic;
using System.Threading;

namespace Android.OS
{
    public static class Looper
    {
        static readonly object gate = new object();
        static readonly Queue<Action> queue = new Queue<Action>();
        static int running;
        static Thread thread;

        public static bool IsMainThread => Thread.CurrentThread == thread;

        public static void Post(Action action)
        {
            lock (gate)
            {
                if (thread == null)
                {
                    thread = new Thread(Loop) { IsBackground = true, Name = "main" };
                    thread.Start();
                }
                queue.Enqueue(action);
                Monitor.PulseAll(gate);
            }
        }

        /// <summary>Background work (a transfer) that WaitIdle waits for, until EndBackgroundWork.</summary>
        public static void BeginBackgroundWork()
        {
            lock (gate)
                running++;
        }

        public static void EndBackgroundWork()
        {
            lock (gate)
            {
                running--;
                Monitor.PulseAll(gate);
            }
        }

        /// <summary>Waits until the main thread has nothing queued or running; false on timeout.</summary>
        public static bool WaitIdle(int timeoutMs = 10000)
        {
            DateTime end = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            while (true)
            {
                lock (gate)
                {
                    while (queue.Count > 0 || running > 0)
                    {
                        var left = end - DateTime.UtcNow;
                        if (left <= TimeSpan.Zero)
                            return false;
                        Monitor.Wait(gate, left);
                    }
                }
                // Work that an await took off the main thread may post again soon after.
                Thread.Sleep(30);
                lock (gate)
                    if (queue.Count == 0 && running == 0)
                        return true;
            }
        }

        static void Loop()
        {
            SynchronizationContext.SetSynchronizationContext(new MainContext());
            while (true)
            {
                Action action;
                lock (gate)
                {
                    while (queue.Count == 0)
                        Monitor.Wait(gate);
                    action = queue.Dequeue();
                    running++;
                }
                try
                {
                    action();
                }
                catch (Exception e)
                {
                    Console.Error.WriteLine("main thread: " + e);
                }
                finally
                {
                    lock (gate)
                    {
                        running--;
                        Monitor.PulseAll(gate);
                    }
                }
            }
        }

        sealed class MainContext : SynchronizationContext
        {
            public override void Post(SendOrPostCallback d, object state) => Looper.Post(() => d(state));
            public override void Send(SendOrPostCallback d, object state)
            {
                if (IsMainThread) d(state);
                else { var done = new ManualResetEventSlim(); Looper.Post(() => { try { d(state); } finally { done.Set(); } }); done.Wait(); }
            }
            public override SynchronizationContext CreateCopy() => this;
        }
    }
}
