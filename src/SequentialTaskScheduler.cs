using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// Provides a task scheduler that ensures a maximum concurrency level while
/// running on top of the thread pool.
/// http://msdn.microsoft.com/en-us/library/ee789351.aspx
/// </summary>
namespace ZenroRen
{
    /// <summary>
    /// Runs queued tasks strictly one after another on pool threads, so tracker calls never overlap
    /// and keep the order they were queued in.
    /// </summary>
    public class SequentialTaskScheduler : TaskScheduler
    {

        private readonly LinkedList<Task> _tasks = new LinkedList<Task>();

        [ThreadStatic]
        private static bool _currentThreadIsProcessingItems;
        /// <summary>
        /// Stays between 0 and 1: it is raised only when it is below 1 under the lock, and lowered
        /// only by the worker that leaves the loop with the queue empty.
        /// </summary>
        private int _delegatesQueuedOrRunning = 0; // Indicates whether the scheduler is currently processing work items.

        /// <summary>
        /// Queues a Task to be executed by this scheduler.
        /// </summary>
        /// <param name="task">The task to be executed.</param>
        protected sealed override void QueueTask(Task task)
        {
            // Add the task to the list of tasks to be processed.  If there aren't enough
            // delegates currently queued or running to process tasks, schedule another.
            lock (_tasks)
            {
                _tasks.AddLast(task);
                // Only one is allowed to run
                if (_delegatesQueuedOrRunning < 1)
                {
                    // Counting the worker before it starts, inside the lock, stops a second caller
                    // from starting another worker while the first is still on its way.
                    _delegatesQueuedOrRunning++;
                    NotifyThreadPoolOfPendingWork();
                }
            }
        }

        /// <summary>
        /// Informs the ThreadPool that there's work to be executed for this Scheduler.
        /// </summary>
        private void NotifyThreadPoolOfPendingWork()
        {
            // One pool item drains the whole queue; a task queued while it runs is picked up by
            // the same loop instead of starting a new worker.
            ThreadPool.UnsafeQueueUserWorkItem(_ =>
            {
                // Note that the current thread is now processing work items.
                // This is necessary to enable inlining of tasks into this thread.
                _currentThreadIsProcessingItems = true;
                try
                {
                    while (true)
                    {
                        Task item;
                        lock (_tasks)
                        {
                            // When there are no more items to be processed,
                            // note that we're done processing, and get out.
                            if (_tasks.Count == 0)
                            {
                                // The count is lowered under the same lock that saw the queue
                                // empty, so a task added right after still sees 0 and starts a
                                // fresh worker.
                                _delegatesQueuedOrRunning--;
                                break;
                            }

                            // Get the next item from the queue
                            item = _tasks.First.Value;
                            _tasks.RemoveFirst();
                        }
                        // Execute the task we pulled out of the queue
                        TryExecuteTask(item);
                    }
                }
                // We're done processing items on the current thread
                finally { _currentThreadIsProcessingItems = false; }
            }, null);
        }

        #region Inline Execution

        /// <summary>
        /// Attempts to execute the specified task on the current thread.
        /// </summary>
        /// <param name="task">The task to be executed.</param>
        /// <param name="taskWasPreviouslyQueued"></param>
        /// <returns>Whether the task could be executed on the current thread.</returns>
        protected sealed override bool TryExecuteTaskInline(Task task, bool taskWasPreviouslyQueued)
        {
            // Inlining is allowed only on this scheduler's own worker thread; on any other thread
            // the task could run next to the worker and break the one-at-a-time rule.
            if (!_currentThreadIsProcessingItems)
            {
                return false;
            }
            if (taskWasPreviouslyQueued)
            {
                // A task already in the list is taken out first so the worker loop does not pick
                // it up and run it a second time.
                TryDequeue(task);
            }
            return TryExecuteTask(task);
        }
        #endregion

        #region Queue Dependent Method Overrides
        /// <summary>
        /// Attempts to remove a previously scheduled task from the scheduler.
        /// </summary>
        /// <param name="task">The task to be removed.</param>
        /// <returns>Whether the task could be found and removed.</returns>
        protected sealed override bool TryDequeue(Task task)
        {
            lock (_tasks) return _tasks.Remove(task);
        }

        /// <summary>
        /// Gets the tasks (one or zero) currently scheduled to this scheduler.
        /// </summary>
        /// <returns>An enumerable that allows traversal of the scheduled tasks.</returns>
        protected sealed override IEnumerable<Task> GetScheduledTasks()
        {
            bool lockTaken = false;
            try
            {
                // Waits at most 500 ms for the lock and throws NotSupportedException when it
                // cannot get it; ThreadQueueFactory.WaitForTaskToComplete catches that exception.
                Monitor.TryEnter(_tasks, 500, ref lockTaken);
                if (lockTaken) return _tasks.ToArray();
                else throw new NotSupportedException();
            }
            finally
            {
                if (lockTaken) Monitor.Exit(_tasks);
            }
        }

        /// <summary>
        /// Returns a count of the number of queued events
        /// </summary>
        /// <returns></returns>
        internal int GetCurrentlyQueuedTaskCount()
        {
            // Counts the tasks still waiting in the list and the worker while it runs one, so 0
            // comes back only once the last task has ended.
            int count = _delegatesQueuedOrRunning;
            foreach (Task t in GetScheduledTasks())
                count++;

            return count;
        }
        #endregion
    }

}
