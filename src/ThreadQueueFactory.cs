using System;
using System.Linq;
using System.Threading.Tasks;

namespace ZenroRen
{
    /// <summary>
    /// Runs queued actions one at a time on a sequential scheduler.
    /// </summary>
    class ThreadQueueFactory
    {      
        private TaskFactory _factory;
        private System.Timers.Timer _killSwitchTimer;
        

        /// <summary>
        /// With the default of true, AddTask accepts work at once; TrackerQueue passes false so
        /// work is accepted only after a Start.
        /// </summary>
        public ThreadQueueFactory(bool allowItemsAdd = true)
        {
            _factory = new TaskFactory(new SequentialTaskScheduler());
            AllowItemsAdded = allowItemsAdd;
            KillSwitchTripped = false;
        }

        public bool AllowItemsAdded
        {
            get;
            set;
        }

        public bool AllTaskCompleted
        {
            get
            {
                SequentialTaskScheduler scheduler = _factory.Scheduler as SequentialTaskScheduler;
                return scheduler.GetCurrentlyQueuedTaskCount() == 0;
            }
        }

        public void AddTask(Action<object> a, object param)
        {
            if (AllowItemsAdded)
                _factory.StartNew(a, param);
        }

        /// <summary>
        /// Blocks the caller until the queue is empty or the two-second kill timer fires, and turns
        /// off new additions while it waits.
        /// </summary>
        public void WaitForTaskToComplete()
        {
            bool addtask = AllowItemsAdded;
            AllowItemsAdded = false;
            try
            {
                // Kill timer to prevent the thread from being kill if task has not completed
                Start_KillSwitch();
                while (!AllTaskCompleted && !KillSwitchTripped) { };
            }
            catch (NotSupportedException)
            {
                Console.WriteLine("Tracker: An error occured waiting for task to complete.");
            }

            // Restores the earlier add setting even when the wait ended because of the timer.
            AllowItemsAdded = addtask;
        }

        private bool KillSwitchTripped
        {
            get;
            set;
        }

        /// <summary>
        /// Starts or resent kill timer to kill wait to prevent forever hangs.
        /// </summary>
        private void Start_KillSwitch()
        {
            // The timer is created again only after it has fired, since the handler sets it to
            // null; otherwise the running timer is restarted.
            if (_killSwitchTimer == null)
            {
                KillSwitchTripped = false;
                _killSwitchTimer = new System.Timers.Timer();
                _killSwitchTimer.Interval = 2000; // 2 seconds
                _killSwitchTimer.AutoReset = false;
                _killSwitchTimer.Elapsed += Timer_Elapsed;
                _killSwitchTimer.Start();
            }
            else
            {
                _killSwitchTimer.Stop();
                _killSwitchTimer.Start();
            }
        }

        /// <summary>
        /// Event handler for kill timer.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Timer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            // Runs on a timer thread, so the waiting loop sees KillSwitchTripped only once this
            // write is visible to it.
            _killSwitchTimer = null;
            KillSwitchTripped = true;
        }
    }


}
