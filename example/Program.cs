using ZenroRen;

namespace Example
{
    /// <summary>
    /// Does a host's part: starts tracking for "dxprint", tracks a few events and stops. Stopping
    /// "dxprint" waits for the queued work, so the events are saved before the process ends.
    /// </summary>
    class Program
    {
        static void Main(string[] args)
        {
            string serial = args.Length > 0 ? args[0] : "SAMPLE-0001";

            Tracker.Start("dxprint", serial);
            Tracker.TrackEvent("open", null);
            Tracker.TrackEvent("print", "2 pages");
            Tracker.TrackEvent("close", string.Empty);
            Tracker.OverrideModuleTrack("imaging", "capture", "bitewing");
            Tracker.StopTracking();
        }
    }
}
