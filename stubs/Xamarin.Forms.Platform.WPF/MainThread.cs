// Stands in for the WPF dispatcher of Xamarin.Forms.Platform.WPF: one main (UI) thread that runs posted work in order.
using System;
using System.Collections.Concurrent;
using System.Threading;

namespace Xamarin.Forms.Platform.WPF
{
    /// <summary>
    /// The UI thread. Run pumps posted work on the calling thread until Stop; while no loop runs
    /// (a test), posted work runs at once on the posting thread.
    /// </summary>
    public static class MainThread
    {
        static readonly BlockingCollection<Action> queue = new BlockingCollection<Action>();
        static Thread thread;
        static int busy;
        static long lastWork = DateTime.UtcNow.Ticks;

        public static bool IsRunning => thread != null;
        public static bool IsCurrent => thread == null || Thread.CurrentThread == thread;

        public static void Post(Action action)
        {
            if (thread == null) { action(); return; }
            Interlocked.Increment(ref busy);
            queue.Add(action);
        }

        /// <summary>Runs the action on the UI thread and waits for it.</summary>
        public static void Invoke(Action action)
        {
            if (IsCurrent) { action(); return; }
            using (var done = new ManualResetEventSlim())
            {
                Exception error = null;
                Post(() => { try { action(); } catch (Exception ex) { error = ex; } finally { done.Set(); } });
                done.Wait();
                if (error != null) throw error;
            }
        }

        /// <summary>Pumps posted work on this thread, with a SynchronizationContext that posts back to it, until Stop.</summary>
        public static void Run(Action start)
        {
            thread = Thread.CurrentThread;
            SynchronizationContext.SetSynchronizationContext(new MainThreadContext());
            Post(start);
            foreach (var action in queue.GetConsumingEnumerable())
            {
                try { action(); }
                catch (Exception ex) { Console.WriteLine("UNHANDLED: " + ex); }
                finally
                {
                    Interlocked.Exchange(ref lastWork, DateTime.UtcNow.Ticks);
                    Interlocked.Decrement(ref busy);
                }
            }
            thread = null;
        }

        public static void Stop() => queue.CompleteAdding();

        /// <summary>Waits until no work has run for <paramref name="quiet"/>, at most <paramref name="max"/>.</summary>
        public static bool WaitIdle(TimeSpan quiet, TimeSpan max)
        {
            var end = DateTime.UtcNow + max;
            while (DateTime.UtcNow < end)
            {
                if (Volatile.Read(ref busy) == 0 && DateTime.UtcNow.Ticks - Interlocked.Read(ref lastWork) >= quiet.Ticks)
                    return true;
                Thread.Sleep(50);
            }
            return false;
        }

        class MainThreadContext : SynchronizationContext
        {
            public override void Post(SendOrPostCallback d, object state) => MainThread.Post(() => d(state));
            public override void Send(SendOrPostCallback d, object state) => MainThread.Invoke(() => d(state));
            public override SynchronizationContext CreateCopy() => this;
        }
    }
}
