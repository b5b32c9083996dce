using System;
using System.IO;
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
            Dispose();
        }

        public void Dispose()
        {
            Registry.CurrentUser.DeleteSubKeyTree(Vendor, false);
            File.Delete(Waiting);
            File.Delete(Sent);
        }

        static string[] Lines(string file)
        {
            return File.Exists(file) ? File.ReadAllLines(file) : new string[0];
        }

        [Fact]
        public void StartAndTrackEvent_SaveEvents_UnlessDisableCEIP()
        {
            Tracker.Start("dxprint", "SN-1");
            Tracker.TrackEvent("open", null);
            Tracker.TrackEvent("print", "2 pages");
            Tracker.StopTracking();
            Assert.Equal(new[] { "dxprint|open", "dxprint|print|2 pages" }, Lines(Waiting));

            File.Delete(Waiting);
            Registry.CurrentUser.CreateSubKey(Key).SetValue("DisableCEIP", "True");
            Tracker.Start("dxprint", "SN-1");
            Tracker.TrackEvent("open", null);
            Tracker.StopTracking();
            Assert.Empty(Lines(Waiting));
        }
    }
}
