/*
 * Turns tracker actions into tasks on a ThreadQueueFactory, whose sequential scheduler runs them
 * one at a time in the order queued, and dispatches each to the matching TrackerInternal method.
 * The factory starts closed, so actions are dropped until a Start opens it, and a Stop closes it
 * once the Stop itself is queued. ExecuteTuple unpacks the argument list by position and catches
 * exceptions from the dispatch, so a failed action is only printed.
 */
using System;
using System.Collections.Generic;

namespace ZenroRen
{
    internal class TrackerQueue
    {
        // Thunk to make this call tracker internal
        private TrackerInternal _tracker; 

        private ThreadQueueFactory _threadQueue;

        internal TrackerQueue(TrackerInternal callObject)
        {
            _tracker = callObject;
            // Passing false keeps AllowItemsAdded off until the first Start.
            _threadQueue = new ThreadQueueFactory(false);
        }

        /// <summary>
        /// Add a call to the queue to do work
        /// </summary>
        /// <param name="item"></param>
        public void Enqueue(Tuple<ETrackerAction, List<object>> item)
        {
            // Start opens the factory before adding so the Start itself is accepted; Stop is added
            // first and then closes it, so the Stop runs but anything after it is dropped until
            // the next Start.
            if (item.Item1 == ETrackerAction.Start)
            {   // Since no-one can get a start unless they stop, this should
                // always yield the correct results
                _threadQueue.AllowItemsAdded = true;
            }
            _threadQueue.AddTask(GetCallBack(), item);

            if(item.Item1 == ETrackerAction.Stop)
            {
                _threadQueue.AllowItemsAdded = false;
            }
        }

        public void WaitForTaskToComplete()
        {
            // Blocks the caller until the scheduler has no work or the factory's two-second timer
            // trips.
            _threadQueue.WaitForTaskToComplete();
        }

        /// <summary>
        /// Provide a callback to execute for the task
        /// </summary>
        /// <returns></returns>
        private Action<object> GetCallBack()
        {
            // Each call builds a new delegate; the tuple travels as the task's state object.
            return o => { ExecuteTuple(o); };
        }

        /// <summary>
        /// Callback for this class, executes the proper command based on the paramaters passed
        /// </summary>
        /// <param name="o"></param>
        private void ExecuteTuple(object o)
        {
            // Null or non-tuple state is ignored silently. Each case reads the list by the
            // positions Tracker wrote, so a short list or a wrong type throws
            // ArgumentOutOfRangeException or InvalidCastException, which the catch prints.
            if (o != null)
            {
                if(o is Tuple<ETrackerAction, List<object>>)
                {
                    Tuple<ETrackerAction, List<object>> tuple = (Tuple<ETrackerAction, List<object>>)o;
                    string module, eventname, custom;
                    bool force;
                    try
                    {
                        switch (tuple.Item1)
                        {
                            case ETrackerAction.Start:
                                module = (string)tuple.Item2[0];
                                string serial = (string)tuple.Item2[1];
                                _tracker.Start(module, serial);
                            break;
                            case ETrackerAction.Stop:
                                _tracker.StopTracking();
                            break;
                            case ETrackerAction.Track:
                                eventname = (string)tuple.Item2[0];
                                custom = (string)tuple.Item2[1];
                                force = (bool)tuple.Item2[2];
                                _tracker.TrackEvent(eventname, custom, force);
                            break;
                            case ETrackerAction.ForceTrack:
                                eventname = (string)tuple.Item2[0];
                                custom = (string)tuple.Item2[1];
                                _tracker.ForceTrack(eventname, custom);
                            break;
                            case ETrackerAction.OverrideModTrack:
                                module = (string)tuple.Item2[0];
                                eventname = (string)tuple.Item2[1];
                                custom = (string)tuple.Item2[2];
                                _tracker.OverrideTrack(module, eventname, custom);
                            break;
                            // Reached only for a value outside the five actions, such as an
                            // integer cast to ETrackerAction.
                            default:
                                Console.WriteLine("Unexpected ZenroRen action request ingored.");
                            break;
                        }
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine("Failed to execute ZenroRen action " + tuple.Item1 + " : " + e.Message);
                    }
                }
            }
        }

    }
}
