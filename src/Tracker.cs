/*
 * Static entry point that packs each call into an action tag and an argument list and hands it to
 * one shared TrackerInternal, whose queue runs the work on a background worker so callers return
 * at once. The order of values in each list must match the positions TrackerQueue.ExecuteTuple
 * reads back. Calls made before Start or after StopTracking are dropped by the queue. Only
 * StopTracking can block the caller, and only for a module named in the wait list.
 */
using System;
using System.Collections.Generic;

namespace ZenroRen
{
    /// <summary>
    /// Primary handle to the ZenroRen.  Will bury all exceptions so as not to blow up the host.
    /// </summary>
    public class Tracker
    {
        public const string TrackDelim = "'";
        static bool trackerInitialized = false;
        static string _module = string.Empty;
        static string[] _waitForExitModules = new string[1] { "dxprint" };
        static TrackerInternal _tracker = new TrackerInternal();

        public static void Start(string module, string serial)
        {
            // trackerInitialized is never cleared, so any Start after the first breaks into an
            // attached debugger, even after StopTracking.
            if(trackerInitialized && System.Diagnostics.Debugger.IsAttached)
            {
                System.Diagnostics.Debugger.Break();
            }
            Tuple<ETrackerAction, List<object>> parms = new Tuple<ETrackerAction, List<object>>(
              ETrackerAction.Start,
              new List<object>() { module,serial });
            _tracker.QueueItem(parms);            

            trackerInitialized = true;
            _module = module;
        }

        /// <summary>
        /// force asks for immediate submission instead of the saved log file; the TrackNow registry
        /// value can also force it.
        /// </summary>
        public static void TrackEvent(string eventdata, string customdata, bool force = false)
        {
            Tuple<ETrackerAction, List<object>> parms = new Tuple<ETrackerAction, List<object>>(
           ETrackerAction.Track,
           new List<object>() { eventdata, customdata, force });
            _tracker.QueueItem(parms);
        }

        /// <summary>
        /// Unlike force on TrackEvent, this normally still saves to the log file; it files the
        /// event under "Unknown" when no module is started.
        /// </summary>
        public static void ForceTrack(string eventdata, string customdata)
        {
            Tuple<ETrackerAction, List<object>> parms = new Tuple<ETrackerAction, List<object>>(
          ETrackerAction.ForceTrack,
          new List<object>() { eventdata, customdata});
            _tracker.QueueItem(parms);
        }

        public static void StopTracking()
        {
            Tuple<ETrackerAction, List<object>> parms = new Tuple<ETrackerAction, List<object>>(
           ETrackerAction.Stop,
           new List<object>());
            _tracker.QueueItem(parms);

            // For a module in _waitForExitModules, compared ignoring case, the caller waits until
            // the queue drains or the two-second timer in ThreadQueueFactory trips, giving queued
            // work, this Stop included, a chance to finish.
            if (!string.IsNullOrWhiteSpace(_module))
            {
                foreach (string s in _waitForExitModules)
                {
                    if (string.Compare(_module, s, true) == 0)
                    {
                        _tracker.WaitForTaskToComplete();
                        break;
                    }
                }
            }
            _module = null;
        }

        public static void OverrideModuleTrack(string module, string eventdata, string customdata)
        {
            Tuple<ETrackerAction, List<object>> parms = new Tuple<ETrackerAction, List<object>>(
           ETrackerAction.OverrideModTrack,
           new List<object>() { module, eventdata, customdata });
            _tracker.QueueItem(parms);
        }
    }
}
