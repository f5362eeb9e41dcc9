/*
 * Wraps a TaskFactory around a LimitedConcurrencyLevelTaskScheduler built with the value 1, and
 * pairs it with a list of items that each carry a gather history id. Before adding work, callers
 * can check CanAddMore, which compares the scheduler's InQueue count with the size given to the
 * constructor. PushDescription adds items at the end and PopDescription removes them from the
 * front, so the list stays first-in, first-out. Five static factory fields are exposed for shared
 * use, and they start null.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using DNAUtilities;

namespace DNAParse
{
    public class DGCQueueItem
    {
        public int GatherHistoryID { get; set; }
    }

    public class DGCFactory : TaskFactory
    {
        public List<DGCQueueItem> Descriptions { get; private set; }

        /// <summary>
        /// The default of 1 is always replaced by the constructor's argument.
        /// </summary>
        private int maxSize = 1;

        public DGCFactory(int maxSize) : base(new LimitedConcurrencyLevelTaskScheduler(1))
        {
            this.maxSize = maxSize;
            Descriptions = new List<DGCQueueItem>();
        }

        public bool CanAddMore
        {
            get
            {
                // With maxSize 1 a task can be added while none waits, and not while one does.
                return (Scheduler as LimitedConcurrencyLevelTaskScheduler).InQueue < maxSize;
            }
        }

        /// <summary>
        /// Drops the oldest item, and leaves an empty list unchanged.
        /// </summary>
        public void PopDescription()
        {
            try
            {
                if (Descriptions != null && Descriptions.Count > 0)
                    Descriptions.RemoveAt(0);
            }
            catch
            {
            }
        }

        public void PushDescription(DGCQueueItem description)
        {
            try
            {
                if (Descriptions == null)
                    Descriptions = new List<DGCQueueItem>();
                Descriptions.Add(description);
            }
            catch
            {
            }
        }
    }

    public static class DGCQueueing
    {
        public static DGCFactory AFactory;
        public static DGCFactory MFactory;
        public static DGCFactory TFactory;
        public static DGCFactory FFactory;
        public static DGCFactory GFactory;
    }
}
