/*
 * Action kinds the public tracker queues for its background worker.
 */
namespace ZenroRen
{
    enum ETrackerAction
    {
        Start,
        Track,
        ForceTrack,
        Stop,
        OverrideModTrack
    };
}
