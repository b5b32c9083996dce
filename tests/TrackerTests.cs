/*
 * Each test drives the public Tracker calls, or its queue classes directly, and then checks the
 * per-user registry switch and two files in a temp folder. The waiting file holds saved events,
 * and the sent file stands for what the server received. xUnit builds a new instance for each test
 * and disposes it afterwards, so every test starts and ends with the vendor key and both files
 * removed. Parallel runs are turned off because all tests share the static Tracker, the same
 * registry key and the same files.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ZenroRen.Tests
{
    /// <summary>
    /// Drives the public Tracker calls as a host does, with "dxprint" so that StopTracking waits for
    /// the queued work. Run with their own HOME and TMPDIR (see README), so the registry and event
    /// files used here are the test run's own.
    /// </summary>
    public class TrackerTests : IDisposable
    {
        const string Vendor = "Software\\Pelnero Dental Systems, Inc.";
        const string Key = Vendor + "\\Pelnero\\General";
        static readonly string Folder = Path.Combine(Path.GetTempPath(), "Pelnero");
        static readonly string Waiting = Path.Combine(Folder, "TB_Wait.bin");
        static readonly string Sent = Path.Combine(Folder, "TB_Sent.txt");

        public TrackerTests()
        {
            // Cleaning here as well as in Dispose removes what an aborted earlier run left behind,
            // which would otherwise change the asserted lines.
            Dispose();
        }

        public void Dispose()
        {
            // Passing false means a missing key tree is not an error, so the cleanup also works on
            // a fresh machine.
            Registry.CurrentUser.DeleteSubKeyTree(Vendor, false);
            File.Delete(Waiting);
            File.Delete(Sent);
        }

        static string[] Lines(string file)
        {
            // A file that was never written reads as no lines, so Assert.Empty passes whether it
            // is absent or empty.
            return File.Exists(file) ? File.ReadAllLines(file) : new string[0];
        }

        [Fact]
        public void StartAndTrackEvent_SaveEvents_UnlessDisableCEIP()
        {
            Tracker.Start("dxprint", "SN-1");
            Tracker.TrackEvent("open", null);
            Tracker.TrackEvent("print", "2 pages");
            Tracker.StopTracking();
            // The expected lines show the format: module|name, plus |text only when custom data is
            // given, so a null text adds no third field.
            Assert.Equal(new[] { "dxprint|open", "dxprint|print|2 pages" }, Lines(Waiting));

            File.Delete(Waiting);
            // The switch is the string "True" under the per-user key, and with it set, the
            // ordinary event is expected to be dropped, not saved.
            Registry.CurrentUser.CreateSubKey(Key).SetValue("DisableCEIP", "True");
            Tracker.Start("dxprint", "SN-1");
            Tracker.TrackEvent("open", null);
            Tracker.StopTracking();
            Assert.Empty(Lines(Waiting));
        }

        [Fact]
        public void ForcedEvent_GoesToTheService_DeliveredByTheStopThatStopTrackingWaitsFor()
        {
            Tracker.Start("dxprint", "SN-1");
            // A third argument of true expects "open" to go to the sent file, while "close"
            // without it stays in the waiting file.
            Tracker.TrackEvent("open", null, true);
            Tracker.TrackEvent("close", null);
            Tracker.StopTracking();
            Assert.Equal(new[] { "dxprint|open" }, Lines(Sent));
            Assert.Equal(new[] { "dxprint|close" }, Lines(Waiting));
        }

        [Fact]
        public void ForceTrack_WhenStartStartedNoModule_SavesUnderUnknown()
        {
            Registry.CurrentUser.CreateSubKey(Key).SetValue("DisableCEIP", "True");
            Tracker.Start("dxprint", "SN-1");
            Tracker.ForceTrack("crash", "at load");
            Tracker.StopTracking();
            // Even with the switch on, ForceTrack is expected to save, with "Unknown" in place of
            // "dxprint" as the module.
            Assert.Equal(new[] { "Unknown|crash|at load" }, Lines(Waiting));
        }

        [Fact]
        public void OverrideModuleTrack_SavesUnderTheModuleGiven()
        {
            Tracker.Start("dxprint", "SN-1");
            Tracker.OverrideModuleTrack("imaging", "capture", "bitewing");
            Tracker.StopTracking();
            Assert.Equal(new[] { "imaging|capture|bitewing" }, Lines(Waiting));
        }

        [Fact]
        public void Start_SendsEventsSavedOnAnEarlierDay_AsOftenAsSaved()
        {
            Directory.CreateDirectory(Folder);
            File.WriteAllLines(Waiting, new[] { "dxprint|open", "dxprint|print|2 pages", "dxprint|open", "dxprint|open" });
            // Setting the write time to midnight yesterday makes the file count as saved on an
            // earlier day. All four lines are expected to be sent, duplicates included, and the
            // file deleted. The lines are sorted because send order is not asserted.
            File.SetLastWriteTime(Waiting, DateTime.Now.Date.AddDays(-1));

            Tracker.Start("dxprint", "SN-1");
            Tracker.StopTracking();

            Assert.Equal(new[] { "dxprint|open", "dxprint|open", "dxprint|open", "dxprint|print|2 pages" }, Lines(Sent).OrderBy(l => l));
            Assert.False(File.Exists(Waiting));
        }

        [Fact]
        public void SavedCustomDataWithDelimiterOrLineBreak_IsSentWholeOnALaterDay()
        {
            Tracker.Start("dxprint", "SN-1");
            Tracker.TrackEvent("note", "a|b");
            Tracker.TrackEvent("note", "line 1\nline 2");
            Tracker.StopTracking();
            // The appended line has no delimiter and is missing from the expected sent lines.
            // "a|b" is expected whole, and the line break is expected to become a space.
            File.AppendAllLines(Waiting, new[] { "no delimiter" });
            File.SetLastWriteTime(Waiting, DateTime.Now.Date.AddDays(-1));

            Tracker.Start("dxprint", "SN-1");
            Tracker.StopTracking();

            Assert.Equal(new[] { "dxprint|note|a|b", "dxprint|note|line 1 line 2" }, Lines(Sent).OrderBy(l => l));
        }

        [Fact]
        public void CustomDataOver400Characters_IsCutTo400()
        {
            Tracker.Start("dxprint", "SN-1");
            Tracker.TrackEvent("note", new string('x', 1000));
            Tracker.StopTracking();
            // 1000 characters of custom data are expected to be cut to 400.
            Assert.Equal(new[] { "dxprint|note|" + new string('x', 400) }, Lines(Waiting));
        }

        [Fact]
        public void SwitchSetOnlyInHKLM_IsRead()
        {
            // Whether the vendor key already existed decides what finally deletes: only the
            // General subtree if it did, the whole vendor tree if the test made it.
            bool hadVendor = Registry.LocalMachine.OpenSubKey(Vendor) != null;
            Registry.LocalMachine.CreateSubKey(Key).SetValue("DisableCEIP", "True");
            try
            {
                Tracker.Start("dxprint", "SN-1");
                Tracker.TrackEvent("open", null);
                Tracker.StopTracking();
                Assert.Empty(Lines(Waiting));
            }
            finally
            {
                Registry.LocalMachine.DeleteSubKeyTree(hadVendor ? Key : Vendor, false);
            }
        }

        [Fact]
        public void Queue_DropsWhatIsQueuedBeforeAStartAndAfterAStop()
        {
            // Items are tuples of an action and its argument list. The "early" and "late"
            // ForceTracks sit outside the Start/Stop pair and are expected to save nothing.
            TrackerInternal tracker = new TrackerInternal();
            tracker.QueueItem(Tuple.Create(ETrackerAction.ForceTrack, new List<object>() { "early", null }));
            tracker.QueueItem(Tuple.Create(ETrackerAction.Start, new List<object>() { "dxprint", "SN-1" }));
            tracker.QueueItem(Tuple.Create(ETrackerAction.Stop, new List<object>()));
            tracker.QueueItem(Tuple.Create(ETrackerAction.ForceTrack, new List<object>() { "late", null }));
            tracker.WaitForTaskToComplete();
            Assert.Empty(Lines(Waiting));
        }

        [Fact]
        public void WaitForTaskToComplete_WaitsForTheTaskThatIsRunning()
        {
            ThreadQueueFactory queue = new ThreadQueueFactory();
            bool done = false;
            queue.AddTask(o => { Thread.Sleep(500); done = true; }, null);
            // The pause lets the task begin first, so the wait is checked against a running task
            // rather than a queued one.
            Thread.Sleep(100);
            queue.WaitForTaskToComplete();
            Assert.True(done);
        }

        [Fact]
        public async Task SequentialTaskScheduler_RunsTasksOneAtATimeInOrder()
        {
            TaskFactory factory = new TaskFactory(new SequentialTaskScheduler());
            List<int> order = new List<int>();
            int running = 0, most = 0;
            Task[] tasks = Enumerable.Range(0, 20).Select(i => factory.StartNew(() =>
            {
                // The peak of the shared counter records the most tasks seen running at once. A
                // peak of 1 and an order of 0 to 19 show one at a time, first in first out.
                most = Math.Max(most, Interlocked.Increment(ref running));
                Thread.Sleep(2);
                order.Add(i);
                Interlocked.Decrement(ref running);
            })).ToArray();
            await Task.WhenAll(tasks);
            Assert.Equal(1, most);
            Assert.Equal(Enumerable.Range(0, 20), order);
        }
    }
}
