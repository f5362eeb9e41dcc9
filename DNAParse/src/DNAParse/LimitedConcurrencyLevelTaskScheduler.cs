using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace DNAUtilities
{
    /// <summary>
    /// Runs queued tasks on the thread pool, never more than the given number at once, in the
    /// order they were queued.
    /// </summary>
    public class LimitedConcurrencyLevelTaskScheduler : TaskScheduler
    {
        private readonly LinkedList<Task> tasks = new LinkedList<Task>();
        private readonly int maxDegreeOfParallelism;
        private int running = 0;

        public LimitedConcurrencyLevelTaskScheduler(int maxDegreeOfParallelism)
        {
            this.maxDegreeOfParallelism = maxDegreeOfParallelism;
        }

        /// <summary>
        /// Tasks queued and not yet started.
        /// </summary>
        public int InQueue
        {
            get { lock (tasks) return tasks.Count; }
        }

        public override int MaximumConcurrencyLevel => maxDegreeOfParallelism;

        protected override void QueueTask(Task task)
        {
            lock (tasks)
            {
                tasks.AddLast(task);
                if (running < maxDegreeOfParallelism)
                {
                    running++;
                    ThreadPool.UnsafeQueueUserWorkItem(_ => RunQueued(), null);
                }
            }
        }

        private void RunQueued()
        {
            while (true)
            {
                Task item;
                lock (tasks)
                {
                    if (tasks.Count == 0)
                    {
                        running--;
                        return;
                    }
                    item = tasks.First.Value;
                    tasks.RemoveFirst();
                }
                TryExecuteTask(item);
            }
        }

        /// <summary>
        /// Inline runs would bypass the limit, so tasks only run from the queue.
        /// </summary>
        protected override bool TryExecuteTaskInline(Task task, bool taskWasPreviouslyQueued)
        {
            return false;
        }

        protected override bool TryDequeue(Task task)
        {
            lock (tasks) return tasks.Remove(task);
        }

        protected override IEnumerable<Task> GetScheduledTasks()
        {
            lock (tasks) return new List<Task>(tasks);
        }
    }
}
